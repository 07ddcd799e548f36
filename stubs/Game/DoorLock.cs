// Stand-in for the game's DoorLock (Assembly-CSharp): an interior door that can be locked, opened by players and by enemies.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class DoorLock : NetworkBehaviour
{
    public InteractTrigger doorTrigger;
    public InteractTrigger doorTriggerB;
    public DoorLock twinDoor;
    public bool canBeLocked = true;
    public bool isLocked;
    public bool isPickingLock;
    public bool isDoorOpened;
    public float enemyDoorMeter;

    private void Awake()
    {
        if (doorTrigger == null)
        {
            doorTrigger = gameObject.GetComponent<InteractTrigger>();
        }
    }

    public void SetDoorAsOpen(bool isOpen)
    {
        isDoorOpened = isOpen;
    }

    public void OpenOrCloseDoor(PlayerControllerB playerWhoTriggered)
    {
        AnimatedObjectTrigger animatedTrigger = gameObject.GetComponent<AnimatedObjectTrigger>();
        if (animatedTrigger != null)
        {
            animatedTrigger.TriggerAnimation(playerWhoTriggered);
            SetDoorAsOpen(animatedTrigger.boolValue);
        }
        else
        {
            SetDoorAsOpen(!isDoorOpened);
        }
    }

    // An enemy standing in the door's trigger pushes it open over time (faster with the enemy's door speed).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerStay(Collider other)
    {
        if (isLocked || isDoorOpened || other == null)
        {
            return;
        }
        EnemyAICollisionDetect detect = other.gameObject.GetComponent<EnemyAICollisionDetect>();
        if (detect == null || detect.mainScript == null || detect.mainScript.isEnemyDead)
        {
            return;
        }
        enemyDoorMeter += Time.deltaTime * detect.mainScript.openDoorSpeedMultiplier;
        if (enemyDoorMeter > 1f)
        {
            enemyDoorMeter = 0f;
            OpenDoorAsEnemyServerRpc();
        }
    }

    /// <summary>
    /// In this stub the body only opens the door locally. In the game, this server RPC goes on to a
    /// client RPC that opens the door on every client.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void OpenDoorAsEnemyServerRpc()
    {
        AnimatedObjectTrigger animatedTrigger = gameObject.GetComponent<AnimatedObjectTrigger>();
        if (animatedTrigger != null)
        {
            animatedTrigger.SetBoolOnClientOnly(true);
        }
        SetDoorAsOpen(true);
    }

    // A haunting flips the door's animated trigger without anyone touching it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryDoorHaunt()
    {
        if (isLocked)
        {
            return;
        }
        AnimatedObjectTrigger animatedTrigger = gameObject.GetComponent<AnimatedObjectTrigger>();
        if (animatedTrigger != null)
        {
            animatedTrigger.SetBoolOnClientOnly(!animatedTrigger.boolValue);
            SetDoorAsOpen(animatedTrigger.boolValue);
        }
    }
}
