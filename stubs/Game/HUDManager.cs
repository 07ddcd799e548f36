// Stand-in for the game's HUDManager (Assembly-CSharp): the local player's HUD, screen filters, chat and camera shake.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }

    public RawImage playerScreenTexture;
    public Volume playerGraphicsVolume;
    public Volume drunknessFilter;
    public Volume poisonFilter;
    public Volume insanityScreenFilter;
    public Volume flashbangScreenFilter;
    public Volume CadaverBloomFilter;
    public Volume underwaterScreenFilter;
    public float holdFillAmount;

    // What the stand-in HUD was asked to show, kept for anyone who looks (tests, the example's log).
    public readonly List<string> ChatMessages = new List<string>();
    public int lastHealthShown = 100;
    public float lastVisorCracks;
    public ScreenShakeType? lastShake;
    public int shakeCount;

    private void Awake()
    {
        Instance = this;
    }

    public void AddTextToChatOnServer(string chatMessage, int playerId = -1)
    {
        AddChatMessage(chatMessage, playerId == -1 ? string.Empty : "Player #" + playerId);
    }

    public void AddChatMessage(string chatMessage, string nameOfUserWhoTyped = "", int playerWhoSent = -1, bool dontRepeat = false)
    {
        if (dontRepeat && ChatMessages.Count > 0 && ChatMessages[ChatMessages.Count - 1] == chatMessage)
        {
            return;
        }
        ChatMessages.Add(string.IsNullOrEmpty(nameOfUserWhoTyped) ? chatMessage : nameOfUserWhoTyped + ": " + chatMessage);
        Debug.Log("[Chat] " + ChatMessages[ChatMessages.Count - 1]);
    }

    /// <summary>
    /// ShakeCamera, UpdateHealthUI and SetCracksOnVisor only record their argument here, while the
    /// game's versions change what the player sees on screen.
    /// </summary>
    public void ShakeCamera(ScreenShakeType shakeType)
    {
        lastShake = shakeType;
        shakeCount++;
    }

    public void UpdateHealthUI(int health, bool hurtPlayer = true)
    {
        lastHealthShown = health;
    }

    public void SetCracksOnVisor(float playerHealth)
    {
        lastVisorCracks = playerHealth;
    }

    public override void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
        base.OnDestroy();
    }
}
