// Stands in for Unity Netcode and Unity.Collections. One process holds the computers of a lobby: each
// NetworkManager is one, Singleton the current one. A named message goes as bytes to the receiving
// computer's handler, which runs with that computer current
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
        private readonly List<NetworkManager> lobby; // by client id, the host first
        private readonly ulong id;

        public static NetworkManager? Singleton { get; set; }
        public bool IsServer => id == ServerClientId;
        public bool IsConnectedClient { get; set; } = true; // the setter is the stand-in's own: the game connects
        public IReadOnlyList<ulong> ConnectedClientsIds => lobby.Select(m => m.id).ToList();
        public CustomMessagingManager CustomMessagingManager { get; }
        public NetworkSpawnManager SpawnManager { get; } = new();

        // A host, or a client that joins the host's lobby (the stand-in's own: the game starts them)
        public NetworkManager(NetworkManager? host = null)
        {
            lobby = host?.lobby ?? new();
            id = (ulong)lobby.Count;
            lobby.Add(this);
            CustomMessagingManager = new(m => lobby[(int)m], id);
        }

        // Runs the action with the computer current, or with none the current one
        internal static void As(NetworkManager? computer, Action action)
        {
            var current = Singleton;
            Singleton = computer ?? current;
            try { action(); }
            finally { Singleton = current; }
        }
    }

    public sealed class CustomMessagingManager(Func<ulong, NetworkManager> computer, ulong id)
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        // A message that nobody handles, or to a computer not connected, is dropped, as on the network
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery)
        {
            var to = computer(clientId);
            var bytes = messageStream.stream.ToArray();
            if (to.IsConnectedClient && to.CustomMessagingManager.handlers.TryGetValue(messageName, out var handler))
                NetworkManager.As(to, () => handler(id, new FastBufferReader(bytes)));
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

        /// <summary>
        /// Size, allocator and maxSize are ignored and the stream grows freely; Unity's writer
        /// throws once a write passes maxSize
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) => writer = new(stream);

        public void WriteValueSafe(int value) => writer.Write(value);
        public void WriteValueSafe(ulong value) => writer.Write(value);
        public void WriteValueSafe(float value) => writer.Write(value);
        public void WriteValueSafe(string s) => writer.Write(s);
        public void Dispose() => writer.Dispose();
    }

    public sealed class FastBufferReader(byte[] bytes)
    {
        private readonly BinaryReader reader = new(new MemoryStream(bytes));

        public void ReadValueSafe(out int value) => value = reader.ReadInt32();
        public void ReadValueSafe(out ulong value) => value = reader.ReadUInt64();
        public void ReadValueSafe(out float value) => value = reader.ReadSingle();
        public void ReadValueSafe(out string s) => s = reader.ReadString();
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned => NetworkObjectId > 0;

        // Spawns it on the current computer. Each computer of a lobby spawns the host's objects in
        // the same order, so their ids agree
        public void Spawn()
        {
            var spawned = NetworkManager.Singleton!.SpawnManager.SpawnedObjects;
            NetworkObjectId = (ulong)spawned.Count + 1;
            spawned[NetworkObjectId] = this;
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public ulong NetworkObjectId => TryGetComponent<NetworkObject>(out var o) ? o.NetworkObjectId : 0;
        public bool IsSpawned => NetworkObjectId > 0;
    }
}
