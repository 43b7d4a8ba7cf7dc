// Plays the game's part: loads Boombox as BepInEx does, hosts a lobby of one with a boombox in the
// ship, and turns each line on standard input into what the player does
using BepInEx;
using Unity.Netcode;
using UnityEngine;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <game folder, the one that holds BepInEx/>");
    return 1;
}
// The path is set before the plugin is added, because the plugin's constructor builds its config
// file path from Paths.ConfigPath, which is empty until this call.
Paths.SetGamePath(args[0]);
// AddComponent runs the plugin's Awake straight away, before the ship, player and boombox below
// exist. Its Start runs later, at the first Engine.Frame.
new GameObject("BepInEx_Manager").AddComponent<Boombox.Plugin>();

// Each object records the NetworkManager that is current when it is made, so the ship, player and
// boombox made after this line belong to this manager.
NetworkManager.Singleton = new NetworkManager();
new GameObject("Ship").AddComponent<StartOfRound>();
var player = new GameObject("Player").AddComponent<PlayerControllerB>();
GameNetworkManager.Instance.localPlayerController = player;
var item = new GameObject("Boombox");
item.AddComponent<NetworkObject>().Spawn();
var boombox = item.AddComponent<BoomboxItem>();
boombox.boomboxAudio = item.AddComponent<AudioSource>();
// Each clip's length is its samples divided by its frequency: 44100 * 60 / 44100 gives 60 seconds,
// and the second clip gives 90 seconds.
boombox.musicAudios = [AudioClip.Create("Game song 1", 44100 * 60, 2, 44100, false), AudioClip.Create("Game song 2", 44100 * 90, 2, 44100, false)];
boombox.itemProperties.toolTips = ["Toggle music : [LMB]"];
// A zero-second frame runs Start and then one Update on every component without moving any song's
// time.
Engine.Frame(0);

while (Console.ReadLine() is { } line)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    switch (words.FirstOrDefault())
    {
        case "grab":
            boombox.playerHeldBy = player;
            boombox.EquipItem();
            break;
        // Passes true only while the boombox is not in use, so each "use" flips it on or off.
        case "use": boombox.ItemActivate(!boombox.isBeingUsed); break;
        case "q": boombox.ItemInteractLeftRight(false); break;
        case "e": boombox.ItemInteractLeftRight(true); break;
        case "pocket": boombox.PocketItem(); break;
        case "drop": boombox.DiscardItem(); break;
        case "wait":
            // "wait 2" runs 40 frames, each one after 50 ms of real sleep, so songs move on by
            // about two seconds.
            for (var i = 0; i < float.Parse(words[1]) * 20; i++)
            {
                Thread.Sleep(50);
                Engine.Frame(0.05f);
            }
            break;
        default:
            Console.WriteLine("commands: grab, use, q, e, pocket, drop, wait N");
            // Skips the frame and the status lines below.
            continue;
    }
    // After each command, a zero-second frame lets Update and any waiting coroutines react before
    // the state is printed.
    Engine.Frame(0);
    var audio = boombox.boomboxAudio;
    Console.WriteLine($"> {line}: {(audio.isPlaying ? $"playing {audio.clip!.name} at {audio.time:0.0}s" : "stopped")}");
    Console.WriteLine($"  grab tooltip: {boombox.customGrabTooltip?.Replace("\n", " / ") ?? "none"}; Q and E: {(player.equippedUsableItemQE ? "on" : "off")}");
    Console.WriteLine($"  control tips: {string.Join(" / ", HUDManager.Instance.controlTipLines)}");
}
return 0;
