using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace CargoZipline
{
    // The kit in hand. A left click at one of this kit's own posts takes its line down; anywhere
    // else it asks to plant a stake where the player aims. The host rules on both.
    internal class ZiplineKit : GrabbableObject
    {
        /// <summary>How far the aim is followed; the host decides what is in reach.</summary>
        private const float Aim = 100f;

        /// <summary>2 with nothing planted, 1 while stake A waits, 0 while this kit's line is up.</summary>
        internal int StakesLeft
        {
            get
            {
                ulong id = NetworkObjectId;
                if (LineView.All.Values.Any(l => l != null && l.Data.KitId == id)) return 0;
                return PendingStakes.Has(id) ? 1 : 2;
            }
        }

        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            PlayerControllerB who = playerHeldBy;
            if (who == null || who.gameplayCamera == null) return;
            Transform cam = who.gameplayCamera.transform;
            ulong id = NetworkObjectId;
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, Aim, mask, QueryTriggerInteraction.Ignore))
            {
                Net.RequestPlant(id, cam.position + cam.forward * Aim, cam.forward);
                return;
            }
            LineView line = hit.collider.GetComponentInParent<LineView>();
            bool mine = line != null ? line.Data.KitId == id
                : PendingStakes.TryGet(id, out PendingStakes.Stake s) && s.Go != null && hit.transform.IsChildOf(s.Go.transform);
            if (mine) Net.RequestTakeDown(id);
            else Net.RequestPlant(id, hit.point, cam.forward);
        }
    }
}
