using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using ConfigSync;
using MonoMod.RuntimeDetour;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Networking;

namespace Boombox;

// Boomboxes play the songs in mortar/boombox and Custom Songs folders, mixed with the game songs
// when that setting is on. The left and right buttons go back and forward through the list while
// it plays. The host tells the lobby where each song has got to
[BepInPlugin(Message, "Boombox", "0.1.0")]
[BepInProcess("Lethal Company.exe")]
[BepInDependency("tech.altevel.mortar.ConfigSync", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    // How often the host tells the lobby where the songs have gotten to, in seconds
    private const float SyncEvery = 5f;
    // How far, in seconds, a client's song may drift from the host's before it jumps
    private const float Drift = 1f;
    // The name of the lobby message
    private const string Message = "tech.altevel.mortar.Boombox";

    internal static ManualLogSource Log { get; private set; } = null!;
    private static readonly List<Hook> hooks = new();
    // The song files, sorted by name
    private static string[] files = Array.Empty<string>();
    // Each boombox's loaded file songs
    private static readonly ConditionalWeakTable<BoomboxItem, Dictionary<string, AudioClip>> loaded = new();
    // Where each boombox is in its songs
    private static readonly ConditionalWeakTable<BoomboxItem, Track> tracks = new();
    private static SyncedEntry<bool> mixGame = null!;
    private static SyncedEntry<bool> nextSong = null!;
    private static SyncedEntry<bool> newOnToggle = null!;
    private static Loader runner = null!;

    // Where a boombox is in its songs. Time is where the song had got to when it was turned off.
    // Index is the song it is on, History is the songs behind it. Order is the shuffled songs and
    // Position the place in it
    private sealed class Track
    {
        public float Time;
        public readonly List<int> History = new();
        public readonly List<int> Order = new();
        public int Index = -1;
        public int Position;
    }

    // Runs the song download and the lobby message, both outlive the boombox they began beside
    private sealed class Loader : MonoBehaviour
    {
        /// <summary>
        /// The first state goes out a full SyncEvery after the plugin loads, not straight away.
        /// </summary>
        private float untilSync = SyncEvery;

        private void Update()
        {
            // Unscaled time keeps the five second beat when the game's time scale changes.
            untilSync -= UnityEngine.Time.unscaledDeltaTime;
            if (untilSync > 0) return;

            untilSync = SyncEvery;
            // Runs on every computer; SendState returns early unless this is the host with another
            // player in the lobby.
            SendState();
        }
    }

    private void Awake()
    {
        Log = Logger;

        // The mods draw on the same models, only one can play the songs at a time
        if (Chainloader.PluginInfos.ContainsKey("com.modauthor.lethalcompany.boomboxmusic"))
        {
            Log.LogWarning("Custom Boombox Music is installed, so it plays the songs instead");
            return;
        }

        var synced = SyncedConfig.For(this);
        mixGame = synced.Share(Config.Bind("Boombox", "Include game songs", false,
            "Keep the boombox's own songs in the list with the packs' songs."), Sync.Host);
        nextSong = synced.Share(Config.Bind("Boombox", "Next song on each press", false,
            "Play the list in order instead of a random song."), Sync.Host);
        newOnToggle = synced.Share(Config.Bind("Boombox", "New song when turned on", false,
            "Start a different song each time it's turned on. Off carries on with the song where it stopped."), Sync.Host);

        // StartMusic may not be public in the game
        var startMusic = typeof(BoomboxItem).GetMethod("StartMusic",
            BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)!;
        // Each hook gets the game's own method as its first argument; calling orig runs the game's
        // code.
        hooks.Add(new Hook(startMusic, (Action<Action<BoomboxItem, bool, bool>, BoomboxItem, bool, bool>)StartMusic));
        hooks.Add(new Hook(typeof(BoomboxItem).GetMethod("PocketItem")!, (Action<Action<BoomboxItem>, BoomboxItem>)Pocketed));
        hooks.Add(new Hook(typeof(GrabbableObject).GetMethod("EquipItem")!, (Action<Action<GrabbableObject>, GrabbableObject>)Equipped));
        hooks.Add(new Hook(typeof(GrabbableObject).GetMethod("DiscardItem")!, (Action<Action<GrabbableObject>, GrabbableObject>)Dropped));
        hooks.Add(new Hook(typeof(GrabbableObject).GetMethod("ItemInteractLeftRight")!, (Action<Action<GrabbableObject, bool>, GrabbableObject, bool>)Interacted));
        // Registers the lobby message's handler when the ship loads
        hooks.Add(new Hook(typeof(StartOfRound).GetMethod("Start",
            BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)!,
            (Action<Action<StartOfRound>, StartOfRound>)ShipLoaded));

        files = Files();
        Log.LogInfo($"Boombox 0.1.0 found {files.Length} songs");

        var loader = new GameObject("Boombox songs");
        // The loader lives through scene loads, so a song download or the timer is not cut off by
        // a new scene.
        DontDestroyOnLoad(loader);
        loader.hideFlags = HideFlags.HideAndDontSave;
        runner = loader.AddComponent<Loader>();

        Watch.Start(loader, Reload, Paths.PluginPath, Path.Combine(Paths.BepInExRootPath, "Custom Songs"));
    }

    // Every song in the boombox folders of the mortar folders, the Custom Songs folders and
    // Custom Songs/Boombox Music, each file once, in the order of the file names
    private static string[] Files()
    {
        // A mortar folder without a boombox folder is dropped by the Directory.Exists check.
        var folders = Directory.GetDirectories(Paths.PluginPath, "mortar", SearchOption.AllDirectories)
            .Select(dir => Path.Combine(dir, "boombox"))
            .Concat(Directory.GetDirectories(Paths.PluginPath, "Custom Songs", SearchOption.AllDirectories))
            .Append(Path.Combine(Paths.BepInExRootPath, "Custom Songs", "Boombox Music"))
            .Where(Directory.Exists);

        // Distinct drops a file reached through two folders. Sorting by file name with ordinal
        // compare gives the same list on every computer with the same files, whatever the folder
        // layout or culture.
        return folders
            .SelectMany(dir => Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            .Where(f => Type(f) != AudioType.UNKNOWN)
            .Distinct()
            .OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal)
            .ToArray();
    }

    // A songs file or folder changed. The changed songs are read again when they next play
    private static void Reload(IReadOnlyCollection<string> changed)
    {
        // A path with no extension is taken as a folder change. Other kinds of files leave the
        // list alone.
        if (!changed.Any(f => Type(f) != AudioType.UNKNOWN || Path.GetExtension(f) == "")) return;

        // The names are taken before files is read again, since KeyOf reads from the current list.
        var playing = new List<(BoomboxItem, Track, string)>();
        foreach (var boombox in FindObjectsOfType<BoomboxItem>())
            if (tracks.TryGetValue(boombox, out var track) && track.Index >= 0 && track.Index < Count(boombox))
                playing.Add((boombox, track, KeyOf(boombox, track.Index)));

        files = Files();
        // Only the changed files' clips are dropped, so they are read again when next played. The
        // rest stay loaded.
        foreach (var boombox in FindObjectsOfType<BoomboxItem>())
            if (loaded.TryGetValue(boombox, out var clips))
                foreach (var file in changed) clips.Remove(file);

        // The list may be a different length, so remember the songs by name
        foreach (var (boombox, track, key) in playing)
        {
            // A song that is gone gives -1, and the boombox moves on to a new song when next
            // turned on. History and Order hold old positions in the list, so they are emptied.
            track.Index = IndexOf(boombox, key);
            track.History.Clear();
            track.Order.Clear();
        }

        Log.LogInfo($"Found {files.Length} songs");
    }

    private static AudioType Type(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".mp3" => AudioType.MPEG,
        ".ogg" => AudioType.OGGVORBIS,
        ".wav" => AudioType.WAV,
        _ => AudioType.UNKNOWN
    };

    // A path as the file protocol, on the web the extra characters in it must be escaped
    private static string FileUrl(string file) =>
        "file:///" + file.Replace('\\', '/').Replace("%", "%25").Replace("#", "%23");

    // The boombox's own songs in the list. When there are no files the game's songs stand in
    private static int GameSongs(BoomboxItem boombox) =>
        mixGame.Value || files.Length == 0 ? boombox.musicAudios.Length : 0;

    private static int Count(BoomboxItem boombox) => GameSongs(boombox) + files.Length;

    // The song's name, the same on every computer that has the song
    private static string KeyOf(BoomboxItem boombox, int index)
    {
        var games = GameSongs(boombox);
        return index < games
            ? "game:" + boombox.musicAudios[index].name
            : Path.GetFileName(files[index - games]);
    }

    private static int IndexOf(BoomboxItem boombox, string key)
    {
        for (var i = 0; i < Count(boombox); i++)
            if (KeyOf(boombox, i) == key) return i;
        // -1 when no song in this list has the name.
        return -1;
    }

    // Turned on it carries on with the song it stopped on, or plays the next one
    private static void StartMusic(Action<BoomboxItem, bool, bool> orig, BoomboxItem self,
                                   bool startMusic, bool pitchDown)
    {
        var track = tracks.GetOrCreateValue(self);

        if (!startMusic)
        {
            // The time is kept only while it was playing, so turning it off again leaves the saved
            // place as it is.
            if (self.isPlayingMusic) track.Time = self.boomboxAudio.time;
            orig(self, startMusic, pitchDown);
            Name(self, null);
            return;
        }

        // Turning on never calls orig, so the song picked here is the only one started. pitchDown
        // is not applied.
        self.boomboxAudio.pitch = 1;
        self.isBeingUsed = true;
        self.isPlayingMusic = true;

        // The saved index is checked against the list, which may have got shorter since it was
        // turned off.
        if (track.Index >= 0 && track.Index < Count(self) && !newOnToggle.Value)
            Play(self, track.Index, track.Time);
        else Next(self);
    }

    private static void Next(BoomboxItem boombox)
    {
        var count = Count(boombox);
        if (count == 0) return;

        var track = tracks.GetOrCreateValue(boombox);
        // The song being left goes on the history so Previous can come back to it.
        if (track.Index >= 0) track.History.Add(track.Index);

        // In order it's the next song in the list
        var index = nextSong.Value ? (track.Index + 1) % count : Shuffled(boombox, track, count);
        Play(boombox, index, 0f);
    }

    // A shuffled order of the songs, every song once before any repeats. Once all have played
    // this shuffles again. A new order keeps the song playing from coming up straight away
    private static int Shuffled(BoomboxItem boombox, Track track, int count)
    {
        // The order is made again when the list changed length or every song has played once.
        if (track.Order.Count != count || track.Position >= count)
        {
            track.Order.Clear();
            track.Order.AddRange(Enumerable.Range(0, count));
            for (var i = count - 1; i > 0; i--)
            {
                // The upper bound is exclusive, so i + 1 lets a song stay where it is.
                var other = boombox.musicRandomizer.Next(0, i + 1);
                (track.Order[i], track.Order[other]) = (track.Order[other], track.Order[i]);
            }
            // With order [2, 0, 1] and song 2 playing, the new order is [1, 0, 2].
            if (count > 1 && track.Order[0] == track.Index)
                (track.Order[0], track.Order[count - 1]) = (track.Order[count - 1], track.Order[0]);
            track.Position = 0;
        }
        return track.Order[track.Position++];
    }

    // The song back along its history. With no history the song before it in the list plays
    private static void Previous(BoomboxItem boombox)
    {
        var track = tracks.GetOrCreateValue(boombox);
        var count = Count(boombox);
        if (track.History.Count == 0)
        {
            // % keeps the sign in C#, so with index 0 and 5 songs, -1 % 5 is -1, +5 is 4, and % 5
            // leaves 4, the last song.
            if (count > 0) Play(boombox, ((track.Index - 1) % count + count) % count, 0f);
            return;
        }
        var last = track.History[^1];
        // The current song is not put on the history, so each press goes one further back.
        track.History.RemoveAt(track.History.Count - 1);
        Play(boombox, last, 0f);
    }

    // Puts the song on the boombox's speaker, from the game's songs or one read off the computer
    private static void Play(BoomboxItem boombox, int index, float time)
    {
        var track = tracks.GetOrCreateValue(boombox);
        // Index and Time are set before a load starts so Load can tell whether this is still the
        // song wanted.
        track.Index = index;
        track.Time = time;

        var games = GameSongs(boombox);
        if (index < games)
        {
            Start(boombox, boombox.musicAudios[index], time);
            return;
        }

        var file = files[index - games];
        if (loaded.GetOrCreateValue(boombox).TryGetValue(file, out var clip))
        {
            Start(boombox, clip, time);
            return;
        }

        // The loader runs the download, so it carries on if the boombox is destroyed first.
        runner.StartCoroutine(Load(boombox, file, index));
    }

    // Reads a song off the computer, nothing is in memory until its boombox plays it for the
    // first time and it stays after that.
    private static IEnumerator Load(BoomboxItem boombox, string file, int index)
    {
        using var request = UnityWebRequestMultimedia.GetAudioClip(FileUrl(file), Type(file));
        ((DownloadHandlerAudioClip)request.downloadHandler).streamAudio = true;
        yield return request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            Log.LogError($"{file}: {request.error}");
            yield break;
        }
        // Unity's == null is also true for a destroyed boombox.
        if (boombox == null) yield break;

        var songs = loaded.GetOrCreateValue(boombox);
        // Another load of the same file may have finished first. Its clip is kept, so a boombox
        // holds one clip for each file.
        if (!songs.TryGetValue(file, out var clip))
        {
            clip = DownloadHandlerAudioClip.GetContent(request);
            // The tags give the song its name, otherwise it's named for its file
            clip.name = Tags.Title(file) ?? Path.GetFileNameWithoutExtension(file);
            songs[file] = clip;
        }

        // Another song may be playing by now
        if (boombox != null && boombox.isPlayingMusic && tracks.TryGetValue(boombox, out var track)
            && track.Index == index)
            Start(boombox, clip, track.Time);
    }

    private static void Start(BoomboxItem boombox, AudioClip clip, float time)
    {
        boombox.boomboxAudio.clip = clip;
        // A time past this clip's end, say 200 s on a 180 s clip, becomes 179.9. A clip under 0.1
        // s starts at 0.
        boombox.boomboxAudio.time = Mathf.Clamp(time, 0f, Mathf.Max(0f, clip.length - 0.1f));
        boombox.boomboxAudio.Play();
        Name(boombox, clip.name);
    }

    // The song's name on the pop up when its boombox is grabbed
    private static void Name(BoomboxItem boombox, string? song)
    {
        // A null song clears the name off the pop up.
        boombox.customGrabTooltip = song == null ? null : $"Grab : [E]\n{song}";
        if (boombox.playerHeldBy != null && boombox.playerHeldBy == GameNetworkManager.Instance.localPlayerController)
            Tips(boombox);
    }

    // The control tips of a held boombox
    private static void Tips(BoomboxItem boombox)
    {
        // The previous and next song buttons, and the song's name while it plays
        string[] tips = [.. boombox.itemProperties.toolTips, "Previous song : [Q]", "Next song : [E]"];
        if (boombox.isPlayingMusic && boombox.boomboxAudio.clip != null)
            tips = [.. tips, boombox.boomboxAudio.clip.name];
        HUDManager.Instance.ChangeControlTipMultiple(tips, true, boombox.itemProperties);
    }

    // A held boombox's Q and E buttons change the song
    private static void Equipped(Action<GrabbableObject> orig, GrabbableObject self)
    {
        orig(self);
        if (self is BoomboxItem boombox && boombox.playerHeldBy != null)
        {
            boombox.itemProperties.syncInteractLRFunction = true;
            boombox.playerHeldBy.equippedUsableItemQE = true;
            if (boombox.playerHeldBy == GameNetworkManager.Instance.localPlayerController) Tips(boombox);
        }
    }

    private static void Dropped(Action<GrabbableObject> orig, GrabbableObject self)
    {
        // Cleared before orig, while playerHeldBy still names the player.
        if (self is BoomboxItem && self.playerHeldBy != null)
            self.playerHeldBy.equippedUsableItemQE = false;
        orig(self);
    }

    private static void Pocketed(Action<BoomboxItem> orig, BoomboxItem self)
    {
        // Cleared before orig, while playerHeldBy still names the player.
        if (self.playerHeldBy != null) self.playerHeldBy.equippedUsableItemQE = false;
        orig(self);
    }

    // While it plays the right button plays the next song and the left the one before
    private static void Interacted(Action<GrabbableObject, bool> orig, GrabbableObject self, bool right)
    {
        orig(self, right);

        if (self is not BoomboxItem boombox) return;

        // isBeingUsed follows the music, also after orig has run.
        boombox.isBeingUsed = boombox.isPlayingMusic;
        if (!boombox.isPlayingMusic) return;

        if (right) Next(boombox); else Previous(boombox);
    }

    private static void ShipLoaded(Action<StartOfRound> orig, StartOfRound self)
    {
        orig(self);
        // There is no network manager off a lobby, and nothing is registered then.
        NetworkManager.Singleton?.CustomMessagingManager?.RegisterNamedMessageHandler(Message, Received);
    }

    // The host tells the other players which song each playing boombox is on and where it has got to
    private static void SendState()
    {
        var net = NetworkManager.Singleton;
        // ConnectedClientsIds counts the host, so fewer than 2 means no one to send to.
        if (net == null || !net.IsServer || net.CustomMessagingManager == null || net.ConnectedClientsIds.Count < 2) return;

        // Only spawned boomboxes have a NetworkObjectId the other players can look up.
        var boomboxes = FindObjectsByType<BoomboxItem>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Where(b => b.isPlayingMusic && b.IsSpawned && tracks.TryGetValue(b, out var track)
                        && track.Index >= 0 && track.Index < Count(b))
            .ToArray();
        if (boomboxes.Length == 0) return;

        // The buffer grows from 64 bytes up to 4096.
        using var writer = new FastBufferWriter(64, Allocator.Temp, 4096);
        // Received reads in this order: the count, then an id, a name and a time for each boombox.
        writer.WriteValueSafe(boomboxes.Length);
        foreach (var boombox in boomboxes)
        {
            writer.WriteValueSafe(boombox.NetworkObjectId);
            // The song's name is sent, not its index, because lists differ between computers.
            writer.WriteValueSafe(KeyOf(boombox, tracks.GetOrCreateValue(boombox).Index));
            writer.WriteValueSafe(boombox.boomboxAudio.time);
        }

        foreach (var client in net.ConnectedClientsIds)
            if (client != NetworkManager.ServerClientId)
                net.CustomMessagingManager.SendNamedMessage(Message, client, writer,
                    NetworkDelivery.ReliableSequenced);
    }

    // The host's boomboxes, a client follows their songs and jumps when it drifts too far
    private static void Received(ulong sender, FastBufferReader reader)
    {
        var net = NetworkManager.Singleton;
        // The host plays its own songs and skips its own state.
        if (net!.IsServer) return; // the host's own

        reader.ReadValueSafe(out int count);
        for (var i = 0; i < count; i++)
        {
            reader.ReadValueSafe(out ulong id);
            reader.ReadValueSafe(out string key);
            reader.ReadValueSafe(out float time);

            // All three values are read before an entry is skipped, so the next one starts at the
            // right place.
            if (!net.SpawnManager.SpawnedObjects.TryGetValue(id, out var network) ||
                !network.TryGetComponent<BoomboxItem>(out var boombox) || !boombox.isPlayingMusic) continue;

            var track = tracks.GetOrCreateValue(boombox);

            // The host's list may not be this computer's
            var index = IndexOf(boombox, key);
            // The song is not on this computer, so the boombox goes quiet.
            if (index < 0)
            {
                track.Index = -1;
                boombox.boomboxAudio.Stop();
                Name(boombox, null);
            }
            else if (track.Index != index)
                Play(boombox, index, time);
            // A song still loading has no clip yet
            else if (boombox.boomboxAudio.clip != null && Mathf.Abs(boombox.boomboxAudio.time - time) > Drift)
                boombox.boomboxAudio.time = Mathf.Clamp(time, 0f, Mathf.Max(0f, boombox.boomboxAudio.clip.length - 0.1f));
        }
    }
}
