/*
 * Checks that a held scrap item can be sent down a zipline. Every test first calls ClipReady,
 * which leaves one line up and the brass bell in the player's hand. The player then looks at the
 * cable and presses E. The tests follow the clipped item to the far end of the line, back into the
 * hand when it is grabbed mid-run, and to the floor when the line is taken down. They also check
 * that the cargo switch stops clipping. Any setting a test changes is set after ClipReady.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace CargoZipline.Tests
{
    public class CargoTests
    {
        /// <summary>
        /// Fetched anew on every read, so nothing from an earlier test's world is kept.
        /// </summary>
        private static GrabbableObject Bell => World.Item("Brass bell");
        /// <summary>
        /// True while any transform whose name starts with ZiplinePulley exists. The tests read it
        /// as whether a run is still going on.
        /// </summary>
        private static bool Pulley => Object.FindObjectsOfType<Transform>().Any(t => t.name.StartsWith("ZiplinePulley"));

        /// <summary>A line from (0, 0, 3) to (3, 0, 23), and the player beside it near A, with the bell in hand.</summary>
        private static LineView ClipReady()
        {
            // Build a fresh world with one line. The summary gives the line's ends as the second
            // and fourth points. Stand one unit short of the bell on z so the grab reaches it,
            // then move beside the cable.
            World.Fresh();
            LineView line = World.Line(new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 3f), new Vector3(3f, 0f, 20f), new Vector3(3f, 0f, 23f));
            Vector3 bell = Bell.transform.position;
            World.Teleport(bell.x, 0f, bell.z - 1f);
            World.Run("grab Brass bell");
            // At z 8 the cable is 5/20 of the way from z 3 to z 23, so x = 0 + 3 × 5/20 = 0.75.
            // That is why the tests aim at (0.75, 2.8, 8) from this spot.
            World.Teleport(2.75f, 0f, 8f);
            return line;
        }

        [Fact]
        public void ClippedScrapRunsToTheFarEndAndDropsToTheFloor()
        {
            LineView line = ClipReady();
            Assert.Contains("[hover] Clip brass bell to the line : [E]", World.Run("look 0.75 2.8 8", "wait 0.1"));
            string clip = World.Run("e", "wait 0.2");
            Assert.Contains("[sound] ZipClip", clip);
            Assert.Contains("Brass bell clipped to line", clip);
            Assert.Contains("running to B", clip);
            // Clipping must take the bell out of the hand on the server side and put a pulley on
            // the line.
            Assert.Null(World.Me.currentlyHeldObjectServer);
            Assert.False(Bell.isHeld);
            Assert.True(Pulley);

            // The run from z 8 to the end near z 23 must finish within these four seconds.
            Assert.Contains("[sound] ZipArrive", World.Run("wait 4"));
            // Only z is compared to the B end, within 0.1. A height under 0.2 shows the item fell
            // to the floor.
            Vector3 end = line.Point(line.TMax);
            Assert.True(Mathf.Abs(Bell.transform.position.z - end.z) < 0.1f && Bell.transform.position.y < 0.2f);
            Assert.False(Pulley);
        }

        [Fact]
        public void GrabbingItBackEndsTheRunAndItStaysInTheHand()
        {
            ClipReady();
            // Set before clipping, so the run is still going one second in, when the bell is
            // grabbed.
            Plugin.CargoSpeed.Value = 1f;
            World.Run("look 0.75 2.8 8", "e", "wait 1");
            Vector3 at = Bell.transform.position;
            World.Teleport(at.x, 0f, at.z);
            string after = World.Run("grab Brass bell", "wait 2");
            // A grab mid-run must end the run: no arrival sound follows, the bell stays held and
            // the pulley is gone.
            Assert.DoesNotContain("ZipArrive", after);
            Assert.Same(Bell, World.Me.currentlyHeldObjectServer);
            Assert.False(Pulley);
        }

        [Fact]
        public void WhenTheLineGoesTheScrapDropsWhereItHangs()
        {
            LineView line = ClipReady();
            World.Run("look 0.75 2.8 8", "e", "wait 0.5");
            // The bell's z is recorded mid-run. After the take-down it may end up to 0.3 further
            // along, never behind, and on the floor.
            float z = Bell.transform.position.z;
            Net.RequestTakeDown(line.Data.KitId);
            World.Run("wait 1");
            Assert.Empty(LineView.All);
            Assert.False(Pulley);
            Assert.InRange(Bell.transform.position.z, z, z + 0.3f);
            Assert.True(Bell.transform.position.y < 0.2f);
        }

        [Fact]
        public void WithCargoSwitchedOffTheTipSaysSoAndENothing()
        {
            ClipReady();
            // Switched off only after the bell is held, so just the clip is refused and E leaves
            // the bell in the hand.
            Plugin.AllowCargo.Value = false;
            Assert.Contains("[hover] Cargo is switched off", World.Run("look 0.75 2.8 8", "wait 0.1"));
            World.Run("e", "wait 0.2");
            Assert.Same(Bell, World.Me.currentlyHeldObjectServer);
        }
    }
}
