// Stand-in for Netcode for GameObjects (not its code): a host or client over a TCP connection on this
// machine, named messages delivered on the main thread at the start of a frame with the sender's id,
// and network objects spawned from the same prefab, with the same id, on every peer. A closed connection
// drops that client on the host, and shuts a client down.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : MonoBehaviour
    {
        public struct Data { public string Address; public ushort Port; }
        public Data ConnectionData = new Data { Address = "127.0.0.1", Port = 7777 };

        /// <summary>
        /// listenAddress is ignored in this stub, and StartHost listens on Address itself;
        /// Netcode's transport binds the server to listenAddress when one is given.
        /// </summary>
        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null) =>
            ConnectionData = new Data { Address = ipv4Address, Port = port };
    }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkPrefab { public GameObject Prefab; }

    public class NetworkPrefabs
    {
        internal readonly List<NetworkPrefab> List = new List<NetworkPrefab>();
        public IReadOnlyList<NetworkPrefab> Prefabs => List;
        public void Add(NetworkPrefab p) => List.Add(p);
    }

    public class NetworkConfig { public NetworkPrefabs Prefabs = new NetworkPrefabs(); }

    public class NetworkSpawnManager { public Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>(); }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        private readonly NetworkManager _m;
        internal CustomMessagingManager(NetworkManager m) { _m = m; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);

        /// <summary>
        /// delivery is ignored in this stub, which sends every message in order over one TCP
        /// stream; Netcode uses it to pick the transport pipeline.
        /// </summary>
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter messageStream, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced) =>
            _m.Send(clientId, NetworkManager.Named, w => { w.Write(name); Bytes(w, messageStream.ToArray()); });

        public void SendNamedMessage(string name, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (ulong id in clientIds) SendNamedMessage(name, id, messageStream, delivery);
        }

        internal static void Bytes(BinaryWriter w, byte[] b) { w.Write(b.Length); w.Write(b); }

        internal void Deliver(ulong sender, BinaryReader r)
        {
            string name = r.ReadString();
            byte[] data = r.ReadBytes(r.ReadInt32());
            if (_handlers.TryGetValue(name, out HandleNamedMessageDelegate h)) h(sender, new FastBufferReader(data));
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
    }

    public class NetworkObject : MonoBehaviour
    {
        internal uint GlobalObjectIdHash;
        public ulong NetworkObjectId { get; internal set; }

        /// <summary>
        /// destroyWithScene is ignored in this stub; Netcode uses it to destroy the object when its
        /// scene unloads.
        /// </summary>
        public void Spawn(bool destroyWithScene = false) => NetworkManager.Singleton.SpawnOnServer(this);

        internal uint Hash()
        {
            // A prefab that was given no hash gets one from its name, the same on every peer.
            if (GlobalObjectIdHash == 0)
                foreach (char ch in gameObject.name.Replace("(Clone)", "")) GlobalObjectIdHash = GlobalObjectIdHash * 31 + ch;
            return GlobalObjectIdHash;
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        internal const byte Named = 1, Spawned = 2, Welcome = 3;

        public static NetworkManager Singleton { get; private set; }
        public NetworkConfig NetworkConfig = new NetworkConfig();
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => IsServer ? _clients : new List<ulong> { LocalClientId };
        public event Action<ulong> OnClientConnectedCallback;

        private readonly List<ulong> _clients = new List<ulong> { ServerClientId };
        private readonly Dictionary<ulong, Stream> _peers = new Dictionary<ulong, Stream>();
        private readonly ConcurrentQueue<(ulong from, byte[] frame)> _inbox = new ConcurrentQueue<(ulong, byte[])>();
        private TcpListener _listener;
        private ulong _nextClient = 1, _nextObject = 1;

        private void Awake() => Singleton = this;

        public void AddNetworkPrefab(GameObject prefab) => NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = prefab });

        /// <summary>
        /// No OnClientConnectedCallback is raised for the host's own id 0 in this stub; Netcode
        /// raises it when a host starts and its local client connects.
        /// </summary>
        public bool StartHost()
        {
            UnityTransport.Data d = GetComponent<UnityTransport>().ConnectionData;
            _listener = new TcpListener(IPAddress.Parse(d.Address), d.Port);
            _listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
            IsServer = true;
            return Begin(ServerClientId);
        }

        /// <summary>
        /// This stub blocks the calling thread until the host's first message arrives, and a
        /// refused connection throws from Connect; Netcode's StartClient returns at once and
        /// connects in the background.
        /// </summary>
        public bool StartClient()
        {
            UnityTransport.Data d = GetComponent<UnityTransport>().ConnectionData;
            var tcp = new TcpClient();
            tcp.Connect(d.Address, d.Port);
            tcp.NoDelay = true;
            _peers[ServerClientId] = tcp.GetStream();
            new Thread(() => ReadLoop(ServerClientId, tcp.GetStream())) { IsBackground = true }.Start();
            // The client's id arrives with the host's welcome.
            while (!_inbox.TryPeek(out _)) Thread.Sleep(5);
            return Begin(ulong.MaxValue);
        }

        private bool Begin(ulong id)
        {
            LocalClientId = id;
            CustomMessagingManager = new CustomMessagingManager(this);
            SpawnManager = new NetworkSpawnManager();
            IsListening = true;
            EngineLoop.BeforeUpdate += Pump;
            Pump();
            return true;
        }

        public void Shutdown()
        {
            EngineLoop.BeforeUpdate -= Pump;
            _listener?.Stop();
            foreach (Stream s in _peers.Values) s.Dispose();
            _peers.Clear();
            IsListening = IsServer = false;
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient tcp = _listener.AcceptTcpClient();
                    tcp.NoDelay = true;
                    ulong id = Interlocked.Increment(ref _nextClient) - 1;
                    lock (_peers) _peers[id] = tcp.GetStream();
                    _inbox.Enqueue((id, null));
                    new Thread(() => ReadLoop(id, tcp.GetStream())) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
        }

        private void ReadLoop(ulong from, Stream s)
        {
            var r = new BinaryReader(s);
            try { while (true) _inbox.Enqueue((from, r.ReadBytes(r.ReadInt32()))); }
            catch (Exception) { _inbox.Enqueue((from, Array.Empty<byte>())); }
        }

        internal void Send(ulong to, byte kind, Action<BinaryWriter> body)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(kind);
            body(w);
            Stream s;
            lock (_peers) _peers.TryGetValue(IsServer ? to : ServerClientId, out s);
            if (s == null) return;
            byte[] frame = ms.ToArray();
            lock (s)
            {
                // A connection that has just closed takes nothing; its end comes through the read loop.
                try
                {
                    s.Write(BitConverter.GetBytes(frame.Length));
                    s.Write(frame);
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
            }
        }

        // Every message that has arrived is handled here, on the main thread, in the order it came.
        private void Pump()
        {
            while (_inbox.TryDequeue(out var m))
            {
                if (m.frame == null)
                {
                    Joined(m.from);
                    continue;
                }
                if (m.frame.Length == 0)
                {
                    Left(m.from);
                    if (!IsListening) return;
                    continue;
                }
                var r = new BinaryReader(new MemoryStream(m.frame));
                byte kind = r.ReadByte();
                if (kind == Named) CustomMessagingManager?.Deliver(m.from, r);
                else if (kind == Welcome) LocalClientId = r.ReadUInt64();
                else if (kind == Spawned) SpawnOnClient(r);
            }
        }

        private void Joined(ulong id)
        {
            _clients.Add(id);
            Send(id, Welcome, w => w.Write(id));
            foreach (NetworkObject o in SpawnManager.SpawnedObjects.Values.Where(o => o != null)) SendSpawn(id, o);
            OnClientConnectedCallback?.Invoke(id);
        }

        /// <summary>
        /// A departure here only logs, and on a client shuts down; no disconnect callback is
        /// raised, unlike Netcode, which raises OnClientDisconnectCallback.
        /// </summary>
        private void Left(ulong id)
        {
            if (!IsServer)
            {
                Debug.Log("[net] the host left.");
                Shutdown();
                return;
            }
            lock (_peers)
            {
                if (!_peers.Remove(id, out Stream s)) return;
                s.Dispose();
            }
            _clients.Remove(id);
            Debug.Log($"[net] client {id} left.");
        }

        internal void SpawnOnServer(NetworkObject o)
        {
            o.NetworkObjectId = _nextObject++;
            SpawnManager.SpawnedObjects[o.NetworkObjectId] = o;
            foreach (ulong id in ConnectedClientsIds.Where(c => c != ServerClientId)) SendSpawn(id, o);
        }

        private void SendSpawn(ulong to, NetworkObject o) => Send(to, Spawned, w =>
        {
            w.Write(o.Hash());
            w.Write(o.NetworkObjectId);
            Vector3 p = o.transform.position;
            Quaternion q = o.transform.rotation;
            foreach (float f in new[] { p.x, p.y, p.z, q.x, q.y, q.z, q.w }) w.Write(f);
        });

        private void SpawnOnClient(BinaryReader r)
        {
            uint hash = r.ReadUInt32();
            ulong id = r.ReadUInt64();
            float[] f = Enumerable.Range(0, 7).Select(_ => r.ReadSingle()).ToArray();
            GameObject prefab = NetworkConfig.Prefabs.Prefabs.Select(p => p.Prefab)
                .FirstOrDefault(p => p != null && p.GetComponent<NetworkObject>()?.Hash() == hash);
            if (prefab == null)
            {
                Debug.LogError($"[Netcode] no network prefab with hash {hash}.");
                return;
            }
            GameObject g = Instantiate(prefab, new Vector3(f[0], f[1], f[2]), new Quaternion(f[3], f[4], f[5], f[6]), null);
            g.SetActive(true);
            var o = g.GetComponent<NetworkObject>();
            o.NetworkObjectId = id;
            SpawnManager.SpawnedObjects[id] = o;
        }
    }
}
