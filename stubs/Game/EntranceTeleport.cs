// Stand-in for the game's EntranceTeleport (Assembly-CSharp): a facility entrance/exit door pair; warns of enemies near the other side.
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

public class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding;
    public Transform entrancePoint;
    public Transform exitPoint;
    public int entranceId;
    public bool gotExitPoint;
    public bool enemyNearLastCheck;
    public float checkForEnemiesInterval;
    public InteractTrigger triggerScript;

    private void Awake()
    {
        if (entrancePoint == null)
        {
            entrancePoint = transform;
        }
        if (triggerScript == null)
        {
            triggerScript = gameObject.GetComponent<InteractTrigger>();
        }
    }

    public bool FindExitPoint()
    {
        foreach (EntranceTeleport other in Object.FindObjectsByType<EntranceTeleport>(FindObjectsSortMode.None))
        {
            if (other != this && other.entranceId == entranceId && other.isEntranceToBuilding != isEntranceToBuilding)
            {
                exitPoint = other.entrancePoint;
                return exitPoint != null;
            }
        }
        return false;
    }

    // Every second the outside door looks for a living enemy within 7.7 m of the inside door and says so on its hover tip.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!isEntranceToBuilding || triggerScript == null)
        {
            return;
        }
        if (checkForEnemiesInterval > 0f)
        {
            checkForEnemiesInterval -= Time.deltaTime;
            return;
        }
        if (!gotExitPoint)
        {
            if (FindExitPoint())
            {
                gotExitPoint = true;
            }
            return;
        }
        checkForEnemiesInterval = 1f;
        RoundManager round = RoundManager.Instance;
        if (round == null || exitPoint == null)
        {
            return;
        }
        bool near = false;
        for (int i = 0; i < round.SpawnedEnemies.Count; i++)
        {
            if (round.SpawnedEnemies[i] != null
                && Vector3.Distance(round.SpawnedEnemies[i].transform.position, exitPoint.position) < 7.7f
                && !round.SpawnedEnemies[i].isEnemyDead)
            {
                near = true;
                break;
            }
        }
        if (near && !enemyNearLastCheck)
        {
            enemyNearLastCheck = true;
            triggerScript.hoverTip = "[Near activity detected!]";
        }
        else if (!near && enemyNearLastCheck)
        {
            enemyNearLastCheck = false;
            triggerScript.hoverTip = "Enter: [LMB]";
        }
    }
}
