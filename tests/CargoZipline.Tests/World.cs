using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BepInEx.Configuration;
using CargoZipline;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CargoZipline.Tests
{
    /// <summary>One hosted game for the whole run, booted by the host example; each test starts from a fresh round.</summary>
    internal static class World
    {
        private static Game _game;
        private static readonly StringWriter Out = new StringWriter();

        internal static Game G => _game ?? Boot();

        internal static PlayerControllerB Me => G.Me;

        /// <summary>All that was printed since the boot.</summary>
        internal static string Log => Out.ToString();

        internal static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static Game Boot()
        {
            string dir = Path.Combine(Path.GetTempPath(), "cargozipline-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Directory.SetCurrentDirectory(dir);
            Console.SetOut(Out);
            _game = new Game();
            _game.Boot(true, "127.0.0.1", (ushort)FreePort());
            return _game;
        }

        /// <summary>Runs the lines as typed, each until it is done, and gives what was printed meanwhile.</summary>
        internal static string Run(params string[] lines)
        {
            Game g = G;
            int from = Out.GetStringBuilder().Length;
            foreach (string line in lines)
            {
                g.Do(line);
                g.Frame(Game.Dt);
                while (g.Busy) g.Frame(Game.Dt);
            }
            return Out.GetStringBuilder().ToString(from, Out.GetStringBuilder().Length - from);
        }

        /// <summary>No lines, stakes or rides; settings at their defaults; the player on the ship, unhurt, hands empty.</summary>
        internal static void Fresh()
        {
            Game g = G;
            Net.ClearWorld();
            foreach (ConfigEntryBase e in new ConfigEntryBase[] { Plugin.Price, Plugin.MaxLength, Plugin.MinLength, Plugin.Sag, Plugin.AllowRiding,
                         Plugin.AllowCargo, Plugin.TopSpeed, Plugin.CrankSpeed, Plugin.Gravity, Plugin.CargoSpeed, Plugin.GraceSeconds, Plugin.NoiseRange, Plugin.Volume })
                e.BoxedValue = e.DefaultValue;
            PlayerControllerB me = g.Me;
            for (me.currentItemSlot = 0; me.currentItemSlot < me.ItemSlots.Length; me.currentItemSlot++)
            {
                me.currentlyHeldObjectServer = me.ItemSlots[me.currentItemSlot];
                me.DiscardHeldObject();
            }
            me.currentItemSlot = 0;
            me.health = 100;
            me.isPlayerDead = false;
            me.transform.position = new Vector3(0f, 0.2f, -12f);
            Run("wait 0.1");
        }

        /// <summary>A kit from the menu, in the hand.</summary>
        internal static string HoldKit() => Run("menu Spawn zipline kit", "wait 0.5", "grab Zipline kit");

        internal static void Teleport(float x, float y, float z)
        {
            Me.transform.position = new Vector3(x, y, z);
            Me.fallValue = Me.fallValueUncapped = 0f;
        }

        internal static string Look(float x, float y, float z) =>
            FormattableString.Invariant($"look {x} {y} {z}");

        /// <summary>Holding a kit, plants stake A standing at a, then stake B standing at b: the line is strung.</summary>
        internal static LineView Line(Vector3 standA, Vector3 a, Vector3 standB, Vector3 b)
        {
            HoldKit();
            Teleport(standA.x, standA.y, standA.z);
            Run(Look(a.x, a.y, a.z), "click");
            Teleport(standB.x, standB.y, standB.z);
            Run(Look(b.x, b.y, b.z), "click", "wait 0.1");
            return LineView.All.Values.Single();
        }

        /// <summary>From the platform's top (20, 8, 0) down to the ground at (47, 0, 0).</summary>
        internal static LineView PlatformLine() =>
            Line(new Vector3(44f, 0f, 0f), new Vector3(47f, 0f, 0f), new Vector3(21f, 8f, 0f), new Vector3(20f, 8f, 0f));

        internal static GrabbableObject Item(string name) =>
            UnityEngine.Object.FindObjectsOfType<GrabbableObject>().First(g => g.itemProperties.itemName == name);
    }
}
