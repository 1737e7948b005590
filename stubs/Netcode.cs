// Stand-in for Unity Netcode for GameObjects: one process is one peer; named messages, spawn ids and ownership are real.
// Not the library's code; written from the plug-in's callers. Stand-in calls for tests and the host:
// NetworkManager.StandInClientId (the id StartClient takes), NetworkManager.ConnectClient (another client asks to join;
// NetworkManager.DisconnectClient lets it leave), CustomMessagingManager.Outbox (messages sent to other peers), CustomMessagingManager.Deliver (a message from another peer)
// and CustomMessagingManager.DeliverSpawn (on a client, an object the server spawned).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        /// <summary>Stand-in: the client id this peer takes when StartClient runs.</summary>
        public ulong StandInClientId = 1;

        readonly List<ulong> connectedClientsIds = new List<ulong>();
        public IReadOnlyList<ulong> ConnectedClientsIds => connectedClientsIds;

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;

        public struct ConnectionApprovalRequest
        {
            public byte[] Payload;
            public ulong ClientNetworkId;
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved;
            public bool CreatePlayerObject;
            public bool Pending;
            public string Reason;
        }

        void Awake()
        {
            Singleton = this;
            CustomMessagingManager = new CustomMessagingManager(this);
            SpawnManager = new NetworkSpawnManager();
        }

        void OnDestroy()
        {
            if (Singleton == this) Singleton = null;
        }

        public bool StartHost()
        {
            if (IsListening) return false;
            LocalClientId = ServerClientId;
            IsServer = IsHost = IsClient = IsListening = true;
            connectedClientsIds.Clear();
            connectedClientsIds.Add(ServerClientId);
            return true;
        }

        /// <summary>
        /// The client counts as connected as soon as this returns, with the fixed StandInClientId;
        /// in the library, StartClient only begins connecting, and the server assigns the id later.
        /// </summary>
        public bool StartClient()
        {
            if (IsListening) return false;
            LocalClientId = StandInClientId;
            IsServer = IsHost = false;
            IsClient = IsListening = true;
            connectedClientsIds.Clear();
            connectedClientsIds.Add(ServerClientId);
            connectedClientsIds.Add(LocalClientId);
            return true;
        }

        /// <summary>
        /// Stand-in: another client asks this server to join with its connection payload. The approval callback
        /// decides (no callback approves); only an approved client is added.
        /// </summary>
        public ConnectionApprovalResponse ConnectClient(ulong clientId, byte[] payload)
        {
            if (!IsServer) throw new InvalidOperationException("Only the server accepts client connections.");
            var response = new ConnectionApprovalResponse { Approved = ConnectionApprovalCallback == null };
            ConnectionApprovalCallback?.Invoke(new ConnectionApprovalRequest { ClientNetworkId = clientId, Payload = payload ?? Array.Empty<byte>() }, response);
            if (response.Approved && !response.Pending && !connectedClientsIds.Contains(clientId))
            {
                connectedClientsIds.Add(clientId);
                OnClientConnectedCallback?.Invoke(clientId);
            }
            return response;
        }

        public void DisconnectClient(ulong clientId)
        {
            if (!IsServer) throw new InvalidOperationException("Only the server disconnects clients.");
            if (clientId == ServerClientId || !connectedClientsIds.Remove(clientId)) return;
            OnClientDisconnectCallback?.Invoke(clientId);
        }

        /// <summary>
        /// Spawned objects are only marked despawned and stay in the scene, and nothing waits for a
        /// later frame; the library's shutdown also destroys the objects it spawned at run time.
        /// </summary>
        public void Shutdown()
        {
            if (!IsListening) return;
            foreach (var obj in new List<NetworkObject>(SpawnManager.SpawnedObjects.Values))
                if (obj != null) obj.MarkDespawned();
            SpawnManager.SpawnedObjects.Clear();
            connectedClientsIds.Clear();
            IsServer = IsHost = IsClient = IsListening = false;
            LocalClientId = 0;
        }

        public void AddNetworkPrefab(GameObject prefab)
        {
            if (!NetworkConfig.Prefabs.Contains(prefab)) NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = prefab });
        }
    }

    public class NetworkConfig
    {
        public byte[] ConnectionData = Array.Empty<byte>();
        public NetworkPrefabs Prefabs = new NetworkPrefabs();
    }

    public class NetworkPrefab
    {
        public GameObject Prefab;
    }

    public class NetworkPrefabs
    {
        readonly List<NetworkPrefab> prefabs = new List<NetworkPrefab>();

        public bool Contains(GameObject prefab)
        {
            foreach (var entry in prefabs) if (entry.Prefab == prefab) return true;
            return false;
        }

        public void Add(NetworkPrefab prefab)
        {
            if (prefab == null || prefab.Prefab == null) throw new ArgumentNullException(nameof(prefab));
            if (prefab.Prefab.GetComponent<NetworkObject>() == null) throw new ArgumentException("A network prefab needs a NetworkObject: " + prefab.Prefab.name);
            if (!Contains(prefab.Prefab)) prefabs.Add(prefab);
        }
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        ulong nextId = 1;
        internal ulong NextId() => nextId++;
    }

    /// <summary>Stand-in: one named message this peer sent to another peer; Text is what the writer held.</summary>
    public sealed class OutgoingMessage
    {
        public string Name;
        public ulong Target;
        public string Text;
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        /// <summary>Stand-in: named messages sent to other peers, oldest first.</summary>
        public readonly List<OutgoingMessage> Outbox = new List<OutgoingMessage>();

        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        /// <summary>
        /// The networkDelivery argument is ignored, and the payload travels as the writer's list of
        /// strings rather than as bytes.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (!manager.IsListening) throw new InvalidOperationException("The NetworkManager is not listening.");
            var text = string.Concat(messageStream.Written);
            if (clientId == manager.LocalClientId) Deliver(manager.LocalClientId, messageName, text);
            else Outbox.Add(new OutgoingMessage { Name = messageName, Target = clientId, Text = text });
        }

        /// <summary>Stand-in: a named message from another peer reaches the handler registered for its name.</summary>
        public void Deliver(ulong sender, string name, string text)
        {
            if (handlers.TryGetValue(name, out var handler)) handler(sender, new FastBufferReader(new List<string> { text }));
        }

        /// <summary>
        /// Stand-in: on a client, the server's spawn (or ownership change) of this object arrives; it is spawned here
        /// with the server's id and owner.
        /// </summary>
        public void DeliverSpawn(NetworkObject networkObject, ulong networkObjectId, ulong ownerClientId)
        {
            if (manager.IsServer) throw new InvalidOperationException("The server spawns its objects itself.");
            networkObject.SpawnedByServer(manager, networkObjectId, ownerClientId);
        }
    }

    public struct FastBufferWriter : IDisposable
    {
        sealed class Buffer { public readonly List<string> Values = new List<string>(); public int Position; public int Capacity; public bool Disposed; }
        readonly Buffer buffer;

        /// <summary>
        /// The allocator is ignored and no native memory is taken; size only caps the byte count
        /// that the written strings would use.
        /// </summary>
        public FastBufferWriter(int size, Unity.Collections.Allocator allocator)
        {
            buffer = new Buffer { Capacity = size };
        }

        internal IReadOnlyList<string> Written => buffer.Values;

        /// <summary>A string takes a four-byte length and two bytes per char.</summary>
        public void WriteValueSafe(string s)
        {
            if (buffer.Disposed) throw new ObjectDisposedException(nameof(FastBufferWriter));
            int bytes = 4 + (s ?? "").Length * 2;
            if (buffer.Position + bytes > buffer.Capacity) throw new OverflowException("Writing past the end of the buffer");
            buffer.Position += bytes;
            buffer.Values.Add(s ?? "");
        }

        public void Dispose() { if (buffer != null) buffer.Disposed = true; }
    }

    public struct FastBufferReader : IDisposable
    {
        readonly List<string> values;
        int next;

        internal FastBufferReader(List<string> values) { this.values = values; next = 0; }

        public void ReadValueSafe(out string s)
        {
            if (values == null || next >= values.Count) throw new OverflowException("Reading past the end of the buffer");
            s = values[next++];
        }

        public void Dispose() { }
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; private set; }
        public bool IsOwner => NetworkManager.Singleton != null && IsSpawned && OwnerClientId == NetworkManager.Singleton.LocalClientId;

        /// <summary>
        /// destroyWithScene is ignored, and no client learns of the spawn unless DeliverSpawn is
        /// called; in the library, that flag decides whether unloading the scene despawns the
        /// object, and clients are sent the spawn.
        /// </summary>
        public void Spawn(bool destroyWithScene = false) => SpawnInternal(destroyWithScene, NetworkManager.ServerClientId, false);

        internal void SpawnInternal(bool destroyWithScene, ulong ownerClientId, bool playerObject)
        {
            var manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening) throw new InvalidOperationException("NetworkManager is not listening, start a server or host before spawning objects");
            if (!manager.IsServer) throw new InvalidOperationException("Only server can spawn NetworkObjects");
            if (IsSpawned) throw new InvalidOperationException("Object is already spawned");
            NetworkObjectId = manager.SpawnManager.NextId();
            OwnerClientId = ownerClientId;
            IsSpawned = true;
            manager.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
        }

        public void Despawn(bool destroy = true)
        {
            var manager = NetworkManager.Singleton;
            if (!IsSpawned) throw new InvalidOperationException("Object is not spawned");
            if (manager == null || !manager.IsServer) throw new InvalidOperationException("Only server can despawn objects");
            MarkDespawned();
            manager.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            if (destroy) Destroy(gameObject);
        }

        internal void MarkDespawned() => IsSpawned = false;

        internal void SpawnedByServer(NetworkManager manager, ulong networkObjectId, ulong ownerClientId)
        {
            NetworkObjectId = networkObjectId;
            OwnerClientId = ownerClientId;
            IsSpawned = true;
            manager.SpawnManager.SpawnedObjects[networkObjectId] = this;
        }

        /// <summary>
        /// Only the owner id changes here: no ownership callbacks run and no client is told, while
        /// the library notifies both the server and the clients.
        /// </summary>
        public void ChangeOwnership(ulong newOwnerClientId)
        {
            var manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsServer) throw new InvalidOperationException("Only the server can change ownership");
            if (!IsSpawned) throw new InvalidOperationException("Object is not spawned");
            OwnerClientId = newOwnerClientId;
        }

        public bool TrySetParent(Transform parent, bool worldPositionStays = true)
        {
            if (parent == null) return TrySetParent((NetworkObject)null, worldPositionStays);
            var networkParent = parent.GetComponent<NetworkObject>();
            return networkParent != null && TrySetParent(networkParent, worldPositionStays);
        }

        /// <summary>Only the server reparents a spawned object, and only under a spawned NetworkObject or the scene root.</summary>
        public bool TrySetParent(NetworkObject parent, bool worldPositionStays = true)
        {
            var manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsServer || !IsSpawned) return false;
            if (parent != null && !parent.IsSpawned) return false;
            transform.SetParent(parent == null ? null : parent.transform, worldPositionStays);
            return true;
        }

        void OnDestroy()
        {
            var manager = NetworkManager.Singleton;
            if (!IsSpawned) return;
            MarkDespawned();
            if (manager != null && manager.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out var listed) && ReferenceEquals(listed, this))
                manager.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>(true);
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : 0;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
        public bool IsClient => NetworkManager != null && NetworkManager.IsClient;
    }

    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId { get; set; }

        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (networkObject == null) throw new ArgumentNullException(nameof(networkObject));
            if (!networkObject.IsSpawned) throw new ArgumentException("NetworkObjectReference can only be created from spawned NetworkObjects.");
            NetworkObjectId = networkObject.NetworkObjectId;
        }

        public bool TryGet(out NetworkObject networkObject)
        {
            networkObject = null;
            var manager = NetworkManager.Singleton;
            if (manager == null || !manager.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out var found) || found == null) return false;
            networkObject = found;
            return true;
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);
    }
}

namespace Unity.Collections { public enum Allocator { Invalid, None, Temp, TempJob, Persistent } }
