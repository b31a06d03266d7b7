using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CargoZipline;

// GameNetworkManager.Start is the LethalLib-documented point and runs first; MenuManager.Start runs later
// whether or not the game builds its own network manager, so it is the backstop.
[HarmonyPatch]
internal static class RegistryPatches
{
    [HarmonyPatch(typeof(GameNetworkManager), "Start")]
    [HarmonyPostfix]
    private static void GameNetworkManagerStart() => Build("GameNetworkManager.Start");

    [HarmonyPatch(typeof(MenuManager), "Start")]
    [HarmonyPostfix]
    private static void MenuManagerStart() => Build("MenuManager.Start");

    /// <summary>
    /// Exceptions are logged rather than thrown, so a failed build cannot break the game's own
    /// Start methods.
    /// </summary>
    private static void Build(string from)
    {
        if (Registry.Prefab != null)
        {
            return;
        }
        Plugin.Log.LogInfo($"Zipline: building the item ({from}).");
        try
        {
            Registry.BuildPrefab();
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError($"Zipline: building the item failed: {ex}");
        }
    }
}
