// Stand-in for the networking library (Unity.Netcode, Unity.Collections): one process holds every
// peer. Each NetworkManager is a peer with its client id; named messages are copied to the peer
// they are sent to and handed to the handler registered there, or kept when none is.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public sealed class NetworkManager
    {
        public const ulong ServerClientId = 0;
        internal static readonly List<NetworkManager> s_peers = new();

        // The peer this process plays; the others are the machines it talks to.
        public static NetworkManager Singleton { get; internal set; }
        public ulong LocalClientId { get; }
        public bool IsServer { get; }
        public CustomMessagingManager CustomMessagingManager { get; }
        public NetworkSpawnManager SpawnManager { get; } = new();
        public IReadOnlyList<ulong> ConnectedClientsIds => IsServer ? s_peers.Select(x => x.LocalClientId).ToList() : [];

        public NetworkManager(ulong localClientId)
        {
            LocalClientId = localClientId;
            IsServer = localClientId == ServerClientId;
            CustomMessagingManager = new(this);
            s_peers.Add(this);
        }
    }

    public sealed class NetworkSpawnManager
    {
        internal ulong _nextId = 1;
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new();
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager _owner;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new();
        // Messages that arrived with no handler registered for their name.
        public readonly List<(ulong Sender, string Name, byte[] Payload)> Unhandled = new();

        internal CustomMessagingManager(NetworkManager owner) => _owner = owner;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            NetworkManager peer = NetworkManager.s_peers.FirstOrDefault(x => x.LocalClientId == clientId)
                ?? throw new InvalidOperationException($"Client {clientId} is not connected.");
            byte[] payload = messageStream.ToArray();
            // The handler runs at once, inside the send call, unlike Netcode, which hands the
            // message to the transport and delivers it later.
            if (peer.CustomMessagingManager._handlers.TryGetValue(messageName, out var handler)) handler(_owner.LocalClientId, new FastBufferReader(payload));
            else peer.CustomMessagingManager.Unhandled.Add((_owner.LocalClientId, messageName, payload));
        }
    }

    public struct FastBufferWriter : IDisposable
    {
        private readonly MemoryStream _stream;
        private readonly BinaryWriter _writer;

        public FastBufferWriter(int size, Collections.Allocator allocator)
        {
            // The stream grows as needed. Netcode's FastBufferWriter with no maxSize is fixed at
            // size and throws OverflowException when a WriteValueSafe would pass it.
            _stream = new MemoryStream(size);
            _writer = new BinaryWriter(_stream);
        }

        public void WriteValueSafe(byte value) => _writer.Write(value);
        public void WriteValueSafe(int value) => _writer.Write(value);
        public void WriteValueSafe(ulong value) => _writer.Write(value);
        public void WriteValueSafe(Vector3 value) { _writer.Write(value.x); _writer.Write(value.y); _writer.Write(value.z); }
        public byte[] ToArray() => _stream.ToArray();
        public void Dispose() => _writer.Dispose();
    }

    public struct FastBufferReader
    {
        private readonly BinaryReader _reader;

        public FastBufferReader(byte[] payload) => _reader = new BinaryReader(new MemoryStream(payload));

        public void ReadValueSafe(out byte value) => value = _reader.ReadByte();
        public void ReadValueSafe(out int value) => value = _reader.ReadInt32();
        public void ReadValueSafe(out ulong value) => value = _reader.ReadUInt64();
        public void ReadValueSafe(out Vector3 value) => value = new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; internal set; }
        public bool IsSpawned { get; private set; }

        /// <summary>
        /// There is no server or listening check here, unlike Netcode, which throws when Spawn is
        /// called off the server. destroyWithScene is ignored.
        /// </summary>
        public void Spawn(bool destroyWithScene = false)
        {
            NetworkSpawnManager spawner = NetworkManager.Singleton.SpawnManager;
            NetworkObjectId = spawner._nextId++;
            spawner.SpawnedObjects.Add(NetworkObjectId, this);
            IsSpawned = true;
        }

        public void Despawn(bool destroy = true)
        {
            NetworkManager.Singleton.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            IsSpawned = false;
            if (destroy) Destroy(gameObject);
        }

        public void ChangeOwnership(ulong newOwnerClientId) => OwnerClientId = newOwnerClientId;
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject.NetworkObjectId;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public bool IsServer => NetworkManager.Singleton.IsServer;
        public bool IsOwner => NetworkObject != null && NetworkObject.OwnerClientId == NetworkManager.Singleton.LocalClientId;
    }

    public struct NetworkObjectReference
    {
        private readonly ulong _id;

        /// <summary>
        /// Netcode throws for a null or an unspawned object. This stub dereferences the object as
        /// given and keeps its id, which is 0 if the object was never spawned.
        /// </summary>
        public NetworkObjectReference(NetworkObject networkObject) => _id = networkObject.NetworkObjectId;
        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new(networkObject);

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
            => (networkManager ?? NetworkManager.Singleton).SpawnManager.SpawnedObjects.TryGetValue(_id, out networkObject);
    }
}
