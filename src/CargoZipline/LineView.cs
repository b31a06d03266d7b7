/*
 * Builds and runs one strung zipline in the scene from a LineData record: Create replaces any view
 * with the same id, Init derives the cable ends, length and sag, then lays posts, the drawn cable
 * and a row of grab triggers that all follow the same sag curve from Point. The static All map is
 * the shared registry that Create, Remove, ClearAll and Get keep in step by id. Each frame Update
 * refreshes the triggers' tip and usability for the local player, and a grab turns into a ride or
 * cargo request sent through Net. OnDestroy tells Ride and Cargo the line is gone.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using TraversalShared;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace CargoZipline
{
    // One strung line: a post at each end, the cable hanging between the
    // two eyes, and a row of grab triggers along it. A grab rides the line,
    // or clips the held item to it.
    internal class LineView : MonoBehaviour
    {
        internal LineData Data;
        internal Vector3 EyeA, EyeB;
        internal float Length, SagM;

        private readonly List<InteractTrigger> _triggers = new List<InteractTrigger>();
        private string _tip;

        /// <summary>
        /// Fraction of the span taken by EndGap, e.g. Length 22 gives 1.1 / 22 = 0.05, so usable t
        /// runs 0.05 to 0.95; under 2.2 m it clamps to 0.5 and the range collapses to its midpoint.
        /// </summary>
        internal float TMin { get { return Mathf.Clamp01(EndGap / Mathf.Max(0.1f, Length)); } }
        internal float TMax { get { return 1f - TMin; } }

        internal static readonly Dictionary<int, LineView> All = new Dictionary<int, LineView>();

        internal static LineView Create(LineData d)
        {
            // Dropping any view under the same id first means a repeated Create replaces the old
            // line instead of leaving an orphaned object.
            Remove(d.Id);
            var go = new GameObject("Zipline" + d.Id);
            var view = go.AddComponent<LineView>();
            view.Init(d);
            All[d.Id] = view;
            return view;
        }

        internal static void Remove(int id)
        {
            LineView v;
            if (!All.TryGetValue(id, out v)) return;
            // The entry is removed even when Unity has already destroyed the object, which then
            // compares equal to null.
            All.Remove(id);
            if (v != null) Destroy(v.gameObject);
        }

        internal static void ClearAll()
        {
            // Destroy is deferred by Unity, so each view's OnDestroy runs after the map is already
            // empty.
            foreach (var v in All.Values) if (v != null) Destroy(v.gameObject);
            All.Clear();
        }

        internal static LineView Get(int id)
        {
            LineView v;
            return All.TryGetValue(id, out v) ? v : null;
        }

        // The line hangs lower than the eyes along its span.
        internal Vector3 Point(float t)
        {
            // The parabola drops by 4 * SagM * 0.25 = SagM at t = 0.5 and by zero at both eyes, so
            // SagM is the midpoint droop.
            return Vector3.Lerp(EyeA, EyeB, t) + Vector3.down * (4f * SagM * t * (1f - t));
        }

        internal Vector3 Tangent(float t)
        {
            // Derivative of the sag curve, normalised.
            Vector3 d = (EyeB - EyeA) + Vector3.down * (4f * SagM * (1f - 2f * t));
            // A zero-length line with no sag has no direction, so a fixed forward is returned
            // instead of normalising a zero vector.
            return d.sqrMagnitude > 1e-8f ? d.normalized : Vector3.forward;
        }

        internal const float EyeHeight = 3.25f; // cable height above a post's foot
        internal const float Hang = 2.45f; // grip offset below an eye while riding
        internal const float EndGap = 1.1f; // the stretch kept clear at each cable end
        private const float CableRadius = 0.008f;

        // Where along the line a point is nearest it.
        internal float Nearest(Vector3 p)
        {
            // Coarse pass over 49 evenly spaced samples, 1/48 apart, keeping the closest by
            // squared distance.
            float best = 0f; float bestD = float.MaxValue;
            const int N = 48;
            for (int i = 0; i <= N; i++)
            {
                float t = i / (float)N;
                float d = (Point(t) - p).sqrMagnitude;
                if (d < bestD) { bestD = d; best = t; }
            }
            // Refine around it.
            float step = 1f / N;
            // Six halvings shrink the probe from 1/96 to 1/3072 of the span; best only moves when
            // a neighbour is strictly closer, and probes are clamped to [0, 1].
            for (int k = 0; k < 6; k++)
            {
                step *= 0.5f;
                float a = Mathf.Clamp01(best - step), b = Mathf.Clamp01(best + step);
                float da = (Point(a) - p).sqrMagnitude, db = (Point(b) - p).sqrMagnitude;
                if (da < bestD) { bestD = da; best = a; }
                if (db < bestD) { bestD = db; best = b; }
            }
            return best;
        }

        // The cable's own height over a spot's foot.
        internal static Vector3 Eye(Vector3 foot) { return foot + Vector3.up * EyeHeight; }

        private CableMesh _cable;

        private void Init(LineData d)
        {
            Data = d;
            EyeA = Eye(d.A);
            EyeB = Eye(d.B);
            Length = Vector3.Distance(EyeA, EyeB);
            // Sag is capped at 5% of the length, e.g. Sag 0.03 on a 20 m line gives a 0.6 m
            // midpoint droop.
            SagM = Mathf.Clamp(d.Sag, 0f, 0.05f) * Length;

            // One post per end, each facing the other.
            Registry.MakePost(transform, d.A, d.B, "PostA");
            Registry.MakePost(transform, d.B, d.A, "PostB");

            // The drawn cable hangs along the curve the colliders follow.
            if (Registry.CableMat != null)
            {
                _cable = CableMesh.Create("Cable", Registry.CableMat, CableRadius,
                    Mathf.Clamp(Mathf.CeilToInt(Length / 1.5f), 8, 64), 6, transform);
                _cable.Set(EyeA, EyeB, SagM);
            }

            BuildTriggers();
        }

        private void BuildTriggers()
        {
            int layer = LayerMask.NameToLayer("InteractableObject");
            // About one trigger per 3 m of cable, e.g. 20 m gives 7, capped at 40.
            int n = Mathf.Clamp(Mathf.CeilToInt(Length / 3f), 1, 40);
            const float r = 0.4f; // half a hand either side of the cable
            PlayerControllerB who = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            for (int i = 0; i < n; i++)
            {
                // Triggers span from half the end gap to its mirror, so they reach part-way into
                // the clear stretch, while grab points are later clamped to [TMin, TMax].
                float ta = Mathf.Lerp(TMin * 0.5f, 1f - TMin * 0.5f, i / (float)n);
                float tb = Mathf.Lerp(TMin * 0.5f, 1f - TMin * 0.5f, (i + 1) / (float)n);
                Vector3 pa = Point(ta), pb = Point(tb);
                var g = new GameObject("Grab" + i);
                g.transform.SetParent(transform, false);
                // Box axes: x sideways, y up, z along the segment.
                Vector3 fwd = pb - pa;
                Vector3 flat = Vector3.ProjectOnPlane(fwd, Vector3.up);
                // A vertical segment has no horizontal part, so sideways is taken against world
                // forward instead.
                Vector3 side = Vector3.Cross(Vector3.up, flat.sqrMagnitude > 1e-6f ? flat.normalized : Vector3.forward);
                Vector3 up = Vector3.Cross(fwd.normalized, side).normalized;
                // The cross product can point downward depending on the segment's direction;
                // flipping it keeps the box's y axis upward.
                if (up.y < 0f) up = -up; // keep +z along the segment, +y up
                // Each box is centred under its chord, lowered by r + 0.15 = 0.55 m, so it
                // surrounds the space where a hand reaches the cable.
                g.transform.SetPositionAndRotation((pa + pb) * 0.5f - up * (r + 0.15f),
                    Quaternion.LookRotation(fwd.normalized, up));
                g.layer = layer >= 0 ? layer : 9;
                g.tag = "InteractTrigger";
                var bc = g.AddComponent<BoxCollider>();
                bc.isTrigger = true;
                // Boxes are 0.8 m wide, 1.5 m tall, and 5 cm longer than their chord so neighbours
                // overlap slightly.
                bc.size = new Vector3(2 * r, 1.5f, fwd.magnitude + 0.05f);
                var t = g.AddComponent<InteractTrigger>();
                // A trigger added at runtime may leave its public UnityEvent fields null; each one
                // found null gets a fresh instance so onInteract.AddListener below has an event to
                // attach to.
                foreach (var f in typeof(InteractTrigger).GetFields(BindingFlags.Public | BindingFlags.Instance))
                    if (typeof(UnityEventBase).IsAssignableFrom(f.FieldType) && f.GetValue(t) == null)
                        f.SetValue(t, Activator.CreateInstance(f.FieldType));
                t.hoverTip = "Ride the zipline : [E]";
                t.disabledHoverTip = "";
                t.hoverIcon = who != null ? who.grabItemIcon : null;
                t.interactable = true;
                t.oneHandedItemAllowed = true;
                t.twoHandedItemAllowed = true;
                t.holdInteraction = false;
                t.interactCooldown = false;
                t.onInteract.AddListener(OnGrab);
                _triggers.Add(t);
            }
        }

        private void Update()
        {
            PlayerControllerB me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            bool can;
            string tip = TipFor(me, out can);
            // Each tip string maps to a single value of can, so comparing tips is enough to detect
            // a change; _tip starts null and TipFor never returns null, so the first frame always
            // applies.
            if (tip == _tip) return;
            _tip = tip;
            foreach (var t in _triggers)
            {
                if (t == null) continue;
                t.hoverTip = tip;
                t.disabledHoverTip = tip;
                t.interactable = can;
            }
        }

        private static string TipFor(PlayerControllerB me, out bool can)
        {
            can = false;
            if (me == null || me.isPlayerDead) return "";
            if (Ride.Active) return ""; // already riding
            var held = me.currentlyHeldObjectServer;
            // A clippable held item takes precedence over riding, so holding cargo never offers a
            // ride.
            if (held != null && Cargo.Clippable(held))
            {
                if (!Net.AllowCargo) return "Cargo is switched off";
                can = true;
                return "Clip " + held.itemProperties.itemName.ToLowerInvariant() + " to the line : [E]";
            }
            if (!Net.AllowRiding) return "Riding is switched off";
            can = true;
            return "Ride the zipline : [E]";
        }

        private void OnGrab(PlayerControllerB player)
        {
            PlayerControllerB me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // Every client's trigger may fire, but only the local, living player's grab is acted
            // on; the same checks as TipFor are repeated here.
            if (player == null || player != me || me.isPlayerDead) return;
            if (Ride.Active) return;

            var held = me.currentlyHeldObjectServer;
            if (held != null && Cargo.Clippable(held))
            {
                if (!Net.AllowCargo) return; // tip already says so
                float t0 = Mathf.Clamp(Nearest(me.gameplayCamera.transform.position), TMin, TMax);
                // E.g. t0 = 0.3 gives +1, sending the item towards the B end.
                int f0 = t0 < 0.5f ? 1 : -1; // sent towards the farther end
                // The item leaves the hand before the cargo request is sent.
                me.DiscardHeldObject(false, null, default(Vector3), true);
                Net.RequestCargo(Data.Id, held, t0, f0);
                return;
            }

            if (!Net.AllowRiding) return;
            // The line is searched from hand height, Hang above the player's feet, not from the
            // feet.
            float t = Mathf.Clamp(Nearest(me.transform.position + Vector3.up * Hang), TMin, TMax);
            Vector3 look = Vector3.ProjectOnPlane(me.gameplayCamera.transform.forward, Vector3.up);
            Vector3 along = Vector3.ProjectOnPlane(EyeB - EyeA, Vector3.up);
            // Looking towards the B end gives +1; on a perfectly vertical line the horizontal span
            // is zero, the dot is 0, and +1 is chosen.
            int f = Vector3.Dot(look, along) >= 0f ? 1 : -1; // facing along the travel
            Net.RequestRide(Data.Id, t, f);
        }

        private void OnDestroy()
        {
            // Runs for Remove, ClearAll and scene teardown alike, so any ride or cargo on this id
            // is dropped.
            Ride.LineGone(Data.Id);
            Cargo.LineGone(Data.Id);
        }
    }
}
