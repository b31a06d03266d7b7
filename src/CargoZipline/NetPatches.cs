/*
 * Ties zipline state to the round's lifecycle: Start clears the world and registers Net's
 * handlers, and on the host it also applies the configured price. Before OnDestroy the handlers
 * are unregistered and the world is cleared, and ShipLeave clears it again.
 */
using GameNetcodeStuff;
using HarmonyLib;

namespace CargoZipline;

[HarmonyPatch]
internal static class NetPatches
{
    [HarmonyPatch(typeof(StartOfRound), "Start")]
    [HarmonyPostfix]
    private static void StartOfRoundStart()
    {
        Net.ClearWorld();
        Net.Register();
        Net.RegisterRefused();
        // Only the host pushes its price; clients keep the creditsWorth the item was built with.
        if (Net.IsHost)
        {
            Registry.ApplyPrice(Plugin.Price.Value);
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "OnDestroy")]
    [HarmonyPrefix]
    private static void StartOfRoundDestroy()
    {
        Net.Unregister();
        Net.UnregisterRefused();
        Net.ClearWorld();
    }

    /// <summary>When the ship leaves, every line comes down.</summary>
    [HarmonyPatch(typeof(StartOfRound), "ShipLeave")]
    [HarmonyPostfix]
    private static void ShipLeave()
    {
        // The log line appears only when something was actually standing, but the clear runs
        // either way.
        if (LineView.All.Count > 0 || PendingStakes.All.Count > 0)
        {
            Plugin.Log.LogInfo("Zipline: the ship left, every line comes down.");
        }
        Net.ClearWorld();
    }
}
