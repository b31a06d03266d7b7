using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace CargoZipline
{
    // Everyone riding a line, as the host last told: a trolley on the cable for each rider, with its
    // rolling sound. The local rider hangs from its trolley, and lets go by jumping, at the end of
    // the line, on dying, or when the line goes.
    internal static class Ride
    {
        private class Rider
        {
            public ulong Client;
            public LineView Line;
            public float T, Speed, NextNoise;
            public int Dir;
            public RideSpec Spec;
            public GameObject Trolley;
            public AudioSource Roll;
        }

        /// <summary>RollVolume is the roll sound's volume factor, as cargo's; NoiseEvery is in seconds.</summary>
        private const float RollVolume = 0.6f, NoiseEvery = 1f;

        private static readonly Dictionary<ulong, Rider> Riders = new Dictionary<ulong, Rider>();

        /// <summary>Until then a landing does no fall damage to the local player.</summary>
        private static float _graceUntil = -1f;

        internal static bool Active => Mine() != null;

        private static PlayerControllerB Me() =>
            GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

        private static Rider Mine()
        {
            PlayerControllerB me = Me();
            return me != null && Riders.TryGetValue(me.actualClientId, out Rider r) ? r : null;
        }

        /// <summary>Starts that client's ride on the line at t, towards B for +1, A for -1; a lineId of -1 ends it.</summary>
        internal static void Apply(ulong client, int lineId, float t, int dir, RideSpec spec)
        {
            End(client);
            LineView line = LineView.Get(lineId);
            if (line == null) return;
            var r = new Rider { Client = client, Line = line, T = t, Dir = dir, Spec = spec, Speed = spec.CrankSpeed, NextNoise = Time.time };
            r.Trolley = Registry.MakeTrolley("ZiplineTrolley" + client);
            if (r.Trolley != null)
            {
                r.Trolley.transform.position = line.Point(t);
                r.Roll = Registry.Source(r.Trolley, true);
                r.Roll.clip = Registry.RollClip;
                r.Roll.volume = RollVolume * Plugin.Volume.Value;
                r.Roll.pitch = Pitch(r.Speed);
                if (r.Roll.clip != null) r.Roll.Play();
            }
            Riders[client] = r;
            Plugin.Log.LogInfo($"Zipline: client {client} rides line {lineId}, {(dir > 0 ? "to B" : "to A")}.");
        }

        private static float Pitch(float speed) => Mathf.Lerp(0.85f, 1.25f, Mathf.Clamp01(speed / 15f));

        internal static void LateTick()
        {
            PlayerControllerB me = Me();
            if (me != null && Time.time < _graceUntil) me.takingFallDamage = false;
            foreach (Rider r in new List<Rider>(Riders.Values))
            {
                bool local = me != null && r.Client == me.actualClientId;
                if (r.Line == null || (local && (me.isPlayerDead || Jumped())))
                {
                    if (local) LetGo();
                    else End(r.Client);
                    continue;
                }
                Step(r, Time.deltaTime);
                Vector3 p = r.Line.Point(r.T);
                if (r.Trolley != null) r.Trolley.transform.SetPositionAndRotation(p, Quaternion.LookRotation(r.Line.Tangent(r.T) * r.Dir, Vector3.up));
                if (r.Roll != null) r.Roll.pitch = Pitch(r.Speed);
                if (Time.time >= r.NextNoise)
                {
                    Registry.Noise(p, 0.4f);
                    r.NextNoise = Time.time + NoiseEvery;
                }
                if (!local) continue;
                me.transform.position = p + Vector3.down * LineView.Hang;
                me.fallValue = me.fallValueUncapped = 0f;
                me.takingFallDamage = false;
                if (r.T == (r.Dir > 0 ? r.Line.TMax : r.Line.TMin)) LetGo();
            }
        }

        /// <summary>Downhill the rider speeds up with the slope, up to TopSpeed; level or uphill it is cranked.</summary>
        private static void Step(Rider r, float dt)
        {
            float slope = -(r.Line.Tangent(r.T) * r.Dir).y;
            r.Speed = slope > 0f
                ? Mathf.Clamp(Mathf.Max(r.Speed, r.Spec.CrankSpeed) + r.Spec.Gravity * -Physics.gravity.y * slope * dt, 0f, r.Spec.TopSpeed)
                : r.Spec.CrankSpeed;
            float end = r.Dir > 0 ? r.Line.TMax : r.Line.TMin;
            r.T = Mathf.MoveTowards(r.T, end, r.Speed * dt / Mathf.Max(0.5f, r.Line.Length));
        }

        private static bool Jumped() =>
            IngamePlayerSettings.Instance != null && IngamePlayerSettings.Instance.playerInput.actions.FindAction("Jump").WasPressedThisFrame();

        /// <summary>The local player lets go: the fall-damage grace starts, and the host is told.</summary>
        private static void LetGo()
        {
            PlayerControllerB me = Me();
            End(me.actualClientId);
            Net.RequestRideEnd();
        }

        private static void End(ulong client)
        {
            if (!Riders.TryGetValue(client, out Rider r)) return;
            Riders.Remove(client);
            if (r.Trolley != null) Object.Destroy(r.Trolley);
            PlayerControllerB me = Me();
            if (me != null && client == me.actualClientId)
            {
                _graceUntil = Time.time + r.Spec.Grace;
                Plugin.Log.LogInfo("Zipline: let go of the line.");
            }
        }

        internal static void LineGone(int lineId)
        {
            PlayerControllerB me = Me();
            foreach (Rider r in new List<Rider>(Riders.Values))
            {
                if (r.Line != null && r.Line.Data.Id != lineId) continue;
                if (me != null && r.Client == me.actualClientId) LetGo();
                else End(r.Client);
            }
        }

        internal static void Reset()
        {
            foreach (ulong client in new List<ulong>(Riders.Keys)) End(client);
        }
    }
}
