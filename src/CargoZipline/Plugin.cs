/*
 * Runs once when BepInEx loads the plugin. Awake binds every setting into static fields that the
 * rest of the mod reads, then creates a hidden runner object that persists across scenes and
 * carries the Cargo component. It then applies all Harmony patches in the assembly and loads the
 * embedded assets through Registry.Load. Menu hooks are registered only when the optional menu
 * plugin is installed.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace CargoZipline;

[BepInPlugin("zenlebex.lethalcompany.cargozipline", "Cargo Zipline", "0.1.0")]
[BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("zenlebex.lethalcompany.modmenu", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Assigned first in Awake, so Registry.Load and every patch that fires later can log through
    /// it.
    /// </summary>
    internal static ManualLogSource Log;

    /// <summary>
    /// Used as the creditsWorth when the item is built and as the shop price, and re-applied by the
    /// host at the start of each round; it has no range, and ApplyPrice ignores values of zero or
    /// below.
    /// </summary>
    internal static ConfigEntry<int> Price;

    internal static ConfigEntry<float> MaxLength;

    internal static ConfigEntry<float> MinLength;

    internal static ConfigEntry<bool> AllowRiding;
    internal static ConfigEntry<bool> AllowCargo;
    internal static ConfigEntry<float> TopSpeed;
    internal static ConfigEntry<float> CrankSpeed;
    internal static ConfigEntry<float> Gravity;
    internal static ConfigEntry<float> CargoSpeed;
    internal static ConfigEntry<float> GraceSeconds;
    internal static ConfigEntry<float> NoiseRange;
    internal static ConfigEntry<float> Sag;
    internal static ConfigEntry<float> Volume;

    private readonly Harmony _harmony = new("zenlebex.lethalcompany.cargozipline");

    private void Awake()
    {
        Log = Logger;

        Price = Config.Bind("Store (host)", "Price", 110, "Store price in credits.");
        // BepInEx clamps each ranged entry to its AcceptableValueRange, so a file value of 200
        // here reads back as 120.
        MaxLength = Config.Bind("Line (host)", "Max length", 60f,
            new ConfigDescription("Longest line, stake to stake, in metres.",
                new AcceptableValueRange<float>(10f, 120f)));
        MinLength = Config.Bind("Line (host)", "Min length", 4f,
            new ConfigDescription("Shortest line, stake to stake, in metres.",
                new AcceptableValueRange<float>(2f, 20f)));
        // At the 0.04 maximum, a 60 m line hangs 2.4 m at its middle.
        Sag = Config.Bind("Line (host)", "Sag", 0.01f,
            new ConfigDescription("How far the middle of the cable hangs, as a share of its length (0.01 = 60 cm on a 60 m line).",
                new AcceptableValueRange<float>(0f, 0.04f)));
        AllowRiding = Config.Bind("Line (host)", "Riding", true,
            "Players can grab the line and ride it.");
        AllowCargo = Config.Bind("Line (host)", "Cargo", true,
            "Players can clip the scrap in their hands to the line and send it to the far end.");
        TopSpeed = Config.Bind("Ride (host)", "Top speed", 13f,
            new ConfigDescription("Fastest a rider goes downhill, metres a second.",
                new AcceptableValueRange<float>(4f, 30f)));
        CrankSpeed = Config.Bind("Ride (host)", "Crank speed", 2.5f,
            new ConfigDescription("Speed on a level or uphill stretch, cranked by hand, metres a second.",
                new AcceptableValueRange<float>(0.5f, 8f)));
        Gravity = Config.Bind("Ride (host)", "Downhill pull", 0.85f,
            new ConfigDescription("How hard a slope speeds a rider up (1 = free fall along the slope, less for the trolley's friction).",
                new AcceptableValueRange<float>(0.2f, 1.5f)));
        CargoSpeed = Config.Bind("Ride (host)", "Cargo speed", 7f,
            new ConfigDescription("How fast clipped scrap runs to the far end, metres a second.",
                new AcceptableValueRange<float>(1f, 25f)));
        GraceSeconds = Config.Bind("Ride (host)", "No fall damage grace", 0.4f,
            new ConfigDescription("Seconds after letting go of the line in which a landing does no fall damage. After that, falls hurt as normal.",
                new AcceptableValueRange<float>(0f, 2f)));
        NoiseRange = Config.Bind("Ride (host)", "Noise range", 14f,
            new ConfigDescription("Monsters within this range hear stakes go in and trolleys run.",
                new AcceptableValueRange<float>(0f, 40f)));
        // The only entry not marked host, because Registry.PlayAt multiplies each one-shot's
        // volume by it on each player's own machine.
        Volume = Config.Bind("Local", "Volume", 1f,
            new ConfigDescription("Zipline sounds (yours and other players'), 0 to 1.5.",
                new AcceptableValueRange<float>(0f, 1.5f)));

        // DontDestroyOnLoad keeps the Cargo component alive across scene loads, and
        // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes.
        GameObject runner = new("CargoZipline.Runner");
        DontDestroyOnLoad(runner);
        runner.hideFlags = HideFlags.HideAndDontSave;
        runner.AddComponent<Cargo>();

        // Patches go in before the assets load, but Registry.BuildPrefab only runs later from the
        // patched Start methods. It needs the KitAsset that Load sets and logs an error if that is
        // still null.
        _harmony.PatchAll(typeof(Plugin).Assembly);
        Registry.Load();

        // The menu plugin is a soft dependency, so it is checked by its GUID and MenuHooks is only
        // touched when that plugin is present.
        if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("zenlebex.lethalcompany.modmenu"))
        {
            MenuHooks.Register();
        }
        Log.LogInfo("Cargo Zipline 0.1.0 loaded.");
    }
}
