/*
 * Tests settings and a Boombox shared between computers of one lobby, all held in this process.
 * Each test sets NetworkManager.Singleton to the computer whose code should run, and sets it back
 * to null at the end because every test shares that static.
 */
using BepInEx;
using ConfigSync;
using Unity.Netcode;
using UnityEngine;

[BepInPlugin("tests.synced", "Synced", "1.0")]
public class SyncedPlugin : BaseUnityPlugin
{
    public SyncedEntry<int> Number = null!;

    private void Awake() => Number = SyncedConfig.For(this).Share(Config.Bind("Lobby", "Number", 0, ""), Sync.Host);
}

public class LobbyTests
{
    [Fact]
    public void AClientTakesTheHostsSettingsAndAPlayerAloneKeepsItsOwn()
    {
        var host = new NetworkManager();
        var client = new NetworkManager(host);
        // This computer is not connected yet, so its SyncedConfig neither registers nor asks, and
        // anything sent to it is dropped.
        var late = new NetworkManager(host) { IsConnectedClient = false };
        SyncedPlugin Load(NetworkManager? computer, int own)
        {
            NetworkManager.Singleton = computer;
            var plugin = new GameObject("BepInEx_Manager").AddComponent<SyncedPlugin>();
            plugin.Config.Bind("Lobby", "Number", 0, "").Value = own;
            return plugin;
        }
        // Each plugin loads with a different own value, so a 7 seen on the client or the late
        // joiner can only have come from the host.
        var (onHost, onClient, onLate, alone) = (Load(host, 7), Load(client, 3), Load(late, 4), Load(null, 5));
        Engine.Frame(0);
        late.IsConnectedClient = true; // it joins after the game has started
        Engine.Frame(0);

        Assert.Equal(5, alone.Number.Value);
        // A value taken from the host holds only while the client's own NetworkManager is current.
        Assert.Equal(3, onClient.Number.Value); // out of the lobby
        NetworkManager.Singleton = client;
        Assert.Equal(7, onClient.Number.Value);
        NetworkManager.Singleton = late;
        Assert.Equal(7, onLate.Number.Value);
        NetworkManager.Singleton = host;
        Assert.Equal(7, onHost.Number.Value);
        NetworkManager.Singleton = null;
    }

    [Fact]
    public void TheHostsSongAndTimeReachTheClientsBoombox()
    {
        Game.Settings(mix: true, next: true);
        var host = new NetworkManager();
        var client = new NetworkManager(host);
        BoomboxItem Join(NetworkManager computer, params string[] songs)
        {
            NetworkManager.Singleton = computer;
            new GameObject("Ship").AddComponent<StartOfRound>();
            var boombox = Game.Boombox(songs);
            boombox.gameObject.AddComponent<NetworkObject>().Spawn();
            Game.Use(boombox);
            // With pitch 0 a boombox's time stays where the test puts it, so only the host's sync
            // can move the client's time.
            boombox.boomboxAudio.pitch = 0; // the time stands still through the frames
            return boombox;
        }
        var (hosts, clients) = (Join(host, "Game 1", "Game 2"), Join(client, "Game 1", "Other"));
        void Sync()
        {
            NetworkManager.Singleton = host;
            Engine.Frame(5);
        }

        hosts.boomboxAudio.time = 30;
        Sync();
        Assert.Equal(30, clients.boomboxAudio.time);
        hosts.boomboxAudio.time = 30.5f;
        Sync();
        // Half a second apart, the client's time is left alone.
        Assert.Equal(30, clients.boomboxAudio.time);

        // The client has no Game 2
        Game.Next(hosts);
        // The host's Next goes to Game 2, which the client lacks, so the client stops and shows no
        // song.
        Sync();
        Assert.False(clients.boomboxAudio.isPlaying);
        Assert.Null(clients.customGrabTooltip);

        // Next after Game 2 reaches a, the first custom song after the game's two, and the client
        // follows with both the song and the time.
        Game.Next(hosts);
        hosts.boomboxAudio.time = 3;
        Sync();
        Assert.Equal("a", clients.boomboxAudio.clip!.name);
        Assert.Equal(3, clients.boomboxAudio.time);
        NetworkManager.Singleton = null;
    }
}
