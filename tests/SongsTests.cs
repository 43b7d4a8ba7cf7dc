/*
 * Tests Boombox on the one game that Game loads: which songs it finds, the order it plays them in,
 * reloading as the folders change, and the keys and tips while it is held. Each test first sets
 * every setting through Game.Settings, because the plugin and its config are shared. A test reads
 * only the log written after it took the log's length.
 */
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using Boombox;
using UnityEngine;

public class SongsTests
{
    [Fact]
    public void FindsEachSongOnceInTheThreeKindsOfFolderAndPlaysThemInOrder()
    {
        // Four of Game's files count, while notes.txt and plugins/C/boombox/e.wav, which lie
        // outside the three kinds of folder, do not.
        Assert.Contains("Boombox 0.1.0 found 4 songs", Game.Loaded);
        Game.Settings(next: true);
        var boombox = Game.Boombox();
        var from = Game.Log.ToString().Length;

        Assert.Equal("a", Game.Use(boombox));
        // b.mp3 plays under the name built from its tags, artist before title.
        Assert.Equal("Artist - Title", Game.Next(boombox));
        // c.ogg can't be read: its error is logged and the song before plays on
        Assert.Equal("Artist - Title", Game.Next(boombox));
        Assert.Contains("c.ogg: ", Game.Log.ToString()[from..]);
        Assert.Equal("d 100% #1", Game.Next(boombox));
        // After the last song the list starts again.
        Assert.Equal("a", Game.Next(boombox));
    }

    [Fact]
    public void WithCustomBoomboxMusicInstalledItStandsAside()
    {
        // Registering a plugin under that id makes the new Plugin stand aside. The list is cleared
        // afterwards, so later tests see no such plugin.
        Chainloader.PluginInfos["com.modauthor.lethalcompany.boomboxmusic"] = new PluginInfo();
        var from = Game.Log.ToString().Length;
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        Chainloader.PluginInfos.Clear();

        var said = Game.Log.ToString()[from..];
        Assert.Contains("Custom Boombox Music is installed", said);
        Assert.DoesNotContain("found", said);
    }

    [Fact]
    public void SongsAddedAndRemovedWhileTheGameRunsChangeTheList()
    {
        var from = Game.Log.ToString().Length;
        var added = Game.Write("Custom Songs/Boombox Music/e.wav", Game.Wav());
        // Adding e.wav to Boombox Music makes a fifth song while the game runs.
        Game.Reloaded(from, "Found 5 songs");

        // With no song files the game's own songs stand in
        File.Delete(added);
        foreach (var song in Game.Songs) File.Delete(Path.Combine(Game.Root, "BepInEx", song));
        Game.Reloaded(from, "Found 0 songs");
        Game.Settings(next: true);
        Assert.Equal("Game 1", Game.Use(Game.Boombox()));

        // Writing Game's songs back leaves the folders as the other tests expect them.
        Game.WriteSongs();
        Game.Reloaded(from, "Found 4 songs");
    }

    [Fact]
    public void TurnedOffAndOnItCarriesOnUnlessSetToPlayANewSong()
    {
        Game.Settings(next: true);
        var boombox = Game.Boombox();
        Assert.Equal("a", Game.Use(boombox));
        boombox.boomboxAudio.time = 4;
        Assert.Null(Game.Use(boombox));
        Assert.Equal("a", Game.Use(boombox));
        // Turned back on, it resumes a at the time where it stopped.
        Assert.Equal(4, boombox.boomboxAudio.time);

        Game.Use(boombox);
        Game.Settings(next: true, fresh: true);
        // With a new song on each turn-on, it moves to the next song in the list and starts it
        // from 0.
        Assert.Equal("Artist - Title", Game.Use(boombox));
        Assert.Equal(0, boombox.boomboxAudio.time);
    }

    [Fact]
    public void ShuffledEverySongPlaysOnceBeforeAnyRepeats()
    {
        Game.Settings();
        var boombox = Game.Boombox();
        var from = Game.Log.ToString().Length;
        // With neither setting on, the order is shuffled. Because c.ogg fails, a press can give
        // null or a repeat, so only the distinct names are compared.
        string?[] played = [Game.Use(boombox), Game.Next(boombox), Game.Next(boombox), Game.Next(boombox)];

        // c.ogg can't play, the others each once
        Assert.Single(Regex.Matches(Game.Log.ToString()[from..], "c.ogg"));
        Assert.Equal(["Artist - Title", "a", "d 100% #1"], played.OfType<string>().Distinct().Order(StringComparer.Ordinal));
    }

    [Fact]
    public void WithGameSongsIncludedTheyComeFirstInTheList()
    {
        Game.Settings(mix: true, next: true);
        var boombox = Game.Boombox();
        Assert.Equal("Game 1", Game.Use(boombox));
        Assert.Equal("Game 2", Game.Next(boombox));
        Assert.Equal("a", Game.Next(boombox));
    }

    [Fact]
    public void HeldQAndEGoBackAndOnWithTheSongOnScreen()
    {
        Game.Settings(next: true);
        var boombox = Game.Boombox();
        var player = new GameObject("Player").AddComponent<PlayerControllerB>();
        GameNetworkManager.Instance.localPlayerController = player;
        boombox.playerHeldBy = player;
        boombox.EquipItem();
        Assert.True(player.equippedUsableItemQE);
        Assert.Null(Game.Next(boombox)); // only while it plays

        Assert.Equal("a", Game.Use(boombox));
        // While a song plays, the control tips gain the Q and E lines and the song's name.
        Assert.Equal(["Toggle music : [LMB]", "Previous song : [Q]", "Next song : [E]", "a"], HUDManager.Instance.controlTipLines);
        // The grab tip shows the song's name under the grab key.
        Assert.Equal("Grab : [E]\na", boombox.customGrabTooltip);
        Assert.Equal("Artist - Title", Game.Next(boombox));
        Assert.Equal("a", Game.Back(boombox));
        // Nothing played before it: the song before it in the list
        Assert.Equal("d 100% #1", Game.Back(boombox));

        Assert.Null(Game.Use(boombox));
        Assert.Null(boombox.customGrabTooltip);
        // Turned off, the tips drop back to three lines and the song's name goes.
        Assert.Equal(3, HUDManager.Instance.controlTipLines.Length);

        // Pocketing it, or equipping and then dropping it, frees Q and E for the player.
        boombox.PocketItem();
        Assert.False(player.equippedUsableItemQE);
        boombox.EquipItem();
        boombox.DiscardItem();
        Assert.False(player.equippedUsableItemQE);
    }
}
