// Stands in for Lethal Company's own classes, as far as Boombox and the example reach into them
using System;
using Unity.Netcode;
using UnityEngine;

public sealed class Item
{
    public string[] toolTips = [];
    public bool syncInteractLRFunction;
}

public sealed class PlayerControllerB : NetworkBehaviour
{
    public bool equippedUsableItemQE;
}

public sealed class GameNetworkManager
{
    public static GameNetworkManager Instance { get; } = new();
    public PlayerControllerB? localPlayerController;
}

public sealed class HUDManager
{
    public static HUDManager Instance { get; } = new();
    // The control tips on screen
    public string[] controlTipLines = [];

    public void ChangeControlTipMultiple(string[] allLines, bool holdingItem, Item itemProperties) => controlTipLines = allLines;
}

// The ship, loaded at the start of each lobby
public sealed class StartOfRound : NetworkBehaviour
{
    /// <summary>
    /// Start does nothing in this stub, unlike the game's, which sets up the round
    /// </summary>
    private void Start() { }
}

public class GrabbableObject : NetworkBehaviour
{
    public bool isBeingUsed;
    public string? customGrabTooltip;
    public PlayerControllerB? playerHeldBy;
    public Item itemProperties = new();

    public virtual void EquipItem() { }
    public virtual void PocketItem() { }
    public virtual void DiscardItem() => playerHeldBy = null;
    public virtual void ItemInteractLeftRight(bool right) { }
    // The use button
    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
}

public sealed class BoomboxItem : GrabbableObject
{
    public AudioClip[] musicAudios = [];
    public AudioSource boomboxAudio = null!;
    public Random musicRandomizer = new();
    public bool isPlayingMusic;

    public override void ItemActivate(bool used, bool buttonDown = true) => StartMusic(used);

    public override void PocketItem() => base.PocketItem();

    // Plays one of its songs at random, or stops
    public void StartMusic(bool startMusic, bool pitchDown = false)
    {
        if (startMusic)
        {
            boomboxAudio.clip = musicAudios[musicRandomizer.Next(musicAudios.Length)];
            boomboxAudio.Play();
        }
        else boomboxAudio.Stop();
        isBeingUsed = isPlayingMusic = startMusic;
    }
}
