using System.Collections.Generic;
using UnityEngine;

namespace CargoZipline
{
    // A line that is laid but not yet strung: one end staked with a post
    // standing there, waiting for the other to be fixed. Keyed by the kit
    // that laid it.
    internal static class PendingStakes
    {
        internal struct Stake { public Vector3 Foot, Facing; public GameObject Go; }
        internal static readonly Dictionary<ulong, Stake> All = new Dictionary<ulong, Stake>();

        internal static bool Has(ulong kitId) { return All.ContainsKey(kitId); }
        internal static bool TryGet(ulong kitId, out Stake s) { return All.TryGetValue(kitId, out s); }

        internal static void Set(ulong kitId, Vector3 foot, Vector3 facing)
        {
            // Any earlier stake for this kit is destroyed first, so re-staking never leaves a
            // stray post.
            Clear(kitId);
            var go = new GameObject("ZiplineStake" + kitId);
            // The lone post faces along facing, as it would face the far end once strung.
            Registry.MakePost(go.transform, foot, foot + facing, "Post");

            All[kitId] = new Stake { Foot = foot, Facing = facing, Go = go };
        }

        internal static void Clear(ulong kitId)
        {
            Stake s;
            // The entry is removed even when its post object is already destroyed.
            if (All.TryGetValue(kitId, out s) && s.Go != null) Object.Destroy(s.Go);
            All.Remove(kitId);
        }

        internal static void ClearAll()
        {
            foreach (var s in All.Values) if (s.Go != null) Object.Destroy(s.Go);
            All.Clear();
        }
    }
}
