/*
 * Drives a fresh world through scripted commands to check zipline riding: boarding with E,
 * reaching the far end, speed downhill and uphill, letting go by jumping, rides ended by the line
 * or the ship, and the riding switch. Each test calls World.Fresh first, changes Plugin settings
 * after that, and reads position, health and the log text World.Run returns.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace CargoZipline.Tests
{
    public class RideTests
    {
        private static Vector3 Feet => World.Me.transform.position;
        /// <summary>
        /// True while any transform named ZiplineTrolley0 exists, which the tests read as the
        /// trolley being present.
        /// </summary>
        private static bool Trolley => Object.FindObjectsOfType<Transform>().Any(t => t.name == "ZiplineTrolley0");

        /// <summary>On the platform beside the line's high end, looking at the cable.</summary>
        private static string AtTheTop(LineView line)
        {
            // Places the player and turns the view onto the cable, then returns the log text so
            // callers can check the hover tip.
            World.Teleport(21.5f, 8f, 2f);
            return World.Run("look 22 10.6 0", "wait 0.1");
        }

        [Fact]
        public void ECarriesThePlayerDownTheLineToItsEnd()
        {
            World.Fresh();
            LineView line = World.PlatformLine();
            Assert.Contains("[hover] Ride the zipline : [E]", AtTheTop(line));
            string ride = World.Run("e", "wait 0.5");
            Assert.Contains("[sound] ZipRoll", ride);
            Assert.True(Ride.Active);
            Assert.True(Trolley);
            Vector3 grip = Feet + Vector3.up * LineView.Hang;
            // The hand point, LineView.Hang above the feet, must lie within 5 cm of the closest
            // cable point, so the player hangs from the cable itself.
            Assert.True(Vector3.Distance(grip, line.Point(line.Nearest(grip))) < 0.05f);

            Assert.Contains("let go", World.Run("wait 6"));
            Assert.False(Ride.Active);
            Assert.True(Feet.x > 44f);
            Assert.Equal(100, World.Me.health);
        }

        [Fact]
        public void DownhillSpeedsUpToTopSpeedAndUphillIsCranked()
        {
            World.Fresh();
            Plugin.TopSpeed.Value = 4f;
            LineView line = World.PlatformLine();
            AtTheTop(line);
            World.Run("e", "wait 0.5");
            float x0 = Feet.x;
            World.Run("wait 0.5");
            float early = Feet.x - x0;
            World.Run("wait 2");
            x0 = Feet.x;
            World.Run("wait 0.5");
            float late = Feet.x - x0;
            // Traced: early must beat 2.5 × 0.5 × 0.96 = 1.2 m per half second, and late must beat
            // early yet stay under TopSpeed 4 × 0.5 = 2 m.
            Assert.True(early > 2.5f * 0.5f * 0.96f, $"early {early}");
            Assert.True(late > early && late < 4f * 0.5f, $"late {late}");

            World.Run("wait 6");
            // Once the first ride is over, boards again from the low end, so the trolley has to go
            // uphill.
            World.Teleport(44f, 0f, 2f);
            World.Run("look 43 3.6 0", "e", "wait 0.3");
            Assert.True(Ride.Active);
            Vector3 p0 = Feet;
            World.Run("wait 1");
            // Uphill the player moves 2.5 m in one second, checked to one decimal place.
            Assert.Equal(2.5f, Vector3.Distance(p0, Feet), 1);
        }

        [Fact]
        public void JumpingLetsGoAndALandingInsideTheGraceDoesNoHarm()
        {
            World.Fresh();
            Plugin.GraceSeconds.Value = 2f;
            LineView line = World.PlatformLine();
            AtTheTop(line);
            World.Run("e", "wait 0.8", "jump", "wait 3");
            Assert.False(Ride.Active);
            Assert.False(Trolley);
            Assert.True(Feet.y < 0.5f);
            Assert.Equal(100, World.Me.health);

            // With no grace the same jump must now cause fall damage.
            Plugin.GraceSeconds.Value = 0f;
            AtTheTop(line);
            Assert.Contains("fall damage", World.Run("e", "wait 0.8", "jump", "wait 3"));
            Assert.True(World.Me.health < 100);
        }

        [Fact]
        public void TheLineGoingOrTheShipLeavingEndsTheRide()
        {
            World.Fresh();
            LineView line = World.PlatformLine();
            AtTheTop(line);
            World.Run("e", "wait 0.3");
            Net.RequestTakeDown(line.Data.KitId);
            World.Run("wait 0.1");
            Assert.False(Ride.Active);

            line = World.PlatformLine();
            AtTheTop(line);
            World.Run("e", "wait 0.3", "leave", "wait 0.1");
            Assert.False(Ride.Active);
            Assert.Empty(LineView.All);
        }

        [Fact]
        public void WithRidingSwitchedOffTheTipSaysSoAndENothing()
        {
            World.Fresh();
            Plugin.AllowRiding.Value = false;
            LineView line = World.PlatformLine();
            Assert.Contains("[hover] Riding is switched off", AtTheTop(line));
            World.Run("e", "wait 0.3");
            Assert.False(Ride.Active);
        }
    }
}
