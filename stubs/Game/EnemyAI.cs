// Stand-in for the game's EnemyAI (Assembly-CSharp): base of every enemy; interval AI, navigation, states, hits, stun and death.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public SkinnedMeshRenderer[] skinnedMeshRenderers;
    public MeshRenderer[] meshRenderers;
    public Animator creatureAnimator;
    public AudioSource creatureVoice;
    public AudioSource creatureSFX;
    public Transform eye;
    public AudioClip dieSFX;

    public EnemyBehaviourState[] enemyBehaviourStates;
    public EnemyBehaviourState currentBehaviourState;
    public int currentBehaviourStateIndex;
    public int previousBehaviourStateIndex;
    public int currentOwnershipOnThisClient = -1;

    public bool isInsidePlayerShip;
    public bool inSpecialAnimation;
    public float AIIntervalTime = 0.2f;
    public float updatePositionThreshold = 1f;
    public Vector3 serverPosition;

    public NavMeshAgent agent;
    public NavMeshPath path1;
    public GameObject[] allAINodes;
    public NetworkObject thisNetworkObject;
    public int thisEnemyIndex;
    public bool isClientCalculatingAI;
    public float updateDestinationInterval;
    public float setDestinationToPlayerInterval;
    public float openDoorSpeedMultiplier = 1f;

    public bool movingTowardsTargetPlayer;
    public bool moveTowardsDestination = true;
    public Vector3 destination;
    public PlayerControllerB targetPlayer;
    public AISearchRoutine currentSearch;

    public float stunNormalizedTimer;
    public int stunnedIndefinitely;
    public PlayerControllerB stunnedByPlayer;
    public bool isEnemyDead;
    public int enemyHP = 3;
    public bool isOutside;

    private float previousYRotation;
    private float targetYRotation;

    public virtual void Start()
    {
        agent = gameObject.GetComponentInChildren<NavMeshAgent>();
        skinnedMeshRenderers = gameObject.GetComponentsInChildren<SkinnedMeshRenderer>();
        meshRenderers = gameObject.GetComponentsInChildren<MeshRenderer>();
        thisNetworkObject = gameObject.GetComponentInChildren<NetworkObject>();
        serverPosition = transform.position;
        previousYRotation = transform.eulerAngles.y;
        targetYRotation = previousYRotation;
        path1 = new NavMeshPath();
        RoundManager round = RoundManager.Instance;
        if (round != null)
        {
            thisEnemyIndex = round.numberOfEnemiesInScene;
            round.numberOfEnemiesInScene++;
        }
        // The game keeps the interior far below the surface; anything above -80 m is outside.
        isOutside = transform.position.y > -80f;
        allAINodes = round == null ? new GameObject[0] : (isOutside ? round.outsideAINodes : round.insideAINodes);
        if (enemyType != null)
        {
            openDoorSpeedMultiplier = enemyType.doorSpeedMultiplier;
        }
        if (IsOwner)
        {
            SyncPositionToClients();
        }
        else
        {
            SetClientCalculatingAI(false);
        }
    }

    public virtual void Update()
    {
        if (stunnedIndefinitely <= 0)
        {
            if (stunNormalizedTimer >= 0f)
            {
                float multiplier = enemyType != null && enemyType.stunTimeMultiplier > 0f ? enemyType.stunTimeMultiplier : 1f;
                stunNormalizedTimer -= Time.deltaTime / multiplier;
            }
            else
            {
                stunnedByPlayer = null;
            }
        }
        if (isEnemyDead)
        {
            return;
        }
        if (!IsOwner)
        {
            if (isClientCalculatingAI)
            {
                SetClientCalculatingAI(false);
            }
            if (!inSpecialAnimation)
            {
                // Non-owners jump straight to serverPosition in this stub, while the game's
                // version moves them toward it smoothly over several frames.
                transform.position = serverPosition;
            }
            return;
        }
        isClientCalculatingAI = true;
        if (movingTowardsTargetPlayer && targetPlayer != null)
        {
            if (setDestinationToPlayerInterval <= 0f)
            {
                setDestinationToPlayerInterval = 0.25f;
                destination = RoundManager.Instance != null
                    ? RoundManager.Instance.GetNavMeshPosition(targetPlayer.transform.position, default(NavMeshHit), 2.7f)
                    : targetPlayer.transform.position;
            }
            else
            {
                Vector3 target = targetPlayer.transform.position;
                destination = new Vector3(target.x, destination.y, target.z);
                setDestinationToPlayerInterval -= Time.deltaTime;
            }
        }
        if (inSpecialAnimation)
        {
            return;
        }
        if (updateDestinationInterval >= 0f)
        {
            updateDestinationInterval -= Time.deltaTime;
        }
        else
        {
            DoAIInterval();
            updateDestinationInterval = AIIntervalTime;
        }
        float yaw = transform.eulerAngles.y;
        if (Mathf.Abs(Mathf.DeltaAngle(previousYRotation, yaw)) > 6f)
        {
            previousYRotation = yaw;
            targetYRotation = yaw;
        }
    }

    public virtual void DoAIInterval()
    {
        if (inSpecialAnimation)
        {
            return;
        }
        if (currentSearch != null && currentSearch.inProgress)
        {
            ContinueSearch();
        }
        if (moveTowardsDestination && agent != null && agent.enabled)
        {
            agent.SetDestination(destination);
        }
        SyncPositionToClients();
    }

    // The search walks the AI nodes one after another: the next unsearched node nearest to the enemy.
    private void ContinueSearch()
    {
        AISearchRoutine search = currentSearch;
        if (search.currentTargetNode != null
            && Vector3.Distance(transform.position, search.currentTargetNode.transform.position) > search.searchPrecision)
        {
            return;
        }
        if (search.currentTargetNode != null)
        {
            search.unsearchedNodes.Remove(search.currentTargetNode);
            search.nodesEliminatedInCurrentSearch++;
        }
        search.unsearchedNodes.RemoveAll(node => node == null);
        if (search.unsearchedNodes.Count == 0)
        {
            search.timesFinishingSearch++;
            if (!search.loopSearch)
            {
                search.inProgress = false;
                search.currentTargetNode = null;
                return;
            }
            search.unsearchedNodes = new List<GameObject>(allAINodes ?? new GameObject[0]);
            search.nodesEliminatedInCurrentSearch = 0;
            if (search.unsearchedNodes.Count == 0)
            {
                search.currentTargetNode = null;
                return;
            }
        }
        GameObject best = null;
        float bestDistance = float.MaxValue;
        foreach (GameObject node in search.unsearchedNodes)
        {
            float distance = Vector3.Distance(transform.position, node.transform.position);
            if (distance < search.searchPrecision)
            {
                continue;
            }
            if (distance < bestDistance && distance <= search.searchWidth)
            {
                bestDistance = distance;
                best = node;
            }
        }
        if (best == null)
        {
            best = search.unsearchedNodes[0];
        }
        search.currentTargetNode = best;
        search.choseTargetNode = true;
        SetDestinationToPosition(best.transform.position);
    }

    public void StartSearch(Vector3 startOfSearch, AISearchRoutine newSearch = null)
    {
        StopSearch(currentSearch, true);
        currentSearch = newSearch ?? new AISearchRoutine();
        currentSearch.currentSearchStartPosition = startOfSearch;
        currentSearch.unsearchedNodes = new List<GameObject>(allAINodes ?? new GameObject[0]);
        currentSearch.currentTargetNode = null;
        currentSearch.nodesEliminatedInCurrentSearch = 0;
        currentSearch.inProgress = true;
        moveTowardsDestination = true;
        movingTowardsTargetPlayer = false;
    }

    public void StopSearch(AISearchRoutine search, bool clear = true)
    {
        if (search == null)
        {
            return;
        }
        search.inProgress = false;
        search.calculatingNodeInSearch = false;
        search.choseTargetNode = false;
        if (clear)
        {
            search.unsearchedNodes = new List<GameObject>(allAINodes ?? new GameObject[0]);
            search.timesFinishingSearch = 0;
            search.nodesEliminatedInCurrentSearch = 0;
            search.currentTargetNode = null;
            search.currentSearchStartPosition = Vector3.zero;
            search.nextTargetNode = null;
        }
    }

    /// <summary>
    /// In this stub the state changes only on the local client; the game's version also sends the
    /// switch to the other clients.
    /// </summary>
    public void SwitchToBehaviourState(int stateIndex)
    {
        SwitchToBehaviourStateOnLocalClient(stateIndex);
    }

    public void SwitchToBehaviourStateOnLocalClient(int stateIndex)
    {
        if (currentBehaviourStateIndex == stateIndex)
        {
            return;
        }
        previousBehaviourStateIndex = currentBehaviourStateIndex;
        currentBehaviourStateIndex = stateIndex;
        if (enemyBehaviourStates != null && stateIndex >= 0 && stateIndex < enemyBehaviourStates.Length)
        {
            currentBehaviourState = enemyBehaviourStates[stateIndex];
            PlayAudioOfCurrentState();
            PlayAnimationOfCurrentState();
        }
    }

    public void PlayAudioOfCurrentState()
    {
        EnemyBehaviourState state = currentBehaviourState;
        if (state == null)
        {
            return;
        }
        if (state.playOneShotVoice && creatureVoice != null && state.VoiceClip != null)
        {
            creatureVoice.PlayOneShot(state.VoiceClip);
        }
        if (state.playOneShotSFX && creatureSFX != null && state.SFXClip != null)
        {
            creatureSFX.PlayOneShot(state.SFXClip);
        }
    }

    public void PlayAnimationOfCurrentState()
    {
        EnemyBehaviourState state = currentBehaviourState;
        if (creatureAnimator == null || state == null || string.IsNullOrEmpty(state.parameterString))
        {
            return;
        }
        if (state.IsAnimTrigger)
        {
            creatureAnimator.SetTrigger(state.parameterString);
        }
        else
        {
            creatureAnimator.SetBool(state.parameterString, state.boolValue);
        }
    }

    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false, bool checkForMineshaftStartTile = true)
    {
        if (playerScript == null)
        {
            return false;
        }
        if (cannotBeInShip && playerScript.isInHangarShipRoom)
        {
            return false;
        }
        if (!playerScript.isPlayerControlled || playerScript.isPlayerDead || playerScript.inAnimationWithEnemy != null)
        {
            return false;
        }
        if (!overrideInsideFactoryCheck && playerScript.isInsideFactory == isOutside)
        {
            return false;
        }
        if (playerScript.sinkingValue >= 0.73f)
        {
            return false;
        }
        if (isInsidePlayerShip && StartOfRound.Instance != null && StartOfRound.Instance.hangarDoorsClosed && !playerScript.isInHangarShipRoom)
        {
            return false;
        }
        return true;
    }

    public void SetMovingTowardsTargetPlayer(PlayerControllerB playerScript)
    {
        movingTowardsTargetPlayer = true;
        moveTowardsDestination = true;
        targetPlayer = playerScript;
        setDestinationToPlayerInterval = 0f;
    }

    /// <summary>
    /// This stub ignores checkForPath and always returns true; the game's version, when asked,
    /// checks for a reachable path and returns false if there is none.
    /// </summary>
    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        moveTowardsDestination = true;
        movingTowardsTargetPlayer = false;
        destination = RoundManager.Instance != null
            ? RoundManager.Instance.GetNavMeshPosition(position, default(NavMeshHit), -1f)
            : position;
        return true;
    }

    /// <summary>
    /// This stub only records the position on this client; the game's version also sends it to the
    /// other clients.
    /// </summary>
    public void SyncPositionToClients()
    {
        serverPosition = transform.position;
    }

    public void SetEnemyOutside(bool outside = false)
    {
        isOutside = outside;
        RoundManager round = RoundManager.Instance;
        if (round != null)
        {
            allAINodes = outside ? round.outsideAINodes : round.insideAINodes;
        }
    }

    public void SetClientCalculatingAI(bool enable)
    {
        isClientCalculatingAI = enable;
        if (agent != null)
        {
            agent.enabled = enable;
        }
    }

    [ClientRpc]
    public void ChangeEnemyOwnerClientRpc(int clientId)
    {
        currentOwnershipOnThisClient = clientId;
    }

    public virtual void EnableEnemyMesh(bool enable, bool overrideDoNotSet = false, bool tamperWithMeshes = false)
    {
        // The game hides an enemy by moving its renderers to the not-rendered layer (23) and back (19).
        int layer = enable ? 19 : 23;
        if (skinnedMeshRenderers != null)
        {
            foreach (SkinnedMeshRenderer renderer in skinnedMeshRenderers)
            {
                if (renderer != null && (overrideDoNotSet || !renderer.CompareTag("DoNotSet")))
                {
                    renderer.gameObject.layer = layer;
                }
            }
        }
        if (meshRenderers != null)
        {
            foreach (MeshRenderer renderer in meshRenderers)
            {
                if (renderer != null && (overrideDoNotSet || !renderer.CompareTag("DoNotSet")))
                {
                    renderer.gameObject.layer = layer;
                }
            }
        }
    }

    public virtual void OnCollideWithPlayer(Collider other)
    {
    }

    public virtual void OnCollideWithEnemy(Collider other, EnemyAI collidedEnemy = null)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead)
        {
            return;
        }
        if (playHitSFX && enemyType != null && enemyType.hitBodySFX != null && creatureSFX != null)
        {
            creatureSFX.PlayOneShot(enemyType.hitBodySFX);
        }
        if (enemyType != null && enemyType.hitEnemyVoiceSFX != null && creatureVoice != null)
        {
            creatureVoice.PlayOneShot(enemyType.hitEnemyVoiceSFX);
        }
        enemyHP -= force;
        if (enemyHP <= 0 && enemyType != null && enemyType.canDie && IsOwner)
        {
            KillEnemyOnOwnerClient();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default(Vector3), PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        int playerIndex = -1;
        if (playerWhoHit != null)
        {
            playerIndex = (int)playerWhoHit.playerClientId;
            HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        }
        HitEnemyServerRpc(force, playerIndex, playHitSFX, hitID);
    }

    [ServerRpc(RequireOwnership = false)]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitEnemyServerRpc(int force, int playerWhoHit, bool playHitSFX, int hitID = -1)
    {
        HitEnemyClientRpc(force, playerWhoHit, playHitSFX, hitID);
    }

    [ClientRpc]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitEnemyClientRpc(int force, int playerWhoHit, bool playHitSFX, int hitID = -1)
    {
        PlayerControllerB[] players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
        if (playerWhoHit == -1 || players == null || playerWhoHit < 0 || playerWhoHit >= players.Length)
        {
            HitEnemy(force, null, playHitSFX, hitID);
            return;
        }
        // The hitting client already ran HitEnemy itself.
        PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (players[playerWhoHit] != local)
        {
            HitEnemy(force, players[playerWhoHit], playHitSFX, hitID);
        }
    }

    public virtual void HitFromExplosion(float distance)
    {
    }

    public virtual void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
    {
        if (isEnemyDead || enemyType == null || !enemyType.canBeStunned)
        {
            return;
        }
        if (setToStunned)
        {
            if (stunNormalizedTimer <= 0f && creatureVoice != null && enemyType.stunSFX != null)
            {
                creatureVoice.PlayOneShot(enemyType.stunSFX);
            }
            stunnedByPlayer = setStunnedByPlayer;
            stunNormalizedTimer = setToStunTime;
        }
        else
        {
            stunNormalizedTimer = 0f;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        if (!IsOwner || isEnemyDead || enemyType == null)
        {
            return;
        }
        bool destroy = enemyType.destroyOnDeath || overrideDestroy;
        if (!enemyType.canDie)
        {
            destroy = false;
        }
        KillEnemy(destroy);
        if (NetworkObject != null && NetworkObject.IsSpawned)
        {
            KillEnemyServerRpc(destroy);
        }
    }

    [ServerRpc(RequireOwnership = false)]
    public void KillEnemyServerRpc(bool destroy)
    {
        if (destroy && enemyType != null && enemyType.canBeDestroyed)
        {
            if (NetworkObject != null && NetworkObject.IsSpawned)
            {
                NetworkObject.Despawn(true);
            }
            return;
        }
        KillEnemyClientRpc(destroy);
    }

    [ClientRpc]
    public void KillEnemyClientRpc(bool destroy)
    {
        if (!isEnemyDead)
        {
            KillEnemy(destroy);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void KillEnemy(bool destroy = false)
    {
        if (destroy)
        {
            if (IsServer && NetworkObject != null && NetworkObject.IsSpawned)
            {
                NetworkObject.Despawn(true);
            }
            return;
        }
        if (isEnemyDead)
        {
            return;
        }
        isEnemyDead = true;
        if (creatureVoice != null && dieSFX != null)
        {
            creatureVoice.PlayOneShot(dieSFX);
        }
        StopSearch(currentSearch, true);
        movingTowardsTargetPlayer = false;
        targetPlayer = null;
        if (creatureAnimator != null)
        {
            creatureAnimator.SetBool("Stunned", false);
        }
        SetClientCalculatingAI(false);
    }

    public override void OnDestroy()
    {
        RoundManager round = RoundManager.Instance;
        if (round != null)
        {
            round.SpawnedEnemies.Remove(this);
        }
        base.OnDestroy();
    }
}
