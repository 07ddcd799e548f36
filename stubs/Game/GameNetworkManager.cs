// Stand-in for the game's GameNetworkManager (Assembly-CSharp): the session singleton that knows the local player.
using GameNetcodeStuff;
using UnityEngine;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }

    public PlayerControllerB localPlayerController;
    public bool gameHasStarted;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }
}
