using HarmonyLib;

namespace CargoZipline;

// The store matches a typed word against the catalogue name with spaces turned into dashes. If another
// keyword already uses "zipline", ours keeps its own word; otherwise ours is renamed to "zipline".
[HarmonyPatch(typeof(Terminal), "Start")]
internal static class ShopWord
{
    internal const string Word = "zipline";

    private static void Postfix(Terminal __instance)
    {
        TerminalKeyword[] all = __instance?.terminalNodes?.allKeywords;
        if (all == null || Registry.Item == null)
        {
            return;
        }
        // "Zipline kit" becomes "zipline-kit".
        string mine = Registry.Item.itemName.ToLowerInvariant().Replace(" ", "-");
        foreach (TerminalKeyword k in all)
        {
            // When our name is already "zipline", matching it is not a clash.
            if (k != null && k.word == Word && mine != Word)
            {
                Plugin.Log.LogWarning($"Zipline: another keyword already uses \"{Word}\"; keeping \"{mine}\".");
                return;
            }
        }
        foreach (TerminalKeyword k in all)
        {
            if (k != null && k.word == mine)
            {
                // Only the first keyword with our word is renamed.
                k.word = Word;
                return;
            }
        }
    }
}
