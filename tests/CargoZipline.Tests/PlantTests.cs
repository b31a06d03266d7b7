/*
 * Plants zipline stakes with a held kit and tracks the kit's stake count and the world. Two stakes
 * string a line with posts, a cable and seven interaction triggers. A click at a stake takes it
 * back, whether the stake is alone or part of a line. Each refusal reaches the player as a tip.
 * Both tests start from a fresh world with the kit in hand.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace CargoZipline.Tests
{
    public class PlantTests
    {
        /// <summary>
        /// Read anew each time. An empty hand gives null, and any other held item throws on the
        /// cast.
        /// </summary>
        private static ZiplineKit Kit => (ZiplineKit)World.Me.currentlyHeldObjectServer;

        [Fact]
        public void PlantingTwoStakesStringsTheLineAndAClickAtAStakeTakesItDown()
        {
            World.Fresh();
            World.HoldKit();
            // A kit holds two stakes. Each one planted takes one away, and taking a line or stake
            // down gives them back.
            Assert.Equal(2, Kit.StakesLeft);
            string a = World.Run("goto 0 0", "look 0 0 3", "click", "wait 0.2");
            Assert.Contains("stake A in at (0.00, 0.00, 3.00)", a);
            Assert.Contains("[sound] ZipPlant at (0.00, 0.00, 3.00)", a);
            Assert.Contains("[noise] at (0.00, 0.00, 3.00)", a);
            Assert.Equal(1, Kit.StakesLeft);

            string b = World.Run("goto 3 20", "look 3 0 23", "click", "wait 0.2");
            // Stakes at (0, 0, 3) and (3, 0, 23) are √(3² + 20²) = √409 ≈ 20.22 m apart, printed
            // as 20.2 m.
            Assert.Matches(@"line \d+ strung, 20\.2 m", b);
            Assert.Contains("[sound] ZipTwang", b);
            LineView line = LineView.All.Values.Single();
            string[] parts = line.gameObject.GetComponentsInChildren<Transform>(true).Select(t => t.name).ToArray();
            Assert.Contains("PostA", parts);
            Assert.Contains("PostB", parts);
            Assert.Contains("Cable", parts);
            Assert.Equal(7, line.gameObject.GetComponentsInChildren<InteractTrigger>(true).Length);
            Assert.Empty(PendingStakes.All);
            Assert.Equal(0, Kit.StakesLeft);

            // Clicking at height 1.5 over stake B takes the whole line down and returns both
            // stakes.
            Assert.Contains("taken down", World.Run("look 3 1.5 23", "click", "wait 0.2"));
            Assert.Empty(LineView.All);
            Assert.Equal(2, Kit.StakesLeft);

            // A lone stake can also be taken back before any line exists. After that, two new
            // stakes still make a line.
            World.Run("look 3 0 17", "click", "wait 0.2");
            Assert.Equal(1, Kit.StakesLeft);
            World.Run("look 3 1.5 17", "click", "wait 0.2");
            Assert.Empty(PendingStakes.All);
            Assert.Equal(2, Kit.StakesLeft);
            World.Run("look 3 0 17", "click", "look 6 0 22", "click", "wait 0.2");
            Assert.Single(LineView.All);
        }

        [Fact]
        public void EachRefusalReachesThePlayerAsATip()
        {
            World.Fresh();
            World.HoldKit();
            Assert.Contains("[tip] Zipline kit: That's out of reach.", World.Run("goto 0 0", "look 0 0 20", "click"));
            Assert.Contains("[tip] Zipline kit: A stake needs flat, solid ground.", World.Run("goto -16 0", "look -20 1 0", "click"));
            Assert.Contains("[tip] Zipline kit: No room for the post to stand here.", World.Run("goto -10 -10", "look -10 0 -8.5", "click"));

            World.Run("goto 0 -4", "look 3 0 -4", "click");
            // Stake A is at (3, 0, -4). Aiming at (2, 0, 62) gives √(1 + 66²) ≈ 66.01 m, shown as
            // 66 m against the 60 m limit.
            Assert.Contains("[tip] Zipline kit: Too far: 66 m. The cable reaches 60 m.", World.Run("goto 2 60", "look 2 0 62", "click"));
            // (3, 0, -6) is 2 m from stake A, under the 4 m minimum.
            Assert.Contains("[tip] Zipline kit: Too close to stake A. Walk at least 4 m away.", World.Run("goto 5 -8", "look 3 0 -6", "click"));
            // Stake A is taken back so the cable checks below start with no stake.
            World.Run("look 3 1.5 -4", "click");
            Assert.Empty(PendingStakes.All);

            World.Run("goto 2 26", "goto -3 26", "look -5 0 27", "click");
            // The tip names the object the cable would pass through. The refused stake leaves only
            // the first one pending.
            Assert.Contains("[tip] Zipline kit: Something is in the way of the cable (Wall).",
                World.Run("goto 1 26", "goto 1 34", "goto -3 34", "look -5 0 33", "click"));
            Assert.Single(PendingStakes.All);

            // (8, 0, 32) is √(13² + 5²) ≈ 13.9 m from the stake at (-5, 0, 27), so the line is
            // strung.
            World.Run("goto 6 34", "look 8 0 32", "click");
            Assert.Single(LineView.All);
            // With both stakes used, a further click is refused.
            Assert.Contains("[tip] Zipline kit: Both stakes are in.", World.Run("look 8 0 36", "click"));
        }
    }
}
