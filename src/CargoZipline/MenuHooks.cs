/*
 * Adds the mod's tab to the menu library: Register adds two buttons, then the settings, with the
 * tuning settings grouped under MenuApi.Tuning. Settings are wrapped in a try so a failure there
 * still leaves both buttons in place. Each button is paired with a check that returns null when it
 * may be used, or a short reason otherwise; the clear button reports how many lines and stakes it
 * removed.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using GameNetcodeStuff;
using ModMenu;

namespace CargoZipline
{
    // The mod's own settings tab: spawn a kit in hand, and clear a game's
    // lines, from the menu. In its own class, kept from inlining, so the
    // menu library is only touched when Register() runs.
    internal static class MenuHooks
    {
        internal const string ModMenuGuid = "example.lethalcompany.modmenu";
        private const string Tab = "Cargo Zipline";

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Register()
        {
            // The two buttons first; the tuning follows behind its own fold.
            MenuApi.Button(Tab, "Spawn zipline kit", () => Registry.Spawn(Player()), true, true, NotInGame, null);
            MenuApi.Button(Tab, "Clear lines here", ClearHere, false, false, NoLines, null);
            // Any exception while adding settings is swallowed, so the buttons added above stay
            // usable.
            try { AllSettings(); } catch (Exception) { }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AllSettings()
        {
            MenuApi.Setting(Tab, Plugin.AllowRiding, "Riding", true, null, null);
            MenuApi.Setting(Tab, Plugin.AllowCargo, "Cargo", true, "clip scrap to the line", null);
            MenuApi.Setting(Tab, Plugin.Volume, "Volume", false, "yours alone", null);
            MenuApi.Tuning(delegate
            {
                MenuApi.Setting(Tab, Plugin.Price, "Store price", true, "credits; from the next lobby you host", null);
                MenuApi.Setting(Tab, Plugin.MaxLength, "Longest line (m)", true, null, null);
                MenuApi.Setting(Tab, Plugin.MinLength, "Shortest line (m)", true, null, null);
                MenuApi.Setting(Tab, Plugin.Sag, "Cable sag", true, "share of the length", null);
                MenuApi.Setting(Tab, Plugin.TopSpeed, "Top speed (m/s)", true, null, null);
                MenuApi.Setting(Tab, Plugin.CrankSpeed, "Crank speed (m/s)", true, null, null);
                MenuApi.Setting(Tab, Plugin.Gravity, "Downhill pull", true, null, null);
                MenuApi.Setting(Tab, Plugin.CargoSpeed, "Cargo speed (m/s)", true, null, null);
                MenuApi.Setting(Tab, Plugin.GraceSeconds, "No fall damage grace (s)", true, null, null);
                MenuApi.Setting(Tab, Plugin.NoiseRange, "Noise range (m)", true, null, null);
            });
        }

        private static PlayerControllerB Player()
        {
            return GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
        }

        private static string NotInGame()
        {
            // Checks run in order: item prefab built, local player and round present, then alive.
            if (Registry.Prefab == null) return "zipline item not built";
            var me = Player();
            if (me == null || StartOfRound.Instance == null) return "join a game first";
            return me.isPlayerDead ? "you're dead" : null;
        }
        private static string NoLines()
        {
            // Strung lines and half-laid stakes both count, so a lone stake still lets the clear
            // button run.
            bool any = LineView.All.Count > 0 || PendingStakes.All.Count > 0;
            return any ? null : "no lines up";
        }
        private static string ClearHere()
        {
            // The count is taken before Net.ClearWorld runs, so the message reports what was up at
            // the moment of the press.
            int n = LineView.All.Count + PendingStakes.All.Count;
            Net.ClearWorld();
            return "cleared " + n + " on this game";
        }
    }
}
