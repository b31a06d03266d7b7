/*
 * Carries every zipline action over Unity Netcode named messages. A public Request method either
 * runs the matching Host check directly when this machine is the server, or sends a request that
 * the host's handler decodes into that same Host method. The Host method validates the request,
 * then Broadcasts a state message to every remote client while running the matching Apply locally,
 * so host and clients change state through the same Apply code. Register must run once the
 * NetworkManager and its messaging manager exist. A client then asks the host for its settings and
 * for the lines and stakes already up, and every writer and reader pair must list fields in the
 * same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace CargoZipline;

/// The host runs every rule; clients only ask, and apply what the host broadcasts.
internal static class Net
{
    /// <summary>
    /// Every message name starts with this prefix, so host and clients must agree on it for any
    /// message to be delivered.
    /// </summary>
    private const string Prefix = "SelriTix.Zipline.";
    private const string MsgPlantRequest = Prefix + "PlantRequest";
    private const string MsgTakeDownRequest = Prefix + "TakeDownRequest";
    private const string MsgStake = Prefix + "Stake";
    private const string MsgLine = Prefix + "Line";
    private const string MsgLineGone = Prefix + "LineGone";
    private const string MsgRideRequest = Prefix + "RideRequest";
    private const string MsgRideEndRequest = Prefix + "RideEndRequest";
    private const string MsgRide = Prefix + "Ride";
    private const string MsgCargoRequest = Prefix + "CargoRequest";
    private const string MsgCargo = Prefix + "Cargo";
    private const string MsgConfigRequest = Prefix + "ConfigRequest";
    private const string MsgConfig = Prefix + "Config";

    /// <summary>
    /// Used only by Unregister to drop handlers; the refusal message is not in this list and is
    /// handled by RegisterRefused and UnregisterRefused.
    /// </summary>
    private static readonly string[] AllNames =
    {
        MsgPlantRequest, MsgTakeDownRequest, MsgStake, MsgLine, MsgLineGone,
        MsgRideRequest, MsgRideEndRequest, MsgRide,
        MsgCargoRequest, MsgCargo, MsgConfigRequest, MsgConfig,
    };

    /// <summary>
    /// Keeps Register from wiring handlers twice; Unregister resets it so a later session can
    /// register again.
    /// </summary>
    private static bool _registered;

    // Settings as the host has them. Before a client has been told, each is what its own file
    // says.
    private static bool? _hostRiding, _hostCargo;
    /// <summary>
    /// Null means no config reply has arrived yet; OnConfig fills all four together and
    /// ClearHostValues empties them together.
    /// </summary>
    private static float? _hostNoise, _hostMax;

    /// <summary>
    /// False when there is no NetworkManager or this machine is a plain client, which makes every
    /// Request method send a message instead.
    /// </summary>
    public static bool IsHost =>
        NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

    /// <summary>
    /// On the host these fields stay null after Register, because only clients handle MsgConfig, so
    /// the host always reads its own config here.
    /// </summary>
    public static bool AllowRiding => _hostRiding ?? Plugin.AllowRiding.Value;
    public static bool AllowCargo => _hostCargo ?? Plugin.AllowCargo.Value;
    public static float NoiseRange => _hostNoise ?? Plugin.NoiseRange.Value;
    public static float MaxLength => _hostMax ?? Plugin.MaxLength.Value;

    public static void Register()
    {
        NetworkManager m = NetworkManager.Singleton;
        // Returns without setting _registered when the manager or messaging manager is missing, so
        // a later call can try again.
        if (_registered || m == null || m.CustomMessagingManager == null) return;
        var n = m.CustomMessagingManager;
        // Values left over from an earlier session are dropped before this session's handlers
        // exist.
        ClearHostValues();
        // The server takes only requests; it needs no state handlers because Broadcast runs each
        // Apply locally on the host.
        if (m.IsServer)
        {
            n.RegisterNamedMessageHandler(MsgPlantRequest, OnPlantRequest);
            n.RegisterNamedMessageHandler(MsgTakeDownRequest, OnTakeDownRequest);
            n.RegisterNamedMessageHandler(MsgRideRequest, OnRideRequest);
            n.RegisterNamedMessageHandler(MsgRideEndRequest, OnRideEndRequest);
            n.RegisterNamedMessageHandler(MsgCargoRequest, OnCargoRequest);
            // The reply goes only to the client that asked.
            n.RegisterNamedMessageHandler(MsgConfigRequest, (sender, r) => SendConfig(sender));
        }
        else
        {
            n.RegisterNamedMessageHandler(MsgStake, OnStake);
            n.RegisterNamedMessageHandler(MsgLine, (_, r) => ApplyLine(ReadLine(r)));
            n.RegisterNamedMessageHandler(MsgLineGone, (_, r) =>
            {
                r.ReadValueSafe(out int id);
                ApplyLineGone(id);
            });
            n.RegisterNamedMessageHandler(MsgRide, OnRide);
            n.RegisterNamedMessageHandler(MsgCargo, OnCargo);
            n.RegisterNamedMessageHandler(MsgConfig, OnConfig);
            // Asks for the host's settings plus every line and pending stake already up; the reply
            // is handled by OnConfig.
            Send(MsgConfigRequest);
        }
        _registered = true;
    }

    private static void ClearHostValues()
    {
        _hostRiding = _hostCargo = null;
        _hostNoise = _hostMax = null;
    }

    public static void Unregister()
    {
        CustomMessagingManager n = NetworkManager.Singleton != null
            ? NetworkManager.Singleton.CustomMessagingManager : null;
        if (n != null)
        {
            foreach (string name in AllNames)
            {
                // Each name is unregistered on its own and any exception is dropped, so a failure
                // on one name does not leave the rest registered.
                try { n.UnregisterNamedMessageHandler(name); } catch (Exception) { }
            }
        }
        _registered = false;
        ClearHostValues();
    }

    // ---------------- kit -> host ----------------

    public static void RequestPlant(ulong kitId, Vector3 point, Vector3 facing)
    {
        // The host passes ServerClientId as the sender; a client writes kit id, point and facing
        // in the order OnPlantRequest reads them.
        if (IsHost) HostPlant(kitId, point, facing, NetworkManager.ServerClientId);
        else Send(MsgPlantRequest, w =>
        {
            w.WriteValueSafe(ref kitId);
            w.WriteValueSafe(ref point);
            w.WriteValueSafe(ref facing);
        });
    }

    private static void OnPlantRequest(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out ulong kitId);
        r.ReadValueSafe(out Vector3 point);
        r.ReadValueSafe(out Vector3 facing);
        HostPlant(kitId, point, facing, sender);
    }

    private static void HostPlant(ulong kitId, Vector3 point, Vector3 facing, ulong sender)
    {
        // A kit id that is not spawned, or does not belong to a ZiplineKit, gives null and is
        // refused just below.
        var kit = FindGrabbable(kitId) as ZiplineKit;
        PlayerControllerB who = kit != null ? kit.playerHeldBy : null;
        // The host passes ServerClientId (0) as the sender for its own requests, which matches its
        // own player's actualClientId. Only the living player holding this kit may plant with it.
        if (who == null || who.actualClientId != sender || who.isPlayerDead)
        {
            Refuse(sender, "Hold the kit to plant a stake.");
            return;
        }
        // Reach is measured from the camera, or from 1.6 m above the feet when there is no camera;
        // a point 8 m from that eye is refused.
        Vector3 eye = who.gameplayCamera != null
            ? who.gameplayCamera.transform.position
            : who.transform.position + Vector3.up * 1.6f;
        if (Vector3.Distance(eye, point) > 7f)
        {
            Refuse(sender, "That's out of reach.");
            return;
        }
        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        // Casts 1.5 m down from 0.6 m above the point, so ground up to 0.9 m below the point
        // counts. A hit normal with y under 0.6, steeper than about 53°, is refused as not flat.
        if (!Physics.Raycast(point + Vector3.up * 0.6f, Vector3.down, out RaycastHit ground, 1.5f, mask,
                QueryTriggerInteraction.Ignore) || ground.normal.y < 0.6f)
        {
            Refuse(sender, "A stake needs flat, solid ground.");
            return;
        }
        // From here on, the checks and the stake use the ground hit rather than the point the
        // client sent.
        Vector3 foot = ground.point;
        // Facing is flattened onto the horizontal plane; a facing that is vertical or zero
        // (squared length ≤ 0.0001 after flattening) becomes world forward.
        facing = Vector3.ProjectOnPlane(facing, Vector3.up);
        facing = facing.sqrMagnitude > 0.0001f ? facing.normalized : Vector3.forward;
        // A kit with no stakes left is refused before any pending-stake lookup.
        if (kit.StakesLeft == 0)
        {
            Refuse(sender, "Both stakes are in.");
            return;
        }
        // No pending stake for this kit means this is stake A. It only needs headroom, and then
        // every peer records it as pending.
        if (!PendingStakes.TryGet(kitId, out PendingStakes.Stake pending))
        {
            // An upward cast from 0.1 m above the foot, over the post's height, finds anything
            // hanging overhead.
            if (Physics.Raycast(foot + Vector3.up * 0.1f, Vector3.up, LineView.EyeHeight, mask, QueryTriggerInteraction.Ignore))
            {
                Refuse(sender, "No room for the post to stand here.");
                return;
            }
            // Stake message layout: kit id, on, pulled, foot, facing. Here on = true marks a new
            // pending stake.
            Broadcast(MsgStake, w =>
            {
                w.WriteValueSafe(ref kitId);
                bool on = true;
                w.WriteValueSafe(ref on);
                bool pulled = false;
                w.WriteValueSafe(ref pulled);
                w.WriteValueSafe(ref foot);
                w.WriteValueSafe(ref facing);
            }, () => ApplyStake(kitId, true, foot, facing));
            Plugin.Log.LogInfo($"Zipline: stake A in at {foot}.");
            return;
        }
        // Stake B: the distance between the two feet must lie within the host's own MinLength and
        // MaxLength. With a max of 60, a distance of 62.4 m is refused as "Too far: 62 m".
        float dist = Vector3.Distance(pending.Foot, foot);
        float maxL = Plugin.MaxLength.Value;
        float minL = Plugin.MinLength.Value;
        if (dist > maxL)
        {
            Refuse(sender, $"Too far: {dist:F0} m. The cable reaches {maxL:F0} m.");
            return;
        }
        if (dist < minL)
        {
            Refuse(sender, $"Too close to stake A. Walk at least {minL:F0} m away.");
            return;
        }
        if (Physics.Raycast(foot + Vector3.up * 0.1f, Vector3.up, LineView.EyeHeight, mask, QueryTriggerInteraction.Ignore))
        {
            Refuse(sender, "No room for the post to stand here.");
            return;
        }
        // The cable is tested between the post-top points, trimmed by 0.3 m at each end, so hits
        // right at the post tops are not counted.
        Vector3 from = LineView.Eye(pending.Foot);
        Vector3 to = LineView.Eye(foot);
        Vector3 along = (to - from).normalized;
        if (Physics.Linecast(from + along * 0.3f, to - along * 0.3f, out RaycastHit block, mask,
                QueryTriggerInteraction.Ignore))
        {
            // The reason shown to the player names the collider that was hit, passed through
            // Clean.
            Refuse(sender, "Something is in the way of the cable (" + Clean(block.collider.name) + ").");
            return;
        }
        // Only the host hands out line ids from its counter; clients take the id from the
        // broadcast.
        var line = new LineData
        {
            Id = _nextLine++,
            KitId = kitId,
            A = pending.Foot,
            B = foot,
            Sag = Plugin.Sag.Value,
        };
        // on = false with zeroed positions clears the pending stake on every peer. It is sent
        // before the line message.
        Broadcast(MsgStake, w =>
        {
            w.WriteValueSafe(ref kitId);
            bool on = false;
            w.WriteValueSafe(ref on);
            bool pulled = false;
            w.WriteValueSafe(ref pulled);
            Vector3 none = Vector3.zero;
            w.WriteValueSafe(ref none);
            w.WriteValueSafe(ref none);
        }, () => ApplyStake(kitId, false, Vector3.zero, Vector3.zero));
        Broadcast(MsgLine, w => WriteLine(w, line), () => ApplyLine(line));
        Plugin.Log.LogInfo($"Zipline: line {line.Id} strung, {dist:F1} m.");
    }

    /// <summary>
    /// An empty collider name shows as "a wall"; otherwise the "(Clone)" suffix is removed, so
    /// "Crate(Clone)" becomes "Crate".
    /// </summary>
    private static string Clean(string n) =>
        string.IsNullOrEmpty(n) ? "a wall" : n.Replace("(Clone)", "").Trim();

    // ---------------- take a whole station down ----------------

    public static void RequestTakeDown(ulong kitId)
    {
        if (IsHost) HostTakeDown(kitId, NetworkManager.ServerClientId);
        else Send(MsgTakeDownRequest, w => w.WriteValueSafe(ref kitId));
    }

    private static void OnTakeDownRequest(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out ulong kitId);
        HostTakeDown(kitId, sender);
    }

    private static void HostTakeDown(ulong kitId, ulong sender)
    {
        var kit = FindGrabbable(kitId) as ZiplineKit;
        // Only the holder's own request counts. Anything else is dropped without a tip, unlike
        // planting, which tells the player why.
        if (kit == null || kit.playerHeldBy == null || kit.playerHeldBy.actualClientId != sender) return;
        // pulled = true makes ApplyStake play the take-down sound at the pending stake before
        // clearing it.
        if (PendingStakes.Has(kitId))
        {
            Broadcast(MsgStake, w =>
            {
                w.WriteValueSafe(ref kitId);
                bool off = false;
                w.WriteValueSafe(ref off);
                bool pulled = true;
                w.WriteValueSafe(ref pulled);
                Vector3 none = Vector3.zero;
                w.WriteValueSafe(ref none);
                w.WriteValueSafe(ref none);
            }, () => ApplyStake(kitId, false, Vector3.zero, Vector3.zero, true));
        }
        // The matching ids are copied into a list first, so the loop does not run over
        // LineView.All while ApplyLineGone removes lines from it.
        foreach (int lineId in LineView.All.Values.Where(l => l != null && l.Data.KitId == kitId)
                                              .Select(l => l.Data.Id).ToList())
        {
            // A foreach variable is read-only and cannot be passed by ref, so it is copied before
            // the by-ref write.
            int id = lineId;
            Broadcast(MsgLineGone, w => w.WriteValueSafe(ref id), () => ApplyLineGone(id));
        }
        Plugin.Log.LogInfo($"Zipline: kit {kitId} taken down.");
    }

    // ---------------- host -> everyone ----------------

    private static void OnStake(ulong sender, FastBufferReader r)
    {
        // Reads the fields in the order the stake broadcasts write them.
        r.ReadValueSafe(out ulong kitId);
        r.ReadValueSafe(out bool on);
        r.ReadValueSafe(out bool pulled);
        r.ReadValueSafe(out Vector3 foot);
        r.ReadValueSafe(out Vector3 facing);
        ApplyStake(kitId, on, foot, facing, pulled);
    }

    /// <summary>
    /// With on = true, records the pending stake and plays the plant sound, puff and noise.
    /// Otherwise it clears the stake, playing the take-down sound only when pulled and a stake
    /// existed.
    /// </summary>
    private static void ApplyStake(ulong kitId, bool on, Vector3 foot, Vector3 facing,
                                   bool pulled = false)
    {
        if (on)
        {
            PendingStakes.Set(kitId, foot, facing);
            Registry.PlayAt(Registry.PlantClip, foot, 1f);
            TraversalShared.Fx.Puff(foot + Vector3.up * 0.05f, Vector3.up, 0.6f, 5);
            Registry.Noise(foot, 0.6f);
            return;
        }
        if (pulled && PendingStakes.TryGet(kitId, out PendingStakes.Stake s))
        {
            Registry.PlayAt(Registry.TakeDownClip, s.Foot, 0.9f);
        }
        PendingStakes.Clear(kitId);
    }

    /// <summary>
    /// Builds the view, then plays the plant sound and puff at B, the twang at the cable's midpoint
    /// (t = 0.5), and noise at B.
    /// </summary>
    private static void ApplyLine(LineData d)
    {
        LineView line = LineView.Create(d);
        Registry.PlayAt(Registry.PlantClip, d.B, 1f);
        TraversalShared.Fx.Puff(d.B + Vector3.up * 0.05f, Vector3.up, 0.6f, 5);
        Registry.PlayAt(Registry.TwangClip, line.Point(0.5f), 1f);
        Registry.Noise(d.B, 0.6f);
    }

    /// <summary>
    /// An unknown id plays no sound, but Remove is still called.
    /// </summary>
    private static void ApplyLineGone(int id)
    {
        LineView line = LineView.Get(id);
        if (line != null)
        {
            Registry.PlayAt(Registry.TakeDownClip, line.Data.B, 0.9f);
        }
        LineView.Remove(id);
    }

    /// <summary>
    /// This field order is the wire format for a line and must match ReadLine; SendConfig and
    /// OnConfig reuse it for every line.
    /// </summary>
    private static void WriteLine(FastBufferWriter w, LineData d)
    {
        w.WriteValueSafe(ref d.Id);
        w.WriteValueSafe(ref d.KitId);
        w.WriteValueSafe(ref d.A);
        w.WriteValueSafe(ref d.B);
        w.WriteValueSafe(ref d.Sag);
    }

    private static LineData ReadLine(FastBufferReader r)
    {
        var d = new LineData();
        r.ReadValueSafe(out d.Id);
        r.ReadValueSafe(out d.KitId);
        r.ReadValueSafe(out d.A);
        r.ReadValueSafe(out d.B);
        r.ReadValueSafe(out d.Sag);
        return d;
    }

    // ---------------- a rider ----------------

    public static void RequestRide(int lineId, float t, int dir)
    {
        // The client writes line id, t and dir in the order OnRideRequest reads them.
        if (IsHost) HostRide(lineId, t, dir, NetworkManager.ServerClientId);
        else Send(MsgRideRequest, w =>
        {
            w.WriteValueSafe(ref lineId);
            w.WriteValueSafe(ref t);
            w.WriteValueSafe(ref dir);
        });
    }

    private static void OnRideRequest(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out int lineId);
        r.ReadValueSafe(out float t);
        r.ReadValueSafe(out int dir);
        HostRide(lineId, t, dir, sender);
    }

    private static void HostRide(int lineId, float t, int dir, ulong sender)
    {
        LineView line = LineView.Get(lineId);
        PlayerControllerB player = Player(sender);
        // Riding is gated on the host's own AllowRiding config, not on the synced copy.
        if (line == null || player == null || player.isPlayerDead || !Plugin.AllowRiding.Value) return;
        // The requested position is clamped into the line's usable range before the distance
        // check, so t = 1.2 becomes TMax.
        t = Mathf.Clamp(t, line.TMin, line.TMax);
        // The rider's hang point, Hang above the feet, must lie within 4.5 m of the cable at t.
        if (Vector3.Distance(player.transform.position + Vector3.up * LineView.Hang, line.Point(t)) > 4.5f)
        {
            Plugin.Log.LogInfo("Zipline: ride refused (too far from the cable).");
            return;
        }
        // Ride tuning comes from the host's config and travels in the message, so every peer runs
        // the ride with the same numbers.
        var spec = new RideSpec
        {
            TopSpeed = Plugin.TopSpeed.Value,
            CrankSpeed = Plugin.CrankSpeed.Value,
            Gravity = Plugin.Gravity.Value,
            Grace = Plugin.GraceSeconds.Value,
        };
        // Any negative dir becomes −1; zero or positive becomes +1.
        int d = dir >= 0 ? 1 : -1;
        Broadcast(MsgRide, w => WriteRide(w, sender, lineId, t, d, spec),
            () => Ride.Apply(sender, lineId, t, d, spec));
    }

    public static void RequestRideEnd()
    {
        // Does nothing when no session is listening, so a call made offline sends nothing.
        if (!(NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening)) return;
        if (IsHost) HostRideEnd(NetworkManager.ServerClientId);
        else Send(MsgRideEndRequest);
    }

    private static void OnRideEndRequest(ulong sender, FastBufferReader r) => HostRideEnd(sender);

    private static void HostRideEnd(ulong sender)
    {
        // Line id −1 with zero t and dir and a default spec is the "ride over" form of MsgRide for
        // this sender.
        Broadcast(MsgRide, w => WriteRide(w, sender, -1, 0, 0, default),
            () => Ride.Apply(sender, -1, 0, 0, default));
    }

    /// <summary>
    /// The rider's client id goes first; the order must match OnRide.
    /// </summary>
    private static void WriteRide(FastBufferWriter w, ulong client, int lineId, float t, int dir, RideSpec s)
    {
        w.WriteValueSafe(ref client);
        w.WriteValueSafe(ref lineId);
        w.WriteValueSafe(ref t);
        w.WriteValueSafe(ref dir);
        w.WriteValueSafe(ref s.TopSpeed);
        w.WriteValueSafe(ref s.CrankSpeed);
        w.WriteValueSafe(ref s.Gravity);
        w.WriteValueSafe(ref s.Grace);
    }

    private static void OnRide(ulong sender, FastBufferReader r)
    {
        // The rider is taken from the payload, not from sender, which identifies the host that
        // relayed it.
        r.ReadValueSafe(out ulong client);
        r.ReadValueSafe(out int lineId);
        r.ReadValueSafe(out float t);
        r.ReadValueSafe(out int dir);
        var s = new RideSpec();
        r.ReadValueSafe(out s.TopSpeed);
        r.ReadValueSafe(out s.CrankSpeed);
        r.ReadValueSafe(out s.Gravity);
        r.ReadValueSafe(out s.Grace);
        Ride.Apply(client, lineId, t, dir, s);
    }

    // ---------------- cargo ----------------

    public static void RequestCargo(int lineId, GrabbableObject item, float t, int dir)
    {
        // An item without a NetworkObject has no id another peer could look up, so nothing is
        // sent.
        if (item == null || item.NetworkObject == null) return;
        ulong id = item.NetworkObjectId;
        if (IsHost) HostCargo(lineId, id, t, dir, NetworkManager.ServerClientId);
        else Send(MsgCargoRequest, w =>
        {
            w.WriteValueSafe(ref lineId);
            w.WriteValueSafe(ref id);
            w.WriteValueSafe(ref t);
            w.WriteValueSafe(ref dir);
        });
    }

    private static void OnCargoRequest(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out int lineId);
        r.ReadValueSafe(out ulong id);
        r.ReadValueSafe(out float t);
        r.ReadValueSafe(out int dir);
        HostCargo(lineId, id, t, dir, sender);
    }

    private static void HostCargo(int lineId, ulong itemId, float t, int dir, ulong sender)
    {
        LineView line = LineView.Get(lineId);
        GrabbableObject item = FindGrabbable(itemId);
        PlayerControllerB player = Player(sender);
        // Cargo is gated on the host's own AllowCargo config and on Cargo.Clippable; failures are
        // dropped without a log.
        if (line == null || item == null || player == null || !Plugin.AllowCargo.Value ||
            !Cargo.Clippable(item))
            return;
        // A loose item may be loaded by anyone; a held one only by the player holding it.
        if (item.isHeld && item.playerHeldBy != player)
        {
            Plugin.Log.LogInfo("Zipline: load refused (someone else has it).");
            return;
        }
        // Reach is measured from the player's feet to the cable at t clamped to 0..1, within 6 m.
        // Only afterwards is t clamped to the line's own range.
        if (Vector3.Distance(player.transform.position, line.Point(Mathf.Clamp01(t))) > 6f)
        {
            Plugin.Log.LogInfo("Zipline: load refused (too far from the cable).");
            return;
        }
        t = Mathf.Clamp(t, line.TMin, line.TMax);
        int d = dir >= 0 ? 1 : -1;
        // Speed comes from the host's config and is sent along, so every peer moves the item at
        // the same rate.
        float speed = Plugin.CargoSpeed.Value;
        Broadcast(MsgCargo, w =>
        {
            w.WriteValueSafe(ref lineId);
            w.WriteValueSafe(ref itemId);
            w.WriteValueSafe(ref t);
            w.WriteValueSafe(ref d);
            w.WriteValueSafe(ref speed);
        }, () => Cargo.Apply(lineId, itemId, t, d, speed));
    }

    private static void OnCargo(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out int lineId);
        r.ReadValueSafe(out ulong itemId);
        r.ReadValueSafe(out float t);
        r.ReadValueSafe(out int dir);
        r.ReadValueSafe(out float speed);
        Cargo.Apply(lineId, itemId, t, dir, speed);
    }

    // ---------------- anyone joining mid-game ----------------

    private static void SendConfig(ulong client)
    {
        // Lines and stakes are snapshotted into lists before the writer runs.
        var lines = LineView.All.Values.Where(l => l != null).Select(l => l.Data).ToList();
        List<KeyValuePair<ulong, PendingStakes.Stake>> stakes = PendingStakes.All.ToList();
        // Layout: price, riding, cargo, noise range, max length, then the line count and each
        // line, then the stake count and the kit id, foot and facing of each stake. It goes only
        // to the asking client, with an 8192-byte cap that makes Send choose fragmented delivery.
        Send(MsgConfig, w =>
        {
            int price = Plugin.Price.Value;
            w.WriteValueSafe(ref price);
            bool ride = Plugin.AllowRiding.Value, cargo = Plugin.AllowCargo.Value;
            w.WriteValueSafe(ref ride);
            w.WriteValueSafe(ref cargo);
            float noise = Plugin.NoiseRange.Value, max = Plugin.MaxLength.Value;
            w.WriteValueSafe(ref noise);
            w.WriteValueSafe(ref max);
            int n = lines.Count;
            w.WriteValueSafe(ref n);
            foreach (LineData d in lines) WriteLine(w, d);
            int ns = stakes.Count;
            w.WriteValueSafe(ref ns);
            foreach (var s in stakes)
            {
                ulong kit = s.Key;
                w.WriteValueSafe(ref kit);
                PendingStakes.Stake stake = s.Value;
                w.WriteValueSafe(ref stake.Foot);
                w.WriteValueSafe(ref stake.Facing);
            }
        }, to: client, max: 8192);
    }

    private static void OnConfig(ulong sender, FastBufferReader r)
    {
        // Fields are read in SendConfig's order; the four settings become this client's host
        // copies and the price goes to Registry.ApplyPrice.
        r.ReadValueSafe(out int price);
        r.ReadValueSafe(out bool ride);
        r.ReadValueSafe(out bool cargo);
        r.ReadValueSafe(out float noise);
        r.ReadValueSafe(out float max);
        _hostRiding = ride;
        _hostCargo = cargo;
        _hostNoise = noise;
        _hostMax = max;
        Registry.ApplyPrice(price);
        r.ReadValueSafe(out int n);
        // Existing lines are built directly, without ApplyLine's sounds and noise.
        for (int i = 0; i < n; i++) LineView.Create(ReadLine(r));
        r.ReadValueSafe(out int ns);
        for (int i = 0; i < ns; i++)
        {
            r.ReadValueSafe(out ulong kit);
            r.ReadValueSafe(out Vector3 foot);
            r.ReadValueSafe(out Vector3 facing);
            // Each pending stake is recorded without the plant sound or puff.
            PendingStakes.Set(kit, foot, facing);
        }
        Plugin.Log.LogInfo(
            $"Zipline: host settings: price {price}, riding {ride}, cargo {cargo}; {n} lines, {ns} stakes up.");
    }

    /// A reconnect starts from nothing: every ride, cargo leg, line and stake this client knew goes.
    internal static void ClearWorld()
    {
        // Stops rides and cargo before removing the lines and stakes they run on.
        Ride.Reset();
        Cargo.Reset();
        LineView.ClearAll();
        PendingStakes.ClearAll();
    }

    // ---------------- plumbing ----------------

    private static void Refuse(ulong client, string why)
    {
        // Every refusal is logged on the host, whoever asked.
        Plugin.Log.LogInfo($"Zipline: refused: {why}");
        // ServerClientId (0) is the host itself, which gets the tip directly instead of a message.
        if (client == NetworkManager.ServerClientId) Tip(why);
        else Send("SelriTix.Zipline.Stake.Refused", w =>
        {
            // The reason travels as a FixedString128Bytes, so its length is bounded by that type's
            // 128 bytes.
            var s = new FixedString128Bytes(why);
            w.WriteValueSafe(ref s);
        }, to: client);
    }

    internal static void Tip(string why)
    {
        // Does nothing when there is no HUD.
        HUDManager.Instance?.DisplayTip("Zipline kit", why, true, false, "LC_Tip1");
    }

    internal static GrabbableObject FindGrabbable(ulong id)
    {
        NetworkManager m = NetworkManager.Singleton;
        if (m == null || m.SpawnManager == null) return null;
        // An unknown id, a destroyed object, or one with no GrabbableObject on itself or its
        // children gives null.
        if (!m.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject obj) || obj == null) return null;
        return obj.GetComponentInChildren<GrabbableObject>();
    }

    internal static PlayerControllerB Player(ulong client)
    {
        StartOfRound s = StartOfRound.Instance;
        // Matches on actualClientId, but only among players who are controlled or dead; other
        // slots are skipped. No match gives null.
        return s?.allPlayerScripts?.FirstOrDefault(p =>
            p != null && p.actualClientId == client && (p.isPlayerControlled || p.isPlayerDead));
    }

    /// Locally when the host is the one speaking: a NetworkManager only sends to somebody it has
    /// connected, and there is no one on the other side of the host's own message.
    private static void Broadcast(string name, Action<FastBufferWriter> write, Action local)
    {
        NetworkManager m = NetworkManager.Singleton;
        // The host's own id is left out, since it gets the change through local(), which runs
        // after the send even when no one else is connected.
        var clients = m.ConnectedClientsIds.Where(c => c != NetworkManager.ServerClientId).ToList();
        if (clients.Count > 0)
        {
            // The buffer starts at 128 bytes and may grow to 1024. ReliableSequenced keeps each
            // client's messages in send order, so a stake clear arrives before its line.
            using var w = new FastBufferWriter(128, Allocator.Temp, 1024);
            write(w);
            m.CustomMessagingManager.SendNamedMessage(name, clients, w, NetworkDelivery.ReliableSequenced);
        }
        local();
    }

    /// <summary>
    /// By default this sends to the host. A max above 1024 switches to fragmented delivery, which
    /// SendConfig uses with 8192.
    /// </summary>
    private static void Send(string name, Action<FastBufferWriter> write = null, ulong to = NetworkManager.ServerClientId, int max = 1024)
    {
        NetworkManager m = NetworkManager.Singleton;
        if (m == null || m.CustomMessagingManager == null) return;
        using var w = new FastBufferWriter(128, Allocator.Temp, max);
        write?.Invoke(w);
        m.CustomMessagingManager.SendNamedMessage(name, to, w,
            max > 1024 ? NetworkDelivery.ReliableFragmentedSequenced : NetworkDelivery.ReliableSequenced);
    }

    internal static void RegisterRefused()
    {
        NetworkManager m = NetworkManager.Singleton;
        // Clients only; the host shows its own refusals through Tip directly in Refuse.
        if (m == null || m.IsServer || m.CustomMessagingManager == null) return;
        m.CustomMessagingManager.RegisterNamedMessageHandler("SelriTix.Zipline.Stake.Refused", (_, r) =>
        {
            r.ReadValueSafe(out FixedString128Bytes s);
            Tip(s.ToString());
        });
    }

    internal static void UnregisterRefused()
    {
        // Any exception is dropped, as in Unregister.
        try { NetworkManager.Singleton?.CustomMessagingManager?.UnregisterNamedMessageHandler("SelriTix.Zipline.Stake.Refused"); }
        catch (Exception) { }
    }

    // ---------------- state ----------------

    private static int _nextLine = 1;
}
