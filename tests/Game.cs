using System.Text;
using BepInEx;
using Boombox;
using UnityEngine;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The game with Boombox loaded once, as BepInEx loads it, and songs in each kind of folder: a.wav in
// a pack's mortar/boombox, b.mp3 (tagged) in a Custom Songs folder inside it, c.ogg, which can't be
// read, in another pack's Custom Songs, and "d 100% #1.wav" in BepInEx/Custom Songs/Boombox Music
internal static class Game
{
    public static readonly string Root = Directory.CreateTempSubdirectory("boombox").FullName;
    public static readonly StringWriter Log = new();
    public static readonly string Loaded;
    public static readonly Plugin Plugin;
    public static readonly string[] Songs =
    [
        "plugins/A/mortar/boombox/a.wav", "plugins/A/mortar/boombox/Custom Songs/b.mp3",
        "plugins/B/x/Custom Songs/c.ogg", "Custom Songs/Boombox Music/d 100% #1.wav"
    ];

    static Game()
    {
        WriteSongs();
        // Neither file counts, so the plugin finds 4 songs: notes.txt is no song and
        // plugins/C/boombox is no song folder
        Write("plugins/A/mortar/boombox/notes.txt", "notes"u8.ToArray());
        Write("plugins/C/boombox/e.wav", Wav());
        // Taken before the plugin loads, so Loaded holds what it logged on start
        Console.SetOut(Log);
        Paths.SetGamePath(Root);
        Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        Loaded = Log.ToString();
    }

    public static void WriteSongs()
    {
        Write(Songs[0], Wav());
        byte[] frame = [0xFF, 0xFB, 0x14, 0xC4, .. new byte[92]]; // MPEG-1 layer III, 48 kHz, silent
        // 250 frames of 1152 samples at 48 kHz: six seconds of sound after the tag
        Write(Songs[1], [.. Id3(3, ("TIT2", Text(0, Encoding.Latin1, "Title")), ("TPE1", Text(0, Encoding.Latin1, "Artist"))),
            .. Enumerable.Repeat(frame, 250).SelectMany(f => f)]);
        Write(Songs[2], "OggS"u8.ToArray());
        Write(Songs[3], Wav());
    }

    public static string Write(string path, byte[] bytes)
    {
        var file = Path.Combine(Root, "BepInEx", path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, bytes);
        return file;
    }

    // Ten seconds of 8 bit mono at 1000 Hz
    public static byte[] Wav() =>
    [
        .. "RIFF"u8, .. BitConverter.GetBytes(10036), .. "WAVEfmt "u8, 16, 0, 0, 0, 1, 0, 1, 0,
        .. BitConverter.GetBytes(1000), .. BitConverter.GetBytes(1000), 1, 0, 8, 0,
        .. "data"u8, .. BitConverter.GetBytes(10000), .. new byte[10000]
    ];

    public static byte[] Id3(byte version, params (string Name, byte[] Text)[] frames)
    {
        var body = frames.SelectMany(f => (byte[])[.. Encoding.ASCII.GetBytes(f.Name), .. Size(version, f.Text.Length),
            .. new byte[version == 2 ? 0 : 2], .. f.Text]).ToArray();
        // The tag's own size is syncsafe in every version, hence Size(4) here
        return [.. "ID3"u8, version, 0, 0, .. Size(4, body.Length), .. body];
    }

    /// <summary>
    /// Frame sizes: 2.2 three bytes, 2.3 four plain, 2.4 four of seven bits each; 200 is 0,0,0,200
    /// in 2.3 and 0,0,1,72 in 2.4
    /// </summary>
    private static byte[] Size(byte version, int n) => version switch
    {
        2 => [(byte)(n >> 16), (byte)(n >> 8), (byte)n],
        4 => [(byte)(n >> 21 & 127), (byte)(n >> 14 & 127), (byte)(n >> 7 & 127), (byte)(n & 127)],
        _ => [(byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n]
    };

    // A text frame: the encoding's number, then the text, after a byte order mark where asked
    public static byte[] Text(byte number, Encoding encoding, string text, bool bom = false) =>
        [number, .. bom ? encoding.GetPreamble() : [], .. encoding.GetBytes(text)];

    public static void Settings(bool mix = false, bool next = false, bool fresh = false)
    {
        // Bind hands back the plugin's existing entry, so this changes its live setting; those not
        // named go back to false
        Plugin.Config.Bind("Boombox", "Include game songs", false, "").Value = mix;
        Plugin.Config.Bind("Boombox", "Next song on each press", false, "").Value = next;
        Plugin.Config.Bind("Boombox", "New song when turned on", false, "").Value = fresh;
    }

    public static BoomboxItem Boombox(params string[] songs)
    {
        var item = new GameObject("Boombox");
        var boombox = item.AddComponent<BoomboxItem>();
        boombox.boomboxAudio = item.AddComponent<AudioSource>();
        // With no songs given, the game's two; each clip is 60000 samples at 1000 Hz, a minute
        boombox.musicAudios = (songs is [] ? ["Game 1", "Game 2"] : songs)
            .Select(song => AudioClip.Create(song, 60000, 1, 1000, false)).ToArray();
        boombox.itemProperties.toolTips = ["Toggle music : [LMB]"];
        return boombox;
    }

    // Does what the player does and runs a frame. The song that plays then
    public static string? Press(BoomboxItem boombox, Action press)
    {
        press();
        Engine.Frame(0);
        return boombox.boomboxAudio.isPlaying ? boombox.boomboxAudio.clip!.name : null;
    }

    public static string? Use(BoomboxItem boombox) => Press(boombox, () => boombox.ItemActivate(!boombox.isBeingUsed));
    public static string? Next(BoomboxItem boombox) => Press(boombox, () => boombox.ItemInteractLeftRight(true));
    public static string? Back(BoomboxItem boombox) => Press(boombox, () => boombox.ItemInteractLeftRight(false));

    // Runs frames until the folder watcher's changes have been taken and the log says this
    public static void Reloaded(int from, string said)
    {
        // At most 50 rounds of 100 ms, about five seconds, reading only the log since from
        for (var i = 0; i < 50 && !Log.ToString()[from..].Contains(said); i++)
        {
            Thread.Sleep(100);
            Engine.Frame(0.5f);
        }
        Assert.Contains(said, Log.ToString()[from..]);
    }
}
