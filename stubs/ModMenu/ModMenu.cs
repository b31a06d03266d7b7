// Stand-in for the Mod Menu plug-in (not its code): it keeps each plug-in's buttons and settings, the
// tuning fold included; the host example lists them, clicks a button and sets a setting.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Unity.Netcode;

namespace ModMenu
{
    [BepInPlugin("zenlebex.lethalcompany.modmenu", "Mod Menu", "1.0.0")]
    public class ModMenuPlugin : BaseUnityPlugin { }

    public class MenuEntry
    {
        public string Tab, Label, Hint;
        public bool HostOnly, InTuning;
        public Func<string> Click, Disabled;
        public ConfigEntryBase Setting;

        /// <summary>Why it can't be used now, or null.</summary>
        public string Reason =>
            HostOnly && NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening && !NetworkManager.Singleton.IsServer
                ? "host only" : Disabled?.Invoke();
    }

    public static class MenuApi
    {
        public static readonly List<MenuEntry> Entries = new List<MenuEntry>();
        private static bool _tuning;

        public static void Button(string tab, string label, Func<string> onClick, bool hostOnly, bool closeMenu, Func<string> disabledReason, object icon) =>
            Entries.Add(new MenuEntry { Tab = tab, Label = label, Click = onClick, HostOnly = hostOnly, Disabled = disabledReason, InTuning = _tuning });

        public static void Setting<T>(string tab, ConfigEntry<T> entry, string label, bool hostOnly, string hint, object icon) =>
            Entries.Add(new MenuEntry { Tab = tab, Label = label, Setting = entry, HostOnly = hostOnly, Hint = hint, InTuning = _tuning });

        /// <summary>What is added inside goes behind the tab's tuning fold.</summary>
        public static void Tuning(Action build)
        {
            _tuning = true;
            try { build(); }
            finally { _tuning = false; }
        }

        public static IEnumerable<string> List() => Entries.Select(e =>
            $"{e.Tab} | {(e.InTuning ? "tuning | " : "")}{e.Label}" +
            (e.Setting != null ? $" = {Convert.ToString(e.Setting.BoxedValue, CultureInfo.InvariantCulture)}{(e.Hint != null ? $" ({e.Hint})" : "")}" : "") +
            (e.Reason != null ? $" [disabled: {e.Reason}]" : ""));

        public static string Click(string label)
        {
            MenuEntry e = Entries.FirstOrDefault(x => x.Click != null && x.Label == label);
            return e == null ? $"no button \"{label}\"" : e.Reason != null ? $"disabled: {e.Reason}" : e.Click() ?? "(nothing)";
        }

        public static string Set(string label, string value)
        {
            MenuEntry e = Entries.FirstOrDefault(x => x.Setting != null && x.Label == label);
            if (e == null) return $"no setting \"{label}\"";
            if (e.Reason != null) return $"disabled: {e.Reason}";
            e.Setting.BoxedValue = value;
            return $"{label} = {Convert.ToString(e.Setting.BoxedValue, CultureInfo.InvariantCulture)}";
        }
    }
}
