/*
 * Checks rules that hold apart from any player's tip: the host refusing plant, ride and load
 * requests the sender could not make, silent planting at zero noise range, the cable's shape, and
 * which sound files the wave loader accepts. World tests start from World.Fresh and read World.Log
 * or the returned command text.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace CargoZipline.Tests
{
    /// <summary>The host's refusals that no player's tip shows, and the rules the jobs rest on.</summary>
    public class RulesTests
    {
        [Fact]
        public void TheHostRefusesWhatThePlayerCannotReach()
        {
            World.Fresh();
            World.HoldKit();
            var kit = (ZiplineKit)World.Me.currentlyHeldObjectServer;
            World.Run("drop", "wait 0.5");
            // The kit now lies on the ground, so a plant request for it must be refused.
            Net.RequestPlant(kit.NetworkObjectId, kit.transform.position, Vector3.forward);
            Assert.Contains("[tip] Zipline kit: Hold the kit to plant a stake.", World.Log);

            LineView line = World.PlatformLine();
            // This spot is too far from the cable, so both the ride and the cargo request below
            // must be refused.
            World.Teleport(30f, 0f, 10f);
            Net.RequestRide(line.Data.Id, 0.5f, 1);
            Assert.Contains("ride refused (too far from the cable)", World.Log);
            Assert.False(Ride.Active);

            GrabbableObject fish = World.Item("Plastic fish");
            Net.RequestCargo(line.Data.Id, fish, 0.5f, 1);
            Assert.Contains("load refused (too far from the cable)", World.Log);
        }

        [Fact]
        public void ANoiseRangeOfZeroKeepsMonstersFromHearing()
        {
            World.Fresh();
            Plugin.NoiseRange.Value = 0f;
            World.HoldKit();
            string said = World.Run("goto 0 -5", "look 0 0 -3", "click");
            Assert.Contains("stake A in", said);
            Assert.DoesNotContain("[noise]", said);
        }

        [Fact]
        public void TheCableHangsLowestInTheMiddleAndKeepsItsEndsClear()
        {
            World.Fresh();
            // All four points share x = -6, so the cable runs along z and Vector3.right steps
            // straight off to its side.
            LineView line = World.Line(new Vector3(-6f, 0f, 0f), new Vector3(-6f, 0f, 3f), new Vector3(-6f, 0f, 11f), new Vector3(-6f, 0f, 14f));
            Assert.Equal(LineView.EndGap / line.Length, line.TMin, 4);
            Assert.Equal(1f - line.TMin, line.TMax, 4);
            // The middle point hangs SagM below the average eye height, and SagM is the length
            // times the Sag setting.
            Assert.Equal((line.EyeA.y + line.EyeB.y) / 2f - line.SagM, line.Point(0.5f).y, 3);
            Assert.Equal(line.Length * Plugin.Sag.Value, line.SagM, 4);
            Assert.Equal(0.25f, line.Nearest(line.Point(0.25f) + Vector3.right), 2);
        }

        [Fact]
        public void OnlySixteenBitSoundsLoad()
        {
            // Builds one fixed wave twice, changing only the byte the bits argument sets.
            byte[] Wave(short bits) => new byte[] { 82, 73, 70, 70, 0, 0, 0, 0, 87, 65, 86, 69, 102, 109, 116, 32, 16, 0, 0, 0, 1, 0, 1, 0,
                64, 31, 0, 0, 0, 0, 0, 0, 2, 0, (byte)bits, 0, 100, 97, 116, 97, 4, 0, 0, 0, 0, 16, 0, 240 };
            AudioClip clip = TraversalShared.Wav.Load(new MemoryStream(Wave(16)), "Two");
            Assert.Equal(2f / 8000f, clip.length, 6);
            Assert.Null(TraversalShared.Wav.Load(new MemoryStream(Wave(8)), "Eight"));
        }
    }
}
