// Stand-in for the game's own sync between players (not the game's code): the host gives each client a
// player slot; players' positions and looks, items grabbed, pocketed and dropped, purchases (made by the
// host) and the ship leaving reach every peer over named messages, through the host.
using System;
using System.Linq;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Sync
{
    private static Vector3 _pos, _look;

    private static NetworkManager M => NetworkManager.Singleton;
    public static bool IsClient => M != null && M.IsListening && !M.IsServer;
    private static PlayerControllerB[] Players => StartOfRound.Instance.allPlayerScripts;
    private static PlayerControllerB Player(ulong id) => Players.FirstOrDefault(p => p.isPlayerControlled && p.actualClientId == id);

    /// <summary>At StartOfRound.Start: the host hands out slots; a client asks for the state.</summary>
    internal static void Start()
    {
        CustomMessagingManager n = M?.CustomMessagingManager;
        if (n == null) return;
        n.RegisterNamedMessageHandler("Game.Pos", OnPos);
        n.RegisterNamedMessageHandler("Game.Item", OnItem);
        if (M.IsServer)
        {
            M.OnClientConnectedCallback -= Joined;
            M.OnClientConnectedCallback += Joined;
            n.RegisterNamedMessageHandler("Game.Hello", (from, _) => Hello(from));
            n.RegisterNamedMessageHandler("Game.Buy", (from, r) =>
            {
                r.ReadValueSafe(out FixedString128Bytes word);
                string said = Object.FindObjectOfType<Terminal>().Submit(word.ToString());
                Send("Game.Said", w => w.WriteValueSafe(new FixedString128Bytes(said)), from);
            });
            return;
        }
        n.RegisterNamedMessageHandler("Game.State", OnState);
        n.RegisterNamedMessageHandler("Game.Said", (_, r) =>
        {
            r.ReadValueSafe(out FixedString128Bytes said);
            Debug.Log("[terminal] " + said);
        });
        n.RegisterNamedMessageHandler("Game.Leave", (_, _) => StartOfRound.Instance.ShipLeave());
        Send("Game.Hello", _ => { });
    }

    private static void Joined(ulong id)
    {
        PlayerControllerB p = Players.FirstOrDefault(s => !s.isPlayerControlled);
        if (p == null) return;
        p.actualClientId = id;
        p.isPlayerControlled = true;
        p.transform.position = new Vector3(Array.IndexOf(Players, p), 0.2f, -12f);
        State();
    }

    /// <summary>The newcomer gets the slots, then what each player holds (the item in hand last).</summary>
    private static void Hello(ulong from)
    {
        State(from);
        foreach (PlayerControllerB p in Players)
            foreach (GrabbableObject g in p.ItemSlots.Where(g => g != null).OrderBy(g => g == p.currentlyHeldObjectServer))
            {
                Send("Game.Item", ItemMsg(p, 0, g), from);
                if (g.isPocketed) Send("Game.Item", ItemMsg(p, 1, g), from);
            }
    }

    /// <summary>Host to clients: the credits and every slot's client, position and look.</summary>
    public static void State(ulong? to = null) => Send("Game.State", w =>
    {
        w.WriteValueSafe(Object.FindObjectOfType<Terminal>().groupCredits);
        foreach (PlayerControllerB p in Players)
        {
            w.WriteValueSafe(p.isPlayerControlled);
            PosMsg(p)(w);
        }
    }, to);

    private static void OnState(ulong _, FastBufferReader r)
    {
        r.ReadValueSafe(out Object.FindObjectOfType<Terminal>().groupCredits);
        PlayerControllerB me = GameNetworkManager.Instance.localPlayerController;
        foreach (PlayerControllerB p in Players)
        {
            r.ReadValueSafe(out p.isPlayerControlled);
            r.ReadValueSafe(out p.actualClientId);
            r.ReadValueSafe(out Vector3 pos);
            r.ReadValueSafe(out Vector3 look);
            if (p != me) Place(p, pos, look);
        }
        if (me != null) return;
        me = Player(M.LocalClientId);
        GameNetworkManager.Instance.localPlayerController = StartOfRound.Instance.localPlayerController = me;
        StartOfRound.Instance.activeCamera = me.gameplayCamera;
    }

    private static Action<FastBufferWriter> PosMsg(PlayerControllerB p) => w =>
    {
        w.WriteValueSafe(p.actualClientId);
        w.WriteValueSafe(p.transform.position);
        w.WriteValueSafe(p.gameplayCamera.transform.forward);
    };

    private static void Place(PlayerControllerB p, Vector3 pos, Vector3 look)
    {
        p.transform.position = pos;
        p.LookAt(p.gameplayCamera.transform.position + look);
    }

    /// <summary>Each frame of the local player: its position and look, when they changed.</summary>
    public static void Moved(PlayerControllerB p)
    {
        Vector3 look = p.gameplayCamera.transform.forward;
        if (p.transform.position.Equals(_pos) && look.Equals(_look)) return;
        _pos = p.transform.position;
        _look = look;
        Send("Game.Pos", PosMsg(p));
    }

    private static void OnPos(ulong from, FastBufferReader r)
    {
        r.ReadValueSafe(out ulong id);
        r.ReadValueSafe(out Vector3 pos);
        r.ReadValueSafe(out Vector3 look);
        PlayerControllerB p = Player(id);
        if (p == null || p.IsLocal) return;
        Place(p, pos, look);
        if (M.IsServer) Send("Game.Pos", PosMsg(p), null, from);
    }

    /// <summary>The local player grabbed (0), pocketed (1) or dropped (2) an item.</summary>
    public static void Item(PlayerControllerB p, byte kind, GrabbableObject g)
    {
        if (p.IsLocal) Send("Game.Item", ItemMsg(p, kind, g));
    }

    private static Action<FastBufferWriter> ItemMsg(PlayerControllerB p, byte kind, GrabbableObject g) => w =>
    {
        w.WriteValueSafe(p.actualClientId);
        w.WriteValueSafe(kind);
        w.WriteValueSafe(g.NetworkObjectId);
        w.WriteValueSafe(g.transform.position);
    };

    private static void OnItem(ulong from, FastBufferReader r)
    {
        r.ReadValueSafe(out ulong id);
        r.ReadValueSafe(out byte kind);
        r.ReadValueSafe(out ulong item);
        r.ReadValueSafe(out Vector3 at);
        PlayerControllerB p = Player(id);
        GrabbableObject g = M.SpawnManager.SpawnedObjects.TryGetValue(item, out NetworkObject o) ? o.GetComponent<GrabbableObject>() : null;
        if (p == null || g == null) return;
        if (kind == 0) p.GrabObject(g);
        else if (kind == 1) p.PocketHeldItem();
        else
        {
            g.transform.position = at;
            p.DiscardHeldObject();
        }
        if (M.IsServer) Send("Game.Item", ItemMsg(p, kind, g), null, from);
    }

    /// <summary>A client's purchase: the host buys it.</summary>
    public static string Buy(string word)
    {
        Send("Game.Buy", w => w.WriteValueSafe(new FixedString128Bytes(word)));
        return $"asked the host to buy \"{word}\".";
    }

    public static void Leave()
    {
        if (M != null && M.IsServer) Send("Game.Leave", _ => { });
    }

    /// <summary>To one peer, or from the host to every client but the one it came from, or from a client to the host.</summary>
    private static void Send(string name, Action<FastBufferWriter> write, ulong? to = null, ulong from = 0)
    {
        if (M == null || !M.IsListening) return;
        using var w = new FastBufferWriter(256, Allocator.Temp, 1024);
        write(w);
        ulong[] ids = to.HasValue ? new[] { to.Value }
            : M.IsServer ? M.ConnectedClientsIds.Where(c => c != 0 && c != from).ToArray() : new ulong[] { 0 };
        M.CustomMessagingManager.SendNamedMessage(name, ids, w);
    }
}
