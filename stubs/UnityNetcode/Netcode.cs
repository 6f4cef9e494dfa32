// Plain stand-in for Unity Netcode for GameObjects, written for the KatanaMod plug-in: only the members it uses.
// Several NetworkManagers can live in one process (a server or host plus clients); named messages travel between them
// through queues that each receiving manager empties in its Update. Nothing goes over a network.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Collections;
using UnityEngine;

[assembly: InternalsVisibleTo("Assembly-CSharp")]

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable = 0, UnreliableSequenced = 1, Reliable = 2, ReliableSequenced = 3, ReliableFragmentedSequenced = 4 }

    public class NetworkConfig
    {
        public GameObject PlayerPrefab;
    }

    public class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        // The managers of this process that take part in the current session; the server's is first.
        private static readonly List<NetworkManager> session = new List<NetworkManager>();
        private static ulong nextClientId = 1;
        private static ulong nextObjectId = 1;

        private readonly Queue<(string name, ulong sender, byte[] payload)> inbox = new Queue<(string, ulong, byte[])>();

        public static NetworkManager Singleton { get; set; }

        public NetworkConfig NetworkConfig { get; set; } = new NetworkConfig();
        public NetworkSpawnManager SpawnManager { get; private set; } = new NetworkSpawnManager();
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public ulong LocalClientId { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }

        public IReadOnlyList<ulong> ConnectedClientsIds =>
            session.Where(m => m.IsClient).Select(m => m.LocalClientId).OrderBy(id => id).ToList();

        public event Action<ulong> OnClientConnectedCallback;

        private void Awake()
        {
            if (Singleton == null) Singleton = this;
        }

        private void Begin(bool server, bool client, ulong id)
        {
            IsServer = server;
            IsClient = client;
            LocalClientId = id;
            IsListening = true;
            IsConnectedClient = client;
            CustomMessagingManager = new CustomMessagingManager(this);
            SpawnManager = new NetworkSpawnManager();
            session.Add(this);
        }

        public bool StartHost()
        {
            if (IsListening || session.Any(m => m.IsServer)) return false;
            Begin(true, true, ServerClientId);
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        // Joins the server of this process; both sides hear OnClientConnectedCallback with the new id.
        public bool StartClient()
        {
            var server = session.FirstOrDefault(m => m.IsServer);
            if (IsListening || server == null) return false;
            // The connection completes inside this call, both callbacks included; with Netcode a
            // client connects over later frames and the callbacks come after StartClient returns.
            Begin(false, true, nextClientId++);
            foreach (var kv in server.SpawnManager.SpawnedObjects) SpawnManager.SpawnedObjects[kv.Key] = kv.Value;
            server.OnClientConnectedCallback?.Invoke(LocalClientId);
            OnClientConnectedCallback?.Invoke(LocalClientId);
            return true;
        }

        public void Shutdown()
        {
            if (!IsListening) return;
            session.Remove(this);
            IsListening = false;
            IsConnectedClient = false;
            if (IsServer)
                foreach (var m in session.ToList()) m.Shutdown();
            IsServer = false;
            IsClient = false;
            inbox.Clear();
        }

        private void OnDestroy()
        {
            Shutdown();
            if (ReferenceEquals(Singleton, this)) Singleton = null;
        }

        internal static ulong NextObjectId() => nextObjectId++;

        internal static IEnumerable<NetworkManager> Session => session;

        internal void Enqueue(string name, ulong sender, byte[] payload) => inbox.Enqueue((name, sender, payload));

        // Delivers the messages that arrived since the last frame.
        private void Update() => DeliverMessages();

        public void DeliverMessages()
        {
            int n = inbox.Count;
            for (int i = 0; i < n && inbox.Count > 0; i++)
            {
                var (name, sender, payload) = inbox.Dequeue();
                CustomMessagingManager?.Deliver(name, sender, payload);
            }
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager owner;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager owner) { this.owner = owner; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        // Queues a copy of the writer's bytes for the peer with that client id (the server for ServerClientId).
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (!owner.IsListening) throw new InvalidOperationException("The NetworkManager is not listening.");
            var target = clientId == NetworkManager.ServerClientId
                ? NetworkManager.Session.FirstOrDefault(m => m.IsServer)
                : NetworkManager.Session.FirstOrDefault(m => m.IsClient && m.LocalClientId == clientId);
            target?.Enqueue(messageName, owner.LocalClientId, messageStream.ToArray());
        }

        internal void Deliver(string name, ulong sender, byte[] payload)
        {
            if (!handlers.TryGetValue(name, out var h)) return;
            h(sender, new FastBufferReader(payload));
        }
    }

    public struct FastBufferWriter : IDisposable
    {
        private sealed class Buffer
        {
            public readonly List<byte> bytes = new List<byte>();
            public int capacity;
        }

        private readonly Buffer buffer;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            buffer = new Buffer { capacity = Math.Max(size, maxSize) };
        }

        public int Length => buffer?.bytes.Count ?? 0;
        public int Capacity => buffer?.capacity ?? 0;

        public void WriteByteSafe(byte value)
        {
            if (buffer.bytes.Count >= buffer.capacity) throw new OverflowException("Writing past the end of the buffer");
            buffer.bytes.Add(value);
        }

        public byte[] ToArray() => buffer?.bytes.ToArray() ?? new byte[0];

        /// <summary>
        /// Frees nothing in this stub; Netcode's writer holds native memory that Dispose must
        /// release.
        /// </summary>
        public void Dispose() { }
    }

    public struct FastBufferReader : IDisposable
    {
        private sealed class Cursor
        {
            public byte[] data;
            public int position;
        }

        private readonly Cursor cursor;

        public FastBufferReader(byte[] data) { cursor = new Cursor { data = data ?? new byte[0] }; }

        public int Length => cursor.data.Length;
        public int Position => cursor.position;

        public void ReadByteSafe(out byte value)
        {
            if (cursor.position >= cursor.data.Length) throw new OverflowException("Reading past the end of the buffer");
            value = cursor.data[cursor.position++];
        }

        public void Dispose() { }
    }

    // Variable-length encoding: 7 bits per byte, high bit set while more follow; signed values are zig-zagged first.
    public static class BytePacker
    {
        public static void WriteValueBitPacked(FastBufferWriter writer, ulong value)
        {
            do
            {
                byte b = (byte)(value & 0x7F);
                value >>= 7;
                if (value != 0) b |= 0x80;
                writer.WriteByteSafe(b);
            }
            while (value != 0);
        }

        public static void WriteValueBitPacked(FastBufferWriter writer, int value) =>
            WriteValueBitPacked(writer, (ulong)(uint)((value << 1) ^ (value >> 31)));
    }

    public static class ByteUnpacker
    {
        public static void ReadValueBitPacked(FastBufferReader reader, out ulong value)
        {
            value = 0;
            for (int shift = 0; ; shift += 7)
            {
                if (shift > 63) throw new OverflowException("Bit-packed value is too long");
                reader.ReadByteSafe(out byte b);
                value |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) break;
            }
        }

        public static void ReadValueBitPacked(FastBufferReader reader, out int value)
        {
            ReadValueBitPacked(reader, out ulong raw);
            uint z = (uint)raw;
            value = (int)(z >> 1) ^ -(int)(z & 1);
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        public bool IsSpawned { get; internal set; }
        public bool IsPlayerObject { get; internal set; }
        public bool IsOwner => NetworkManager.Singleton != null && NetworkManager.Singleton.LocalClientId == OwnerClientId;

        // Spawns on the server and registers the object with every manager of the session.
        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false)
        {
            // destroyWithScene is ignored in this stub.
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) throw new InvalidOperationException("Only the server can spawn NetworkObjects.");
            if (IsSpawned) return;
            NetworkObjectId = NetworkManager.NextObjectId();
            OwnerClientId = clientId;
            IsSpawned = true;
            foreach (var m in NetworkManager.Session) m.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
        }

        public void SpawnAsPlayerObject(ulong clientId, bool destroyWithScene = false)
        {
            IsPlayerObject = true;
            SpawnWithOwnership(clientId, destroyWithScene);
        }

        private void OnDestroy()
        {
            if (IsSpawned)
                foreach (var m in NetworkManager.Session) m.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        // The stage of the RPC running on this behaviour, set by the generated RPC code.
        internal enum __RpcExecStage { None = 0, Send = 1, Execute = 2 }

        internal __RpcExecStage __rpc_exec_stage = __RpcExecStage.None;

        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : NetworkManager.ServerClientId;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsClient => NetworkManager != null && NetworkManager.IsClient;
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
        public bool IsOwner => NetworkManager != null && NetworkManager.IsListening ? NetworkManager.LocalClientId == OwnerClientId : true;
        public bool IsLocalPlayer => IsOwner && NetworkObject != null && NetworkObject.IsPlayerObject;
    }
}

namespace Unity.Netcode.Components
{
    /// <summary>
    /// Empty in this stub, so nothing synchronises the transform, unlike Netcode's
    /// NetworkTransform.
    /// </summary>
    public class NetworkTransform : NetworkBehaviour { }
}
