// Stand-in for the game's StartOfRound (Assembly-CSharp): the session and ship: players, ship state, masks, revival and session end.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public GameObject[] allPlayerObjects = new GameObject[0];
    public PlayerControllerB localPlayerController;
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public int connectedPlayersAmount;
    public int livingPlayers;
    public bool allPlayersDead;

    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool shipIsLeaving;
    public bool newGameIsLoading;
    public bool hangarDoorsClosed;
    public bool localPlayerUsingController;
    public int randomMapSeed;

    public SelectableLevel currentLevel;
    public SelectableLevel[] levels = new SelectableLevel[0];

    public Camera activeCamera;
    public ManualCameraRenderer mapScreen;
    public Transform elevatorTransform;
    public Collider shipBounds;
    public Collider shipInnerRoomBounds;
    public Transform[] playerSpawnPositions = new Transform[0];

    public float fearLevel;
    public bool fearLevelIncreasing;

    // Layer masks as the game has them: 8 = Room, 11 = Colliders, 0 = Default.
    public int collidersAndRoomMask = (1 << 8) | (1 << 11);
    public int collidersAndRoomMaskAndDefault = (1 << 0) | (1 << 8) | (1 << 11);

    // How many times each patched life-cycle method ran (for whoever checks the session flow).
    public int sessionsStarted;
    public int revivals;

    private void Awake()
    {
        Instance = this;
    }

    // The session opens in orbit; the host lands the ship on a moon afterwards.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        sessionsStarted++;
        inShipPhase = true;
        shipHasLanded = false;
        shipIsLeaving = false;
        allPlayersDead = false;
        fearLevel = 0f;
        livingPlayers = 0;
        connectedPlayersAmount = 0;
        foreach (PlayerControllerB player in allPlayerScripts)
        {
            if (player != null && player.isPlayerControlled)
            {
                livingPlayers++;
                connectedPlayersAmount++;
            }
        }
        if (GameNetworkManager.Instance != null)
        {
            GameNetworkManager.Instance.gameHasStarted = true;
        }
    }

    private void Update()
    {
        if (fearLevelIncreasing)
        {
            fearLevelIncreasing = false;
        }
        else if (fearLevel > 0f)
        {
            fearLevel = Mathf.Max(0f, fearLevel - Time.deltaTime * 0.1f);
        }
    }

    // Brings every player back: alive, controlled, full health, body removed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReviveDeadPlayers()
    {
        revivals++;
        allPlayersDead = false;
        livingPlayers = 0;
        for (int i = 0; i < allPlayerScripts.Length; i++)
        {
            PlayerControllerB player = allPlayerScripts[i];
            if (player == null || player.disconnectedMidGame)
            {
                continue;
            }
            player.ResetPlayerBloodObjects();
            player.isPlayerDead = false;
            player.isPlayerControlled = true;
            player.isInElevator = true;
            player.isInHangarShipRoom = true;
            player.isInsideFactory = false;
            player.health = 100;
            player.criticallyInjured = false;
            player.bleedingHeavily = false;
            player.isInGameOverAnimation = 0f;
            player.inAnimationWithEnemy = null;
            player.insanityLevel = 0f;
            if (player.deadBody != null)
            {
                Object.Destroy(player.deadBody.gameObject);
            }
            player.deadBody = null;
            if (playerSpawnPositions != null && i < playerSpawnPositions.Length && playerSpawnPositions[i] != null)
            {
                player.transform.position = playerSpawnPositions[i].position;
            }
            livingPlayers++;
        }
        // The HUD is left as it was, while the game's revival also resets the local health display
        // to full.
        fearLevel = 0f;
    }

    public void SetPlayerSafeInShip()
    {
        // The game recounts who is in the ship for the enemies' ship rule; the stand-in keeps the flags the players carry.
    }

    // A player's client left mid-game: the slot is no longer controlled.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerDC(int playerObjectNumber, ulong clientId)
    {
        if (playerObjectNumber < 0 || playerObjectNumber >= allPlayerScripts.Length)
        {
            return;
        }
        PlayerControllerB player = allPlayerScripts[playerObjectNumber];
        if (player != null)
        {
            if (!player.isPlayerDead && player.isPlayerControlled)
            {
                livingPlayers = Mathf.Max(0, livingPlayers - 1);
            }
            player.isPlayerControlled = false;
            player.isPlayerDead = false;
            player.disconnectedMidGame = true;
        }
        ClientPlayerList.Remove(clientId);
        connectedPlayersAmount = Mathf.Max(0, connectedPlayersAmount - 1);
    }

    internal void PlayerHasDied(PlayerControllerB player)
    {
        livingPlayers = 0;
        foreach (PlayerControllerB other in allPlayerScripts)
        {
            if (other != null && other.isPlayerControlled && !other.isPlayerDead)
            {
                livingPlayers++;
            }
        }
        if (livingPlayers == 0)
        {
            allPlayersDead = true;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
        base.OnDestroy();
    }
}
