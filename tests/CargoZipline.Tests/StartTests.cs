/*
 * Checks the kit around the round: buying it at the terminal for the configured price, a saved
 * price taking effect at the next start, every line and pending stake being removed when the ship
 * leaves or the round object is destroyed, and the mod menu spawning kits, clearing lines and
 * changing settings. Tests that spend credits or clear the local player put them back so later
 * tests see the same state.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace CargoZipline.Tests
{
    public class StartTests
    {
        private static int Kits => Object.FindObjectsOfType<ZiplineKit>().Length;

        [Fact]
        public void TheTerminalSellsTheKitAtTheHostsPrice()
        {
            World.Fresh();
            int kits = Kits;
            Assert.Contains("[terminal] bought Zipline kit for 110 credits (890 left)", World.Run("terminal zipline", "wait 0.1"));
            Assert.Equal(kits + 1, Kits);
            // 110 spent leaves 890 of 1000; the balance is set back to 1000 for the tests that
            // follow.
            Object.FindObjectOfType<Terminal>().groupCredits = 1000;
        }

        [Fact]
        public void APriceChangedInTheConfigShowsAtTheNextStart()
        {
            string dir = Path.Combine(Path.GetTempPath(), "cargozipline-price-" + System.Guid.NewGuid().ToString("N"));
            // Both peers share one config folder, so the price set in the first is read by the
            // second; 150 spent leaves 850.
            using (var first = new Peer($"host {World.FreePort()}", dir))
                Assert.Contains("[menu] Store price = 150", first.Until("[menu]", "set Store price 150"));
            using var second = new Peer($"host {World.FreePort()}", dir);
            Assert.Contains("[terminal] bought Zipline kit for 150 credits (850 left)", second.Until("[terminal]", "terminal zipline"));
        }

        [Fact]
        public void EveryLineAndStakeComesDownWhenTheShipLeavesAndWhenTheGameEnds()
        {
            World.Fresh();
            World.PlatformLine();
            World.HoldKit();
            World.Run("look 22 8 2", "click");
            Assert.Single(PendingStakes.All);
            Assert.Contains("the ship left, every line comes down.", World.Run("leave", "wait 0.1"));
            Assert.Empty(LineView.All);
            Assert.Empty(PendingStakes.All);
            Assert.DoesNotContain(Object.FindObjectsOfType<Transform>(), t => t.name.StartsWith("Post"));

            World.Run("look 22 8 2", "click");
            Assert.Single(PendingStakes.All);
            // Calls the private OnDestroy through reflection, as when the game ends, then
            // registers Net again so later tests have it.
            typeof(StartOfRound).GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(StartOfRound.Instance, null);
            Assert.Empty(PendingStakes.All);
            Net.Register();
        }

        [Fact]
        public void ModMenuSpawnsAKitClearsLinesAndChangesTheSettings()
        {
            World.Fresh();
            Assert.Contains("[menu] Cargo Zipline | Clear lines here [disabled: no lines up]", World.Run("menu"));
            int kits = Kits;
            Assert.Contains("[menu] spawned a zipline kit", World.Run("menu Spawn zipline kit"));
            Assert.Equal(kits + 1, Kits);

            World.Run("grab Zipline kit", "goto 0 -5", "look 0 0 -3", "click");
            Assert.Contains("[menu] cleared 1 on this game", World.Run("menu Clear lines here", "wait 0.1"));
            Assert.Empty(PendingStakes.All);

            var me = World.Me;
            // With no local player the menu must refuse to spawn; the finally puts the player back
            // even if the assert fails.
            GameNetworkManager.Instance.localPlayerController = null;
            try { Assert.Equal("disabled: join a game first", ModMenu.MenuApi.Click("Spawn zipline kit")); }
            finally { GameNetworkManager.Instance.localPlayerController = me; }

            Assert.Contains("[menu] Riding = False", World.Run("set Riding false"));
            Assert.False(Plugin.AllowRiding.Value);
            Assert.Contains("Riding = False", File.ReadAllText(Path.Combine("BepInEx", "config", "zenlebex.lethalcompany.cargozipline.cfg")));
            // Asking for 200 reports 120, so the value is held at 120 and the menu shows that.
            Assert.Contains("[menu] Longest line (m) = 120", World.Run("set Longest line (m) 200"));
            Assert.Contains("[menu] Cargo Zipline | tuning | Longest line (m) = 120", World.Run("menu"));
        }
    }
}
