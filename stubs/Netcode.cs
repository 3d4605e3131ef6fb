// Stand-in for Unity's Netcode for GameObjects (Unity.Netcode) and Unity.Collections.Allocator:
// a network manager whose peers are host programs on this machine, joined over TCP on 127.0.0.1.
// The server spawns network objects and tells each client, then and on joining; named messages go
// from a client to the server or from the server to clients. What arrives is handled on the main
// thread in Poll, once a frame. Not Netcode: no RPCs, variables, transform, scene or ownership sync.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public sealed class FastBufferWriter : IDisposable
    {
        readonly List<byte> _bytes = new List<byte>();
        readonly int _max;
        /// <summary>
        /// The allocator argument is ignored in this stub. The bytes sit in a managed list, so
        /// Dispose has nothing to free. Netcode allocates native memory with the allocator and
        /// frees it in Dispose.
        /// </summary>
        public FastBufferWriter(int size, Collections.Allocator allocator, int maxSize = -1) { _max = Math.Max(size, maxSize); }
        public int Length => _bytes.Count;
        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            var b = new byte[Marshal.SizeOf<T>()];
            T v = value;
            MemoryMarshal.Write(b, ref v);
            if (_bytes.Count + b.Length > _max) throw new OverflowException("Writing past the end of the buffer");
            _bytes.AddRange(b);
        }
        public byte[] ToArray() => _bytes.ToArray();
        public void Dispose() { }
    }

    public sealed class FastBufferReader
    {
        readonly byte[] _bytes;
        int _pos;
        public FastBufferReader(byte[] bytes) { _bytes = bytes; }
        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int n = Marshal.SizeOf<T>();
            if (_pos + n > _bytes.Length) throw new OverflowException("Reading past the end of the buffer");
            value = MemoryMarshal.Read<T>(new ReadOnlySpan<byte>(_bytes, _pos, n));
            _pos += n;
        }
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        readonly NetworkManager _nm;
        internal readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        internal CustomMessagingManager(NetworkManager nm) { _nm = nm; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced) =>
            SendNamedMessage(name, new[] { clientId }, writer, delivery);
        /// <summary>
        /// The delivery argument is ignored here. Every message goes over the one TCP stream,
        /// reliable and in order, whereas Netcode picks the channel from it.
        /// </summary>
        public void SendNamedMessage(string name, IReadOnlyList<ulong> clientIds, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (ulong id in clientIds) _nm.Send(id, w => { w.Write((byte)MessageKind.Named); w.Write(name); w.Write(writer.Length); w.Write(writer.ToArray()); });
        }
    }

    public sealed class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
    }

    enum MessageKind : byte { Hello, Named, Spawn }

    public sealed class NetworkManager
    {
        public static NetworkManager Singleton { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; }
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        /// <summary>
        /// In this stub it is raised only on the server, when a client's Hello is handled. Netcode
        /// also raises it on a client for its own connection and on a host for the host itself.
        /// </summary>
        public event Action<ulong> OnClientConnectedCallback;
        readonly List<ulong> _clients = new List<ulong>();
        /// <summary>
        /// In this stub a client can read this list, which holds only its own id. In Netcode only
        /// the server may read ConnectedClientsIds.
        /// </summary>
        public IReadOnlyList<ulong> ConnectedClientsIds => _clients;

        readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        readonly Dictionary<ulong, BinaryWriter> _peers = new Dictionary<ulong, BinaryWriter>();
        readonly ConcurrentQueue<(ulong from, BinaryWriter peer, MessageKind kind, object[] data)> _inbox = new ConcurrentQueue<(ulong, BinaryWriter, MessageKind, object[])>();
        ulong _nextId;
        TcpListener _listener;

        public NetworkManager()
        {
            Singleton = this;
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        public void AddNetworkPrefab(GameObject prefab) => _prefabs[prefab.GetComponent<NetworkObject>().PrefabName] = prefab;

        // A server on 127.0.0.1:port (0 takes a free one); without a port, a lone host with no clients.
        // Returns the port it listens on.
        public int StartServer(int? port = null)
        {
            IsServer = IsListening = true;
            _clients.Add(LocalClientId = 0);
            if (port == null) return 0;
            _listener = new TcpListener(IPAddress.Loopback, port.Value);
            _listener.Start();
            Background(() => { while (true) Serve(_listener.AcceptTcpClient()); });
            return ((IPEndPoint)_listener.LocalEndpoint).Port;
        }

        public void StartClient(ulong clientId, int port)
        {
            var tcp = new TcpClient();
            tcp.Connect(IPAddress.Loopback, port);
            var peer = new BinaryWriter(tcp.GetStream());
            LocalClientId = clientId;
            _clients.Add(clientId);
            _peers[0] = peer;
            Send(0, w => { w.Write((byte)MessageKind.Hello); w.Write(clientId); });
            Serve(tcp, peer, 0);
            IsListening = true;
        }

        void Serve(TcpClient tcp, BinaryWriter peer = null, ulong from = 0)
        {
            peer = peer ?? new BinaryWriter(tcp.GetStream());
            var r = new BinaryReader(tcp.GetStream());
            Background(() =>
            {
                while (true)
                {
                    var kind = (MessageKind)r.ReadByte();
                    object[] data = kind == MessageKind.Hello ? new object[] { from = r.ReadUInt64() }
                        : kind == MessageKind.Named ? new object[] { r.ReadString(), r.ReadBytes(r.ReadInt32()) }
                        : new object[] { r.ReadString(), r.ReadUInt64(), new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()) };
                    _inbox.Enqueue((from, peer, kind, data));
                }
            });
        }

        static void Background(Action loop)
        {
            // A peer that goes away ends its thread; the program goes on.
            new Thread(() => { try { loop(); } catch (Exception) { } }) { IsBackground = true }.Start();
        }

        internal void Send(ulong clientId, Action<BinaryWriter> write)
        {
            if (!_peers.TryGetValue(clientId, out var w)) return;
            try { write(w); w.Flush(); }
            catch (IOException) { _peers.Remove(clientId); _clients.Remove(clientId); }
        }

        // Handles what arrived since the last frame, on the calling (main) thread.
        public void Poll()
        {
            while (_inbox.TryDequeue(out var m))
            {
                if (m.kind == MessageKind.Hello && IsServer)
                {
                    _peers[m.from] = m.peer;
                    if (!_clients.Contains(m.from)) _clients.Add(m.from);
                    foreach (var no in SpawnManager.SpawnedObjects.Values) SendSpawn(m.from, no);
                    OnClientConnectedCallback?.Invoke(m.from);
                }
                else if (m.kind == MessageKind.Named && CustomMessagingManager.handlers.TryGetValue((string)m.data[0], out var handler))
                    handler(m.from, new FastBufferReader((byte[])m.data[1]));
                else if (m.kind == MessageKind.Spawn && !IsServer && _prefabs.TryGetValue((string)m.data[0], out var prefab))
                {
                    var copy = UnityEngine.Object.Instantiate(prefab);
                    copy.transform.position = (Vector3)m.data[2];
                    Register(copy.GetComponent<NetworkObject>(), (ulong)m.data[1]);
                }
            }
        }

        internal void Spawn(NetworkObject no)
        {
            if (!IsServer) throw new InvalidOperationException("Only the server can spawn network objects");
            Register(no, ++_nextId);
            foreach (ulong id in _clients) if (id != LocalClientId) SendSpawn(id, no);
        }

        void Register(NetworkObject no, ulong id)
        {
            no.NetworkObjectId = id;
            no.IsSpawned = true;
            SpawnManager.SpawnedObjects[id] = no;
        }

        /// <summary>
        /// Only the position is sent, so a client's copy keeps the prefab's rotation. Netcode's
        /// spawn data also carries the rotation.
        /// </summary>
        void SendSpawn(ulong clientId, NetworkObject no) =>
            Send(clientId, w =>
            {
                Vector3 p = no.transform.position;
                w.Write((byte)MessageKind.Spawn); w.Write(no.PrefabName); w.Write(no.NetworkObjectId); w.Write(p.x); w.Write(p.y); w.Write(p.z);
            });
    }

    /// <summary>
    /// This derives from Component in this stub, whereas Netcode's NetworkObject is a
    /// MonoBehaviour. So GetComponents&lt;MonoBehaviour&gt; does not find it here.
    /// </summary>
    public sealed class NetworkObject : Component
    {
        public ulong NetworkObjectId { get; internal set; }
        public bool IsSpawned { get; internal set; }
        public ulong OwnerClientId;
        public bool AutoObjectParentSync = true, DontDestroyWithOwner;
        // Not in Netcode: the registered prefab that peers instantiate for this object.
        public string PrefabName;
        public void Spawn() => NetworkManager.Singleton.Spawn(this);
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject.NetworkObjectId;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public bool IsOwner => IsSpawned && NetworkManager.Singleton != null && NetworkObject.OwnerClientId == NetworkManager.Singleton.LocalClientId;
        public virtual void OnDestroy() { }
    }
}
