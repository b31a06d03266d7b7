// The game's part, played through the stand-ins: BepInEx loads the plug-ins, the network manager and the
// game's managers start, a small level is laid out, and typed lines become what a player does.
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using ModMenu;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

/// <summary>
/// Holds one peer's session. Boot must run first, since Me, Do and Status read the managers,
/// players and terminal it creates; after that each typed line goes through Do, and time passes
/// only through Frame.
/// </summary>
public class Game
{
    /// <summary>
    /// One frame at 60 frames a second; Boot and quit step the engine by exactly this.
    /// </summary>
    public const float Dt = 1f / 60f;
    /// <summary>
    /// Game time until which a "wait" keeps Busy true; it starts at 0, so Busy is false from the
    /// start unless a walk is running.
    /// </summary>
    private float _waitUntil;
    private GameObject _prefabs;

    /// <summary>
    /// On a client this stays null until the last loop in Boot ends, so nothing should read it
    /// before Boot returns.
    /// </summary>
    public PlayerControllerB Me => GameNetworkManager.Instance.localPlayerController;
    /// <summary>
    /// True while a "wait" has time left, or while a goto walk has neither arrived nor been
    /// blocked.
    /// </summary>
    public bool Busy => Time.time < _waitUntil || Me.Walking;
    public bool Over { get; private set; }

    /// <summary>
    /// Order matters: plug-ins load before any game object exists, and prefabs are registered
    /// before the connection starts. The round, players and level come after the connection, so the
    /// host can already spawn the scrap over the network.
    /// </summary>
    public void Boot(bool host, string address, ushort port)
    {
        Chainloader.Start(typeof(LethalLib.Plugin), typeof(ModMenuPlugin), typeof(CargoZipline.Plugin));

        var net = new GameObject("NetworkManager");
        NetworkManager manager = net.AddComponent<NetworkManager>();
        // The host listens at this address and port; a client connects to it.
        net.AddComponent<UnityTransport>().SetConnectionData(address, port);
        _prefabs = new GameObject("GamePrefabs");
        // The holder is inactive, so the item templates under it never run Start or Update; copies
        // made from them with a null parent are active.
        _prefabs.SetActive(false);
        // Netcode needs these prefabs registered on both host and client before starting, so both
        // peers build this list; Scrap looks prefabs up by these names.
        foreach (var (name, twoHanded) in new[] { ("Pro-flashlight", false), ("Flashlight", false), ("Walkie-talkie", false),
                     ("Brass bell", false), ("Plastic fish", false), ("Large axle", true), ("Cash register", true) })
            manager.AddNetworkPrefab(ItemPrefab(name, twoHanded));
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        new GameObject("MenuManager").AddComponent<MenuManager>();
        EngineLoop.Frame(Dt);
        if (host) manager.StartHost();
        else manager.StartClient();

        var round = new GameObject("StartOfRound");
        StartOfRound start = round.AddComponent<StartOfRound>();
        round.AddComponent<RoundManager>();
        round.AddComponent<HUDManager>();
        // Press and the player's Update both find their input actions through this PlayerInput.
        round.AddComponent<IngamePlayerSettings>().playerInput = round.AddComponent<PlayerInput>();
        // Makes four player slots, Player0 to Player3; only slot 0 is placed and marked as
        // controlled here.
        start.allPlayerScripts = Enumerable.Range(0, 4).Select(i =>
        {
            var p = new GameObject("Player" + i).AddComponent<PlayerControllerB>();
            p.playerUsername = "Player" + i;
            return p;
        }).ToArray();
        PlayerControllerB me = start.allPlayerScripts[0];
        me.isPlayerControlled = true;
        // y 0.2 is the top of the ship floor (centre 0.1, height 0.2), so the first ground ray
        // finds it and the player does not start out falling.
        me.transform.position = new Vector3(0f, 0.2f, -12f);
        if (host) GameNetworkManager.Instance.localPlayerController = start.localPlayerController = me;
        start.activeCamera = me.gameplayCamera;
        Level();
        var terminal = new GameObject("Terminal").AddComponent<Terminal>();
        terminal.transform.position = new Vector3(3f, 0.2f, -16f);
        // The terminal charges each item its creditsWorth, which is 20 for any item made by
        // ItemPrefab.
        terminal.groupCredits = 1000;
        // Only the host spawns scrap, because Netcode lets only the server spawn network objects;
        // clients receive them.
        if (host)
        {
            Scrap("Brass bell", 2f, -5f);
            Scrap("Plastic fish", -2f, -5f);
            Scrap("Large axle", 4f, -5f);
        }
        EngineLoop.Frame(Dt);
        while (Me == null) EngineLoop.Frame(Dt); // a client's own slot comes with the host's state (Sync)
    }

    private GameObject ItemPrefab(string name, bool twoHanded)
    {
        // Layer 6 is not in the round's collidersAndRoomMaskAndDefault, so the player's walking
        // and ground rays, and items' floor rays, pass through item colliders.
        var g = new GameObject(name) { layer = 6, tag = "PhysicsProp" };
        g.transform.SetParent(_prefabs.transform, false);
        g.AddComponent<NetworkObject>();
        g.AddComponent<AudioSource>().maxDistance = 20f;
        g.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.4f, 0.4f);
        var item = ScriptableObject.CreateInstance<Item>();
        item.itemName = name;
        item.twoHanded = twoHanded;
        item.creditsWorth = 20;
        // Raises the resting point 0.1 above the floor the item's ray hits, so an item dropped
        // onto the ship floor at y 0.2 settles at y 0.3.
        item.verticalOffset = 0.1f;
        g.AddComponent<GrabbableObject>().itemProperties = item;
        new GameObject("ScanNode").AddComponent<ScanNodeProperties>().transform.SetParent(g.transform, false);
        return g;
    }

    /// <summary>
    /// The name must match a prefab registered in Boot, or First throws. The copy starts 1 m up and
    /// its Start sets a fall to the floor below. For example, the bell at (2, 1, -5) comes to rest
    /// at y 0.1 on the ground, whose top is at 0.
    /// </summary>
    private static void Scrap(string name, float x, float z)
    {
        GameObject prefab = NetworkManager.Singleton.NetworkConfig.Prefabs.Prefabs.First(p => p.Prefab.name == name).Prefab;
        GameObject g = Object.Instantiate(prefab, new Vector3(x, 1f, z), Quaternion.identity, null);
        g.GetComponent<NetworkObject>().Spawn();
    }

    /// <summary>Plain boxes; README.md says where each one is.</summary>
    private static void Level()
    {
        Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f), 0f);
        Box("Ship floor", new Vector3(0f, 0.1f, -14f), new Vector3(8f, 0.2f, 10f), 0f);
        Box("Platform", new Vector3(20f, 4f, 0f), new Vector3(6f, 8f, 6f), 0f);
        // Tilted 25° about z, the ramp's half-length of 9.465 spans about 8.58 across and 4 up. It
        // therefore runs from near x 0 at ground level to x 17 at y 8, the near top edge of the
        // platform, whose top lies at 8 between x 17 and 23.
        Box("Ramp", new Vector3(8.42f, 4f, 0f), new Vector3(18.93f, 0.2f, 3f), 25f);
        Box("Wall", new Vector3(-10f, 2.5f, 30f), new Vector3(20f, 5f, 0.5f), 0f);
        Box("Steep slope", new Vector3(-20f, 1f, 0f), new Vector3(4f, 0.4f, 4f), 60f);
        // The overhang's underside is at 2.6 (2.75 − 0.15), so the walking rays at 0.7 and 1.8
        // pass beneath it and a player can walk under it.
        Box("Overhang", new Vector3(-10f, 2.75f, -10f), new Vector3(4f, 0.3f, 4f), 0f);
    }

    private static void Box(string name, Vector3 center, Vector3 size, float tilt)
    {
        // Layer 8 is in StartOfRound's collidersAndRoomMaskAndDefault, so players and falling
        // items collide with every box.
        var g = new GameObject(name) { layer = 8 };
        // The tilt turns the box about the z axis; a positive angle raises its +x end.
        g.transform.SetPositionAndRotation(center, Quaternion.Euler(0f, 0f, tilt));
        g.AddComponent<BoxCollider>().size = size;
    }

    /// <summary>
    /// Walking, falling and item falls only progress through calls like this one.
    /// </summary>
    public void Frame(float dt) => EngineLoop.Frame(dt);

    /// <summary>
    /// Uses the invariant culture, so "1.5" reads the same under every system locale; bad text
    /// throws FormatException, which Do reports.
    /// </summary>
    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// Presses the named input action, which PlayerControllerB.Update checks with
    /// WasPressedThisFrame.
    /// </summary>
    private static void Press(string action) =>
        IngamePlayerSettings.Instance.playerInput.actions.FindAction(action).Press();

    /// <summary>One typed line; one that can't be read is said so, and the game goes on.</summary>
    public void Do(string line)
    {
        // Only reading errors are caught. A missing word gives IndexOutOfRangeException from w[1],
        // and a bad number gives FormatException; any other exception still propagates.
        try { Command(line); }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is OverflowException || e is InvalidCastException)
        {
            Console.WriteLine($"[host] can't read \"{line.Trim()}\": {e.Message}");
        }
    }

    private void Command(string line)
    {
        // Empty entries are dropped, so "goto  3   4" still gives the words goto, 3 and 4.
        string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return;
        // Rejoins the words after the first with single spaces, e.g. "grab  brass   bell" gives
        // "brass bell"; this serves as an item name, terminal word or menu entry.
        string rest = string.Join(" ", w.Skip(1));
        PlayerControllerB me = Me;
        switch (w[0])
        {
            case "look": me.LookAt(new Vector3(F(w[1]), F(w[2]), F(w[3]))); break;
            // Keeps the current height, since Move follows the ground or falls; only x and z are a
            // target.
            case "goto": me.WalkTo(new Vector3(F(w[1]), me.transform.position.y, F(w[2]))); break;
            case "click": Press("ActivateItem"); break;
            case "e": Press("Interact"); break;
            case "jump": Press("Jump"); break;
            case "grab":
                // Picks the nearest item with this name, ignoring case, that is not held. Pocketed
                // items keep isHeld set, so they are skipped too.
                GrabbableObject item = Object.FindObjectsOfType<GrabbableObject>()
                    .Where(g => !g.isHeld && string.Equals(g.itemProperties?.itemName, rest, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(g => Vector3.Distance(g.transform.position, me.transform.position)).FirstOrDefault();
                // The 3 m limit matches the player's Reach constant.
                if (item != null && Vector3.Distance(item.transform.position, me.transform.position) < 3f) me.GrabObject(item);
                else Console.WriteLine($"[player] no {rest} in reach.");
                break;
            case "drop": me.DiscardHeldObject(); break;
            case "pocket": me.PocketHeldItem(); break;
            case "terminal": Console.WriteLine("[terminal] " + Object.FindObjectOfType<Terminal>().Submit(rest)); break;
            case "menu":
                // With no further words the menu is listed; otherwise rest names the entry to
                // click.
                foreach (string s in w.Length == 1 ? MenuApi.List() : new[] { MenuApi.Click(rest) }) Console.WriteLine("[menu] " + s);
                break;
            // The last word is the value and the words between are the entry name, so "set Max
            // speed 12" sets "Max speed" to "12".
            case "set": Console.WriteLine("[menu] " + MenuApi.Set(string.Join(" ", w.Skip(1).SkipLast(1)), w[w.Length - 1])); break;
            case "leave": StartOfRound.Instance.ShipLeave(); break;
            // Counts seconds from now in game time, e.g. "wait 2.5".
            case "wait": _waitUntil = Time.time + F(w[1]); break;
            case "status": Console.WriteLine("[status] " + Status()); break;
            case "quit":
                // Destroys the round object first and lets a frame pass before the network shuts
                // down, since Unity completes Object.Destroy only at the end of a frame.
                Object.Destroy(StartOfRound.Instance.gameObject);
                EngineLoop.Frame(Dt);
                NetworkManager.Singleton.Shutdown();
                Over = true;
                break;
            default: Console.WriteLine($"[host] unknown command \"{w[0]}\"."); break;
        }
    }

    /// <summary>
    /// Reads the local player, the held item, the zipline plug-in's line and stake counts and the
    /// terminal's credits; the terminal must exist, as Boot creates it.
    /// </summary>
    private string Status()
    {
        PlayerControllerB me = Me;
        string held = me.currentlyHeldObjectServer != null ? me.currentlyHeldObjectServer.itemProperties.itemName : "nothing";
        return $"at {me.transform.position}, health {me.health}{(me.isPlayerDead ? " (dead)" : "")}, holding {held}, " +
               $"lines {CargoZipline.LineView.All.Count}, stakes {CargoZipline.PendingStakes.All.Count}, " +
               $"credits {Object.FindObjectOfType<Terminal>().groupCredits}";
    }
}
