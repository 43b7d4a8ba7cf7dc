// Stands in for Unity Netcode and Unity.Collections. One process holds the computers of a lobby: each
// NetworkManager is one, and Singleton is the current one. A named message goes as bytes to the
// receiving computer's handler, which runs with that computer current
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp = 2 }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { ReliableSequenced = 3 }

    public sealed class NetworkManager
    {
        public const ulong ServerClientId = 0;
        // The host first, then the clients in the order they joined, the ids
        private readonly List<NetworkManager> lobby;

        public static NetworkManager? Singleton { get; set; }
        public ulong LocalClientId { get; }
        public bool IsServer => LocalClientId == ServerClientId;
        public IReadOnlyList<ulong> ConnectedClientsIds => lobby.Select(m => m.LocalClientId).ToList();
        public CustomMessagingManager CustomMessagingManager { get; }
        public NetworkSpawnManager SpawnManager { get; } = new();

        // A host, or, given its host, a client that joins that lobby (the stand-in's own: the game starts them)
        public NetworkManager(NetworkManager? host = null)
        {
            lobby = host?.lobby ?? new();
            LocalClientId = (ulong)lobby.Count;
            lobby.Add(this);
            CustomMessagingManager = new(this);
        }

        // Runs the action with the computer current, none leaves the current one
        internal static void As(NetworkManager? computer, Action action)
        {
            var current = Singleton;
            Singleton = computer ?? current;
            try { action(); }
            finally { Singleton = current; }
        }

        internal NetworkManager Member(ulong clientId) => lobby.First(m => m.LocalClientId == clientId);
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager computer;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();

        internal CustomMessagingManager(NetworkManager computer) => this.computer = computer;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        // A message nobody handles is dropped, as on the network
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery)
        {
            var to = computer.Member(clientId);
            var bytes = messageStream.stream.ToArray();
            if (to.CustomMessagingManager.handlers.TryGetValue(messageName, out var handler))
                NetworkManager.As(to, () => handler(computer.LocalClientId, new FastBufferReader(bytes)));
        }
    }

    public sealed class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new();
    }

    public sealed class FastBufferWriter : IDisposable
    {
        internal readonly MemoryStream stream = new();
        private readonly BinaryWriter writer;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) => writer = new BinaryWriter(stream);

        public void WriteValueSafe(int value) => writer.Write(value);
        public void WriteValueSafe(ulong value) => writer.Write(value);
        public void WriteValueSafe(float value) => writer.Write(value);
        public void WriteValueSafe(string s) => writer.Write(s);
        public void Dispose() => writer.Dispose();
    }

    public sealed class FastBufferReader
    {
        private readonly BinaryReader reader;

        internal FastBufferReader(byte[] bytes) => reader = new BinaryReader(new MemoryStream(bytes));

        public void ReadValueSafe(out int value) => value = reader.ReadInt32();
        public void ReadValueSafe(out ulong value) => value = reader.ReadUInt64();
        public void ReadValueSafe(out float value) => value = reader.ReadSingle();
        public void ReadValueSafe(out string s) => s = reader.ReadString();
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned { get; private set; }

        // Spawns it on the current computer. Every computer of a lobby spawns the same objects in turn,
        // as the host's spawns reach them, so their ids agree
        public void Spawn()
        {
            var spawned = NetworkManager.Singleton!.SpawnManager.SpawnedObjects;
            NetworkObjectId = (ulong)spawned.Count + 1;
            spawned[NetworkObjectId] = this;
            IsSpawned = true;
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public ulong NetworkObjectId => TryGetComponent<NetworkObject>(out var o) ? o.NetworkObjectId : 0;
        public bool IsSpawned => TryGetComponent<NetworkObject>(out var o) && o.IsSpawned;
    }
}
