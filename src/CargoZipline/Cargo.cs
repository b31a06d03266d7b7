/*
 * Moves items along zipline lines and drops them at the far end. Apply starts a run for one item,
 * replacing any run that item already had, and adds a trolley with a rolling sound. Each
 * LateUpdate first calls Ride.LateTick, then advances every run toward its line's end, moves the
 * trolley to the hook point and pins the item below it. A run ends in one of three ways: its line
 * or item disappears, someone picks the item up after the grace period, or it reaches the end,
 * where the item is dropped. Reset and LineGone end runs early and drop the items where they are.
 */
using System.Collections.Generic;
using TraversalShared;
using UnityEngine;

namespace CargoZipline
{
    /// <summary>
    /// The run list is static, so it is shared and lives apart from any instance; this component
    /// only supplies the per-frame LateUpdate.
    /// </summary>
    internal class Cargo : MonoBehaviour
    {
        /// <summary>
        /// One item's run. T is the position along Line. A positive Dir heads to TMax and any other
        /// value heads to TMin. Started is the Time.time the run began, used for the grab grace.
        /// </summary>
        private class Load
        {
            public LineView Line;
            public GrabbableObject Item;
            public float T, Speed, Started;
            public int Dir;
            public GameObject Trolley;
            public AudioSource Roll;
        }

        private static readonly List<Load> Loads = new List<Load>();

        /// <summary>
        /// RollVolume is the roll sound's volume factor; GrabGrace is in seconds.
        /// </summary>
        private const float RollVolume = 0.6f, ItemDrop = 0.45f, GrabGrace = 0.8f;

        /// <summary>
        /// Used to decide whether an item may be clipped on. Zipline kits, ragdolls, deactivated
        /// items and items without properties or a NetworkObject are refused.
        /// </summary>
        internal static bool Clippable(GrabbableObject g)
        {
            return g != null && !(g is ZiplineKit) && !(g is RagdollGrabbableObject) &&
                   g.itemProperties != null && g.NetworkObject != null && !g.deactivated;
        }

        /// <summary>
        /// Drops each item at its current position and destroys every trolley. Vector3.zero only
        /// fills in for an item that is already gone, and Finish never drops a null item.
        /// </summary>
        internal static void Reset()
        {
            foreach (Load l in Loads) Finish(l, l.Item != null ? l.Item.transform.position : Vector3.zero, true);
            Loads.Clear();
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip entries. A run whose line is already null is
        /// also ended, not only runs on the given id.
        /// </summary>
        internal static void LineGone(int lineId)
        {
            for (int i = Loads.Count - 1; i >= 0; i--)
            {
                Load l = Loads[i];
                if (l.Line == null || l.Line.Data.Id == lineId)
                {
                    Finish(l, l.Item != null ? l.Item.transform.position : Vector3.zero, true);
                    Loads.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Does nothing if either the line or the item cannot be resolved.
        /// </summary>
        internal static void Apply(int lineId, ulong itemId, float t, int dir, float speed)
        {
            LineView v = LineView.Get(lineId);
            GrabbableObject it = Net.FindGrabbable(itemId);
            if (v == null || it == null) return;

            // An item rides only one run at a time, so any existing run for it is ended first and
            // the item is dropped where it is.
            for (int i = Loads.Count - 1; i >= 0; i--)
                if (Loads[i].Item == it)
                {
                    Finish(Loads[i], it.transform.position, true);
                    Loads.RemoveAt(i);
                }

            // Speed is floored at 0.5 so a run always advances.
            Load l = new Load { Line = v, Item = it, T = t, Dir = dir, Speed = Mathf.Max(0.5f, speed), Started = Time.time };
            l.Trolley = Registry.MakeTrolley(string.Format("ZiplinePulley{0}", itemId));
            if (l.Trolley != null)
            {
                l.Roll = Registry.Source(l.Trolley, true);
                l.Roll.clip = Registry.RollClip;
                l.Roll.volume = RollVolume * Plugin.Volume.Value;
                // Pitch uses the unfloored speed: speed 7.5 gives Clamp01(0.5) and a pitch of
                // 1.05, and any speed of 15 or more gives 1.25.
                l.Roll.pitch = Mathf.Lerp(0.85f, 1.25f, Mathf.Clamp01(speed / 15f));
                if (l.Roll.clip != null) l.Roll.Play();
            }

            Loads.Add(l);
            Registry.PlayAt(Registry.ClipClip, v.Point(t), 1f);
            Registry.Noise(v.Point(t), 0.4f);
            Plugin.Log.LogInfo(string.Format("Zipline: {0} clipped to line {1}, running {2}.",
                it.itemProperties.itemName, lineId, dir > 0 ? "to B" : "to A"));
        }

        // Riders are updated first, then the items follow in the same frame.
        private void LateUpdate()
        {
            Ride.LateTick();

            for (int i = Loads.Count - 1; i >= 0; i--)
            {
                Load l = Loads[i];
                // The line or item was destroyed: the run ends without a drop.
                if (l.Line == null || l.Item == null)
                {
                    Finish(l, Vector3.zero, false);
                    Loads.RemoveAt(i);
                    continue;
                }

                // During the first 0.8 s the held and pocketed flags are ignored. After that, a
                // pickup ends the run and leaves the item with whoever holds it.
                if (Time.time - l.Started > GrabGrace && (l.Item.isHeld || l.Item.isHeldByEnemy || l.Item.isPocketed))
                {
                    Finish(l, Vector3.zero, false);
                    Loads.RemoveAt(i);
                    continue;
                }

                float end = l.Dir > 0 ? l.Line.TMax : l.Line.TMin;
                // The step is speed per second divided by line length, with length floored at 0.5.
                // For example, speed 5 on a 20-unit line moves T by 0.25 per second, or 0.005 in a
                // 0.02 s frame.
                l.T = Mathf.MoveTowards(l.T, end, l.Speed * Time.deltaTime / Mathf.Max(0.5f, l.Line.Length));
                Vector3 hp = l.Line.Point(l.T);
                // The tangent is multiplied by Dir so the trolley faces its direction of travel.
                Vector3 dir = l.Line.Tangent(l.T) * l.Dir;
                if (l.Trolley != null) l.Trolley.transform.SetPositionAndRotation(hp, Quaternion.LookRotation(dir, Vector3.up));

                // The item hangs 1.05 units below the hook point.
                Vector3 ip = hp + Vector3.down * 1.05f;
                // MoveTowards lands exactly on end, and the tolerance catches that frame as the
                // arrival.
                if (Mathf.Abs(l.T - end) < 1e-4f)
                {
                    Registry.PlayAt(Registry.ArriveClip, hp, 0.8f);
                    Finish(l, ip, true);
                    Loads.RemoveAt(i);
                }
                else if (!l.Item.isHeld) Hold(l.Item, ip);
            }
        }

        /// <summary>
        /// Destroying the trolley also removes its rolling AudioSource. A drop happens only when
        /// asked for and when nobody holds or pockets the item.
        /// </summary>
        private static void Finish(Load l, Vector3 dropAt, bool drop)
        {
            if (l.Trolley != null) Object.Destroy(l.Trolley);
            l.Trolley = null;
            if (drop && l.Item != null && !l.Item.isHeld && !l.Item.isPocketed) Drop(l.Item, dropAt);
        }

        // In transit: pinned to the hook, no floor tween, no fall sound.
        private static void Hold(GrabbableObject it, Vector3 pos)
        {
            // The fall positions are in the parent's local space, so the world point is converted
            // when the item has a parent.
            Vector3 lp = it.transform.parent != null ? it.transform.parent.InverseTransformPoint(pos) : pos;
            it.fallTime = 1f;
            it.startFallingPosition = lp;
            it.targetFloorPosition = lp;
            it.reachedFloorTarget = true;
            it.hasHitGround = true;
            it.transform.position = pos;
        }

        // Landing: fall the last stretch, then sit on the spot like a dropped item.
        private static void Drop(GrabbableObject it, Vector3 pos)
        {
            // Hold places the item at pos first. The fields below then restart a fall from pos to
            // the floor point found under it.
            Hold(it, pos);
            it.startFallingPosition = it.transform.parent != null ? it.transform.parent.InverseTransformPoint(pos) : pos;
            Vector3 floor = it.GetItemFloorPosition(pos);
            it.targetFloorPosition = it.transform.parent != null ? it.transform.parent.InverseTransformPoint(floor) : floor;
            it.fallTime = 0f;
            it.floorYRot = -1;
            it.reachedFloorTarget = false;
            it.hasHitGround = false;
        }
    }
}
