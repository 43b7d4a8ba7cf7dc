using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace ConfigSync;

// Who decides a shared setting in a lobby
public enum Sync
{
    Host
}

// A plugin's shared settings. In a lobby each client asks the host for its values when it joins, and
// plays by them
public sealed class SyncedConfig : MonoBehaviour
{
    /// <summary>
    /// Paired by index with the host's list, so every computer must share its entries in the same
    /// order
    /// </summary>
    private readonly List<(Func<string> Own, Action<NetworkManager, string> Host)> entries = new();
    // The computers this has joined, its message's handler registered on each
    private readonly HashSet<NetworkManager> joined = new();
    private string message = "";

    public static SyncedConfig For(BaseUnityPlugin plugin)
    {
        var synced = plugin.gameObject.AddComponent<SyncedConfig>();
        synced.message = "tech.altevel.mortar.ConfigSync." + plugin.GetType().GetCustomAttribute<BepInPlugin>()!.GUID;
        return synced;
    }

    public SyncedEntry<T> Share<T>(ConfigEntry<T> entry, Sync sync)
    {
        var synced = new SyncedEntry<T>(entry);
        // Invariant culture both ways, so 1.5 reads alike under any locale
        entries.Add((() => Convert.ToString(entry.Value, CultureInfo.InvariantCulture)!,
            (host, value) => synced.Host = (host, (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture))));
        return synced;
    }

    private void Update()
    {
        var net = NetworkManager.Singleton;
        // Add fails for a computer already joined, so each lobby registers and asks once
        if (net == null || !net.IsConnectedClient || !joined.Add(net)) return;

        net.CustomMessagingManager.RegisterNamedMessageHandler(message, Received);
        if (net.IsServer) return;

        // The empty message is the request: the host answers any message as one
        using var ask = new FastBufferWriter(0, Allocator.Temp);
        net.CustomMessagingManager.SendNamedMessage(message, NetworkManager.ServerClientId, ask, NetworkDelivery.ReliableSequenced);
    }

    // The host answers a client that asks, the client takes the host's values
    private void Received(ulong sender, FastBufferReader reader)
    {
        var net = NetworkManager.Singleton!;
        if (net.IsServer)
        {
            using var writer = new FastBufferWriter(64, Allocator.Temp, 4096);
            writer.WriteValueSafe(entries.Count);
            foreach (var entry in entries) writer.WriteValueSafe(entry.Own());
            net.CustomMessagingManager.SendNamedMessage(message, sender, writer, NetworkDelivery.ReliableSequenced);
            return;
        }

        reader.ReadValueSafe(out int count);
        // Extra host values go unread; entries the host lacks keep their own
        for (var i = 0; i < count && i < entries.Count; i++)
        {
            reader.ReadValueSafe(out string value);
            entries[i].Host(net, value);
        }
    }
}

// A shared setting: the host's value on a client in the host's lobby, otherwise its own
public sealed class SyncedEntry<T>(ConfigEntry<T> entry)
{
    /// <summary>
    /// Tied to the lobby it came from, so leaving that lobby brings back the own value
    /// </summary>
    internal (NetworkManager Lobby, T Value)? Host;

    public T Value => Host is var (lobby, value) && lobby == NetworkManager.Singleton ? value : entry.Value;
}
