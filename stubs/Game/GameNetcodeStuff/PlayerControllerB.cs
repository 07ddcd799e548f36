// Stand-in for GameNetcodeStuff.PlayerControllerB (the game's player): health, damage and death, fear and insanity, sight, held items.
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public StartOfRound playersManager;
        public ulong playerClientId;
        public ulong actualClientId;
        public string playerUsername = "Player";
        public bool isHostPlayerObject;

        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool disconnectedMidGame;
        public int health = 100;
        public bool criticallyInjured;
        public bool bleedingHeavily;
        public bool hasBeenCriticallyInjured;
        public CauseOfDeath causeOfDeath;
        public DeadBodyInfo deadBody;
        public float isInGameOverAnimation;

        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public bool isInElevator;
        public Transform physicsParent;
        public Transform overridePhysicsParent;
        public float sinkingValue;
        public float movementSpeed = 4.6f;

        public float insanityLevel;
        public float maxInsanityLevel = 50f;
        public EnemyAI inAnimationWithEnemy;
        public bool inSpecialInteractAnimation;
        public bool disableMoveInput;
        public bool disableLookInput;
        public bool disableInteract;

        public Camera gameplayCamera;
        public Transform cameraContainerTransform;
        public Transform playerEye;
        public Transform upperSpine;
        public Transform lowerSpine;
        public Transform thisPlayerBody;
        public SkinnedMeshRenderer thisPlayerModel;
        public SkinnedMeshRenderer thisPlayerModelLOD1;
        public SkinnedMeshRenderer thisPlayerModelLOD2;
        public SkinnedMeshRenderer thisPlayerModelArms;
        public Light[] allHelmetLights = new Light[0];
        public Light helmetLight;

        public bool performingEmote;
        public float timeSinceStartingEmote;
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject pocketedFlashlight;
        public bool isHoldingObject;
        public bool twoHanded;
        public bool isHoldingInteract;
        public InteractTrigger hoveringOverTrigger;
        public InteractTrigger previousHoveringOverTrigger;

        private bool throwingObject;
        private int jumpCount;

        // A player's body for the ragdoll: one rigidbody per limb, the torso at index 5 as the game's ragdoll has it.
        private static readonly string[] RagdollLimbs =
        {
            "spine.004", "arm.L_upper", "arm.L_lower", "arm.R_upper", "arm.R_lower",
            "spine.003", "spine.001", "thigh.L", "shin.L", "thigh.R", "shin.R",
        };

        public bool AllowPlayerDeath()
        {
            StartOfRound round = StartOfRound.Instance;
            return round != null && !round.inShipPhase && !round.shipIsLeaving;
        }

        /// <summary>
        /// hasDamageSFX, callRPC and fallDamage are ignored here, while the game plays a hurt sound
        /// with hasDamageSFX and, with callRPC, sends the new health to the other clients.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default(Vector3))
        {
            if (!IsOwner || isPlayerDead || !AllowPlayerDeath())
            {
                return;
            }
            health = Mathf.Clamp(health - damageNumber, 0, 100);
            if (HUDManager.Instance != null)
            {
                HUDManager.Instance.UpdateHealthUI(health, true);
            }
            if (health <= 0)
            {
                KillPlayer(force, true, causeOfDeath, deathAnimation);
                return;
            }
            if (health < 10 && !criticallyInjured)
            {
                MakeCriticallyInjured(true);
            }
        }

        [ClientRpc]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayerFromOtherClientClientRpc(int damageAmount, Vector3 hitDirection, int playerWhoHit, int newHealthAmount)
        {
            if (IsOwner)
            {
                DamagePlayer(damageAmount, true, true, CauseOfDeath.Bludgeoning, 0, false, hitDirection);
            }
        }

        // The owner's player dies: no longer controlled, health zero, and a body left where it fell unless asked not to.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default(Vector3))
        {
            if (!IsOwner || isPlayerDead || !AllowPlayerDeath())
            {
                return;
            }
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            criticallyInjured = false;
            bleedingHeavily = false;
            performingEmote = false;
            inAnimationWithEnemy = null;
            this.causeOfDeath = causeOfDeath;
            isInGameOverAnimation = 1.5f;
            if (HUDManager.Instance != null)
            {
                HUDManager.Instance.UpdateHealthUI(0, false);
            }
            // Unlike the game, nothing here drops the player's held items or tells the other
            // clients of the death.
            if (spawnBody)
            {
                SpawnDeadBody((int)playerClientId, bodyVelocity, (int)causeOfDeath, this, deathAnimation, null, positionOffset);
            }
            if (StartOfRound.Instance != null)
            {
                StartOfRound.Instance.PlayerHasDied(this);
            }
        }

        /// <summary>
        /// deathAnimation is ignored and the body is built from bare empty objects with
        /// rigidbodies, whereas the game instantiates a ragdoll prefab chosen by deathAnimation.
        /// </summary>
        public void SpawnDeadBody(int playerId, Vector3 bodyVelocity, int causeOfDeath, PlayerControllerB deadPlayerController, int deathAnimation = 0, Transform overridePosition = null, Vector3 positionOffset = default(Vector3))
        {
            Vector3 at = (overridePosition != null ? overridePosition.position : transform.position) + positionOffset;
            GameObject root = new GameObject("PlayerRagdoll(" + playerUsername + ")");
            root.transform.position = at;
            root.transform.rotation = transform.rotation;
            root.layer = 20;
            DeadBodyInfo body = root.AddComponent<DeadBodyInfo>();
            body.playerScript = deadPlayerController;
            body.playerObjectId = playerId;
            body.causeOfDeath = (CauseOfDeath)causeOfDeath;
            body.overrideSpawnPosition = overridePosition != null;
            body.bodyParts = new Rigidbody[RagdollLimbs.Length];
            for (int i = 0; i < RagdollLimbs.Length; i++)
            {
                GameObject limb = new GameObject(RagdollLimbs[i]);
                limb.layer = 20;
                limb.transform.SetParent(root.transform, false);
                limb.transform.localPosition = new Vector3(0f, 1.6f - i * 0.14f, 0f);
                Rigidbody rigidbody = limb.AddComponent<Rigidbody>();
                rigidbody.velocity = bodyVelocity;
                body.bodyParts[i] = rigidbody;
            }
            GameObject grab = new GameObject("RagdollGrabbableObject");
            grab.transform.SetParent(root.transform, false);
            RagdollGrabbableObject grabbable = grab.AddComponent<RagdollGrabbableObject>();
            grabbable.ragdoll = body;
            grabbable.bodyID = playerId;
            body.grabBodyObject = grabbable;
            deadBody = body;
        }

        /// <summary>
        /// Does nothing in this stub, while the game hides the player's blood decals here.
        /// </summary>
        public void ResetPlayerBloodObjects(bool resetBodyBlood = true)
        {
        }

        public void MakeCriticallyInjured(bool enable)
        {
            if (enable)
            {
                MakeCriticallyInjuredServerRpc();
            }
            else
            {
                criticallyInjured = false;
                bleedingHeavily = false;
            }
        }

        [ServerRpc]
        public void MakeCriticallyInjuredServerRpc()
        {
            MakeCriticallyInjuredClientRpc();
        }

        [ClientRpc]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MakeCriticallyInjuredClientRpc()
        {
            criticallyInjured = true;
            bleedingHeavily = true;
            hasBeenCriticallyInjured = true;
        }

        public void JumpToFearLevel(float targetFearLevel, bool adaptToCurrentRoomOdds = true)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || (adaptToCurrentRoomOdds && round.fearLevel > targetFearLevel))
            {
                return;
            }
            round.fearLevel = targetFearLevel;
            round.fearLevelIncreasing = true;
        }

        public void IncreaseFearLevelOverTime(float amountMultiplier = 1f, float cap = 1f)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null)
            {
                return;
            }
            round.fearLevelIncreasing = true;
            if (round.fearLevel > cap)
            {
                return;
            }
            round.fearLevel = Mathf.Min(cap, round.fearLevel + Time.deltaTime * amountMultiplier);
        }

        // Within range, inside the view cone (or close enough to be sensed) and not behind geometry.
        public bool HasLineOfSightToPosition(Vector3 pos, float width = 45f, int range = 60, float proximityAwareness = -1f, int overrideLayerMask = -1)
        {
            Transform eye = playerEye != null ? playerEye : (gameplayCamera != null ? gameplayCamera.transform : transform);
            float distance = Vector3.Distance(eye.position, pos);
            bool inSight = distance < range
                && (Vector3.Angle(eye.forward, pos - eye.position) < width
                    || (proximityAwareness != -1f && distance < proximityAwareness));
            if (!inSight)
            {
                return false;
            }
            int mask = overrideLayerMask != -1 ? overrideLayerMask
                : (StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : Physics.AllLayers);
            return !Physics.Linecast(eye.position, pos, mask, QueryTriggerInteraction.Ignore);
        }

        [ServerRpc]
        public void StopPerformingEmoteServerRpc()
        {
            StopPerformingEmoteClientRpc();
        }

        [ClientRpc]
        public void StopPerformingEmoteClientRpc()
        {
            performingEmote = false;
            timeSinceStartingEmote = 0f;
        }

        /// <summary>
        /// Only the emote timer and the game-over countdown advance here, while the game's Update
        /// also drives movement, looking and animation.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (performingEmote)
            {
                timeSinceStartingEmote += Time.deltaTime;
            }
            if (isInGameOverAnimation > 0f)
            {
                isInGameOverAnimation = Mathf.Max(0f, isInGameOverAnimation - Time.deltaTime);
            }
        }

        // The jump key: counted, no physics jump in the stand-in.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Jump_performed(InputAction.CallbackContext context)
        {
            if (!IsOwner || !isPlayerControlled || isPlayerDead || inSpecialInteractAnimation)
            {
                return;
            }
            jumpCount++;
        }
    }
}
