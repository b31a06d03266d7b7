// Stand-in for the LethalLib plug-in (not its code): shop items registered here are added to every
// terminal's store when the terminal wakes, under a word made from the item's name.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace LethalLib
{
    [BepInPlugin("evaisa.lethallib", "LethalLib", "0.16.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake() =>
            new Harmony("evaisa.lethallib").Patch(AccessTools.Method(typeof(Terminal), "Awake"),
                postfix: new HarmonyMethod(typeof(Modules.Items), nameof(Modules.Items.AddToTerminal)));
    }
}

namespace LethalLib.Modules
{
    public class Items
    {
        private static readonly List<(Item item, TerminalNode info, int price)> Shop = new List<(Item, TerminalNode, int)>();

        /// <summary>
        /// buyNode1 and buyNode2 are ignored in this stub, which makes its own buy node for each
        /// item; LethalLib uses them as the item's purchase and confirmation nodes when they are
        /// given.
        /// </summary>
        public static void RegisterShopItem(Item shopItem, TerminalNode buyNode1 = null, TerminalNode buyNode2 = null, TerminalNode itemInfo = null, int price = -1)
        {
            if (price >= 0) shopItem.creditsWorth = price;
            Shop.Add((shopItem, itemInfo, price));
        }

        internal static void AddToTerminal(Terminal __instance)
        {
            foreach (var s in Shop)
            {
                var buy = ScriptableObject.CreateInstance<TerminalNode>();
                buy.buyItemIndex = __instance.buyableItemsList.Length;
                buy.displayText = s.info != null ? s.info.displayText : s.item.itemName;
                __instance.buyableItemsList = __instance.buyableItemsList.Append(s.item).ToArray();
                var word = ScriptableObject.CreateInstance<TerminalKeyword>();
                word.word = s.item.itemName.ToLowerInvariant().Replace(" ", "-");
                word.specialKeywordResult = buy;
                __instance.terminalNodes.allKeywords = __instance.terminalNodes.allKeywords.Append(word).ToArray();
            }
        }
    }
}
