/*
 * Runs a networked creature in which only the server builds and ticks a state brain, then packs
 * the result into one snapshot variable that only the server writes and every machine reads back
 * and shows. Unity and netcode lifecycle calls (spawn, start, update, late update, AI interval,
 * hit, shutdown) are passed on through Raise methods to witness, watcher, judgement, presentation
 * and favor parts. Each part call sits in its own try block, so a failure is logged once per site
 * and the next part still runs. A shell goes live only after both network spawn and Start have run
 * and before shutdown, and most host work also checks IsServer. Host effects such as sounds,
 * bursts, flashes, guilt, heals, holds and strikes reach clients by ClientRpc and are clamped
 * again on arrival. Clients send harm and killer reports back by ServerRpc, and the server checks
 * each sender against the slot it claims.
 */
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace AlsaTix
{
    /// <summary>
    /// The networked creature. The host runs the brain and writes a snapshot; every machine
    /// shows that snapshot.
    /// </summary>
    public sealed class AnklagerAI : EnemyAI, IAnklagerJudgementGround<Vector3>
    {
        /// <summary>
        /// One behaviour per state, indexed by the state's byte value, so every state value must be
        /// below AnklagerStates.Count. The install parts fill it through SetBehaviour, and
        /// HostCreateBrain puts a stand-still behaviour into any slot left empty before handing the
        /// array to the brain.
        /// </summary>
        private readonly IAnklagerBehaviour[] _behaviours = new IAnklagerBehaviour[AnklagerStates.Count];

        /// <summary>
        /// Set only on the server, between HostCreateBrain and HostDestroyBrain; on clients it
        /// stays null, which is why every reader checks it first.
        /// </summary>
        private AnklagerBrain _brain;
        internal AnklagerBrain Brain => _brain;

        /// <summary>
        /// Installs the behaviour of one state. A second install of the same state, or one
        /// after the brain is built, keeps the first one and logs once.
        /// </summary>
        internal void SetBehaviour(AnklagerState state, IAnklagerBehaviour behaviour)
        {
            // A null behaviour is dropped without a log, so the slot stays open and later gets the
            // stand-still fallback.
            if (behaviour == null)
            {
                return;
            }
            // A slot is refused once the brain exists or the slot is already taken, so behaviours
            // can only be installed during HostCreateBrain, after the array is cleared and before
            // the brain is built.
            if (_brain != null || _behaviours[(int)(byte)state] != null)
            {
                // The log key includes the state, so each state has its own once-only message.
                Plugin.ErrorOnce(
                    "behaviour:" + state,
                    $"[Anklager] The {state} behaviour was set twice or after the brain was " +
                    "built; the first one stays.");
                return;
            }
            _behaviours[(int)(byte)state] = behaviour;
        }

        internal const string InputLockHolder = "AlsaTix";

        /// <summary>
        /// Start and OnNetworkSpawn can arrive in either order, so each sets its own flag and calls
        /// GoLive; only the second of the two to run can actually make the shell live.
        /// </summary>
        private bool _started;
        private bool _spawned;

        private void HostCreateBrain()
        {
            // Emptying the slots first lets SetBehaviour accept the fresh installs, because it
            // refuses any slot that is already filled.
            System.Array.Clear(_behaviours, 0, _behaviours.Length);
            // The watcher install fills Dormant, Observing, Suspicious, Stalking and Enraged, and
            // the judgement install fills Witnessing, Protecting, Judging, Attacking and
            // Recovering.
            RaiseInstallBehaviours();
            // Any state still empty gets AnklagerStandStill, including the states of a part whose
            // install threw, so the brain receives an array with no null entries.
            for (int index = 0; index < _behaviours.Length; index++)
            {
                if (_behaviours[index] == null)
                {
                    _behaviours[index] = new AnklagerStandStill(this);
                }
            }
            // From here on _brain is non-null, so any later SetBehaviour call is refused and
            // logged.
            _brain = new AnklagerBrain(_behaviours, AnklagerActors.Probe);
        }

        private void HostDestroyBrain()
        {
            // A null brain covers clients and a second shutdown call.
            if (_brain == null)
            {
                return;
            }
            // A throwing Shutdown is logged under its own site, and the brain reference is still
            // cleared afterwards, so HostThink and JudgementReact stop using it.
            try { _brain.Shutdown(); } catch (Exception error) { Fault("Brain.Shutdown", error); }
            _brain = null;
        }

        /// <summary>
        /// Each frame on the server: gathers four inputs through the seams, ticks the brain, then
        /// copies the brain's state, accused and stage into an update built from the current
        /// snapshot and writes it back once through HostWrite.
        /// </summary>
        private void HostThink(float dt)
        {
            if (_brain == null)
            {
                return;
            }
            var inputs = default(AnklagerBrainInputs);
            try
            {
                inputs.Target = AnklagerSeams.Watcher.Target(this);
                inputs.TargetStage = AnklagerSeams.Ledger.Stage(this, inputs.Target);
                inputs.BlastReady = AnklagerSeams.Judgement.BlastReady(this);
                inputs.SomeoneNearby = AnklagerSeams.Watcher.SomeoneNearby(this);

                // The state and entry count from before the tick let the code below detect a state
                // change and a fresh entry into a state.
                var before = _brain.State;
                int entriesBefore = _brain.Entries;
                _brain.Tick(in inputs, dt);
                var update = _snapshot.Value;
                update.State = _brain.State;
                // The accused is published only while the brain's subject is still present; an
                // actor who has left is shown as None.
                update.Accused = AnklagerActors.IsPresent(_brain.Subject) ? _brain.Subject : AnklagerActor.None;
                // With nobody accused the published stage is Peaceful; otherwise the ledger is
                // asked again for the accused's current stage.
                update.Stage = update.Accused.IsNone ? AnklagerStage.Peaceful : AnklagerSeams.Ledger.Stage(this, update.Accused);
                // A fresh entry takes its own state's eye mode, so a behaviour that never writes the
                // eye does not inherit the eye of the state it left.
                if (_brain.Entries != entriesBefore && _eyeModeSetAtEntry != _brain.Entries)
                {
                    // HostSetEyeMode stamps the entry count when a behaviour writes the eye.
                    // Example: Tick raises Entries from 4 to 5 and the entered behaviour calls
                    // HostSetEyeMode, so _eyeModeSetAtEntry becomes 5 and the default is skipped;
                    // if the behaviour never calls it, the stamp stays older than 5 and the
                    // state's default eye mode is used.
                    update.EyeMode = AnklagerStates.DefaultEyeMode(update.State);
                }
                // A look target that is no longer present is cleared, so clients are not asked to
                // look at an actor who has gone.
                if (!update.LookAt.IsNone && !AnklagerActors.IsPresent(update.LookAt))
                {
                    update.LookAt = AnklagerActor.None;
                }
                // All field changes of this tick go out as a single write, which HostWrite skips
                // when nothing differs from the current value.
                HostWrite(in update);

                // Only a real state change is logged, and only when debug logs are switched on in
                // the config.
                if (update.State != before && Plugin.ModConfig.DebugLogs.Value)
                {
                    Plugin.Log.LogInfo($"[Anklager] {before} -> {update.State} ({_brain.Drive}), " +
                        $"accused {update.Accused}, stage {update.Stage}.");
                }
            }
            catch (Exception error)
            {
                // A failure while gathering inputs or ticking aborts the brain; a failing Abort is
                // logged under a separate site so both failures stay visible once.
                Fault(nameof(HostThink), error);
                try { _brain.Abort(); } catch (Exception e) { Fault("Brain.Abort", e); }
            }
        }

        /// <summary>Live shells, host and client.</summary>
        internal static IReadOnlyList<AnklagerAI> Live => LiveList;
        /// <summary>
        /// One static list shared by every shell on this machine, host and client alike, in spawn
        /// order. Live[0] is treated as the first shell, the one that alone drives the shared local
        /// effects.
        /// </summary>
        private static readonly List<AnklagerAI> LiveList = new List<AnklagerAI>();

        /// <summary>The mesh eyes.</summary>
        internal Transform Eyes { get; private set; }

        /// <summary>The head glow.</summary>
        internal Transform HeadGlow { get; private set; }

        /// <summary>Head bone.</summary>
        internal Transform HeadBone { get; private set; }

        /// <summary>Eye glow bone.</summary>
        internal Transform EyeBone { get; private set; }

        /// <summary>
        /// A new round: shells that are gone or no longer spawned leave the live list.
        /// </summary>
        internal static void ResetRoundState()
        {
            // The null test also catches destroyed Unity objects, since Unity's overloaded
            // equality reports a destroyed object as null.
            LiveList.RemoveAll(ai => ai == null || !ai.IsSpawned);
        }

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            // Guards against a second spawn of the same shell adding a duplicate entry.
            if (!LiveList.Contains(this))
            {
                LiveList.Add(this);
            }
            _spawned = true;
            // _shown starts equal to the current snapshot, so ShowSnapshot only reacts to later
            // changes; GoLive shows the current clip instead.
            _shown = _snapshot.Value;
            if (IsServer)
            {
                // The brain is built before the parts' spawn hooks run: WatcherInstallBehaviours
                // sets _watcherHost, which WatcherNetworkSpawn needs in order to subscribe on the
                // host. Clients never run this, so their watcher stays off.
                HostCreateBrain();
            }
            RaiseNetworkSpawn();
            // Goes live only if Start has already run; otherwise Start's own GoLive call completes
            // it.
            GoLive();
        }

        public override void Start()
        {
            if (currentSearch == null)
            {
                currentSearch = new AISearchRoutine();
            }

            // currentSearch already holds an instance when base.Start runs.
            base.Start();

            // Bones are searched by name under the direct child "VisualRoot"; any of them may stay
            // null, and readers fall back to positions derived from the transform.
            var visual = transform.Find("VisualRoot");
            HeadBone = ObnoTec.Shared.PrefabPrep.FindChildRecursive(visual, "Star_Head", false);
            EyeBone = ObnoTec.Shared.PrefabPrep.FindChildRecursive(visual, "Star_Eye", false);
            Eyes = ObnoTec.Shared.PrefabPrep.FindChildRecursive(visual, "eyes", false);
            HeadGlow = ObnoTec.Shared.PrefabPrep.FindChildRecursive(visual, "head_glow", false);

            // Clears both base movement flags and halts the host's agent, so the creature stands
            // still until a behaviour moves it.
            moveTowardsDestination = false;
            movingTowardsTargetPlayer = false;
            HostStop();

            _started = true;
            // If the network spawn came first, _shown is refreshed to the latest snapshot, which
            // may have changed since spawn.
            if (_spawned)
            {
                _shown = _snapshot.Value;
            }
            // Runs WatcherStart and then PresentationStart, each in its own try block.
            RaiseStart();
            GoLive();
        }

        public override void Update()
        {
            // The ownership guard is checked every frame, before the base update and before the
            // live test.
            _ownership.Ensure(this, Plugin.Log);
            base.Update();
            if (!_live)
            {
                return;
            }
            float dt = Time.deltaTime;
            // On the host the brain thinks first, so behaviours that call WatcherApply during Tick
            // have already stamped this frame before WatcherUpdate reads the stamp in RaiseUpdate.
            if (IsServer)
            {
                HostThink(dt);
            }
            RaiseUpdate(dt);
            // Showing comes last, so a snapshot the host wrote this frame is shown by the host in
            // the same frame.
            ShowSnapshot();
        }

        private void LateUpdate()
        {
            if (_live)
            {
                // Late work runs only while live, after every Update of the frame.
                RaiseLateUpdate();
            }
        }

        /// <summary>Once per AI interval, on the host.</summary>
        public override void DoAIInterval()
        {
            // The base interval runs on every machine, while the parts' interval work runs only on
            // a live server shell.
            base.DoAIInterval();
            if (IsServer && _live)
            {
                RaiseAIInterval();
            }
        }

        /// <summary>
        /// A hit from any player or weapon: every shell is a witness for violence against it.
        /// </summary>
        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            // Hits before going live or after shutdown are ignored. base.HitEnemy is never called,
            // so a hit only reaches the witness part.
            if (!_live)
            {
                return;
            }
            RaiseHit(force, playerWhoHit, hitID);
        }

        /// <summary>Removed from combat: not stunned, not hurt by explosions, not killed.</summary>
        public override void HitFromExplosion(float distance)
        {
        }

        /// <summary>
        /// Left empty and without a base call, so stuns never reach the base class.
        /// </summary>
        public override void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
        {
        }

        public override void KillEnemy(bool destroy = false)
        {
            // It does not die; despawning goes through OnNetworkDespawn.
        }

        /// <summary>
        /// Despawn and destroy both lead to Shutdown, which runs only once, before the base
        /// teardown.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            Shutdown();
            base.OnNetworkDespawn();
        }

        public override void OnDestroy()
        {
            Shutdown();
            base.OnDestroy();
        }

        /// <summary>Stops the host's agent where it stands.</summary>
        internal void HostStop()
        {
            // Only the server moves the agent; clients receive the position from the network.
            if (!IsServer || agent == null)
            {
                return;
            }
            // Speed goes to zero even when the agent cannot be stopped outright.
            agent.speed = 0f;
            // isStopped may only be set on an active agent placed on a NavMesh; Unity reports an
            // error for any other agent.
            if (agent.isActiveAndEnabled && agent.isOnNavMesh)
            {
                agent.isStopped = true;
            }
        }

        /// <summary>
        /// True between GoLive and Shutdown; every lifecycle hook and every effect RPC tests it.
        /// </summary>
        private bool _live;
        /// <summary>
        /// Never cleared in this class, so a shell that has shut down cannot go live again.
        /// </summary>
        private bool _shutDown;

        private void GoLive()
        {
            // All four conditions must hold: not already live, spawned, started and not shut down.
            if (_live || !_spawned || !_started || _shutDown)
            {
                return;
            }
            _live = true;
            var current = _snapshot.Value;
            // ShowSnapshot only reacts to changes after _shown was set, so the clip already in the
            // snapshot is played here. Locomotion is left to WatcherGait, which picks the walking
            // clip from measured speed.
            if (current.Clip != AnklagerClip.Locomotion)
            {
                ShowClip(current.Clip, current.ClipSpeed);
            }
        }

        /// <summary>
        /// Runs at most once: despawn and destroy both lead here, and the parts must not be
        /// released twice.
        /// </summary>
        private void Shutdown()
        {
            if (_shutDown)
            {
                return;
            }
            // The flags are set before anything else is released, so an Update or RPC arriving
            // during teardown finds the shell no longer live.
            _shutDown = true;
            _live = false;
            // The brain is released first, on the server only, because HostDestroyBrain returns
            // early when no brain exists.
            HostDestroyBrain();
            if (_spawned)
            {
                // Part shutdowns run only for a shell that actually spawned, since their spawn
                // hooks never ran otherwise.
                RaiseShutdown();
            }
            // Removal comes after RaiseShutdown on purpose: PresentationShutdown tests whether
            // this shell is the last one in the list, which needs it still listed.
            LiveList.Remove(this);
        }

        /// <summary>
        /// Host seam for the favor service: sends a heal of the given amount to the victim's
        /// owner, who applies it.
        /// </summary>
        internal void FavorHostHeal(PlayerControllerB player, int amount, int request)
        {
            // Sent only by a spawned server shell for a real player and a non-zero request id. The
            // RPC goes only to the player's owner, who applies the heal and reports back through
            // FavorHealedServerRpc.
            if (IsServer && IsSpawned && player != null && request != 0)
                FavorHealClientRpc(player.playerClientId, amount, request,
                    ObnoTec.Shared.VictimRpc.TargetOwner(player));
        }

        /// <summary>
        /// Broadcasts the player's health to every client. With bless set it also plays the bless
        /// sound, raises the glow, and in Observing or Dormant turns the look toward the player
        /// until FavorUpdate ends the glance.
        /// </summary>
        internal void FavorHostShowHealth(PlayerControllerB player, int health, bool bless)
        {
            if (!IsServer || !IsSpawned)
                return;
            FavorHealthClientRpc(player.playerClientId, health, bless);
            if (!bless)
                return;
            HostPlaySound(AnklagerSound.Bless, AnklagerFavorBless.SoundVolume, 1f);
            HostRaiseGlow(AnklagerFavorBless.Glow);
            // The glance happens only in calm states, so it never takes over the look of a busy
            // state.
            if (State != AnklagerState.Observing && State != AnklagerState.Dormant)
                return;
            _favorGlance = AnklagerActors.From(player);
            // The end time uses the shared server clock, which FavorUpdate compares against later.
            _favorGlanceUntil = NetworkManager.ServerTime.Time + AnklagerFavorBless.GlanceSeconds;
            HostSetLookAt(_favorGlance);
        }

        /// <summary>One heal, one victim, one owner: the client applies the exact amount and
        /// reports what it healed back to the host.</summary>
        [ClientRpc]
        private void FavorHealClientRpc(ulong slot, int amount, int request, ClientRpcParams rpcParams = default)
        {
            // The call ends unless the slot resolves to a player here who is alive and still
            // controlled.
            var player = ObnoTec.Shared.VictimRpc.LocalVictimFromSlot(slot);
            if (player == null || player.isPlayerDead || !player.isPlayerControlled)
            {
                return;
            }
            // The ledger rule turns the requested amount into what is actually healed given
            // current health; that figure, even zero, is reported back with the new health so the
            // host learns how every request ended.
            int healed = AnklagerFavorLedger.HealedAmount(player.health, amount);
            if (healed > 0)
            {
                FavorHeal(player, healed);
            }
            FavorHealedServerRpc(slot, request, player.health, healed);
        }

        /// <summary>Only the sender that owns the slot may report a heal into the favor ledger.</summary>
        [ServerRpc(RequireOwnership = false)]
        private void FavorHealedServerRpc(ulong slot, int request, int health, int healed,
            ServerRpcParams rpcParams = default)
        {
            // Slots above int.MaxValue resolve to null instead of wrapping through the int cast.
            var player = slot <= int.MaxValue ? ObnoTec.Shared.VictimRpc.FromSlot((int)slot) : null;
            // A report counts only when the sender owns the named slot; anything else is dropped
            // without a log.
            if (player == null || !ObnoTec.Shared.VictimRpc.SenderOwnsSlot(
                rpcParams.Receive.SenderClientId,
                player))
            {
                return;
            }
            try
            {
                // The reported health is clamped to 0..FullHealth before the ledger sees it, so an
                // out-of-range value from a client cannot leave that range.
                AnklagerSeams.FavorService.HostHealed(this, player, request, Mathf.Clamp(health, 0, AnklagerFavorLedger.FullHealth), healed);
            }
            catch (Exception error)
            {
                Fault("FavorHealed", error);
            }
        }

        [ClientRpc]
        private void FavorHealthClientRpc(ulong slot, int health, bool bless)
        {
            // Same slot guard as in FavorHealedServerRpc.
            var player = slot <= int.MaxValue ? ObnoTec.Shared.VictimRpc.FromSlot((int)slot) : null;
            if (player == null)
            {
                return;
            }
            // Only the other machines copy the health; the victim's own machine keeps its local
            // value, which FavorHeal has already updated.
            if (!ObnoTec.Shared.VictimRpc.IsVictimLocal(player))
            {
                player.health = Mathf.Clamp(health, 0, AnklagerFavorLedger.FullHealth);
            }
            if (bless)
            {
                // The beams are created on the first bless this machine sees and drawn every late
                // update by FavorLateUpdate.
                _favorBeams ??= new AnklagerFavorBeams(transform);
                _favorBeams.Show(AnklagerActors.From(player), Time.time);
            }
        }

        private AnklagerFavorBeams _favorBeams;
        private AnklagerActor _favorGlance;
        private double _favorGlanceUntil;

        /// <summary>
        /// Turn rate of 160 degrees per second, also used by WatcherTurnTowards: at dt 0.02 a frame
        /// turns at most 3.2 degrees.
        /// </summary>
        internal const float JudgementFaceDegreesPerSecond = 160f;

        /// <summary>
        /// The client half of the cure: a patient healed to 20 or more leaves critical injury,
        /// and a full one shows 99 on the HUD before the real value.
        /// </summary>
        private static void FavorHeal(PlayerControllerB player, int healed)
        {
            // Health is added without clamping; the host's ledger rule decides how much is healed.
            player.health += healed;
            // Example: a critically injured player at 15 healed by 10 reaches 25, which is 20 or
            // more, so critical injury is lifted.
            if (player.criticallyInjured && player.health >= 20)
            {
                player.MakeCriticallyInjured(false);
            }
            var manager = GameNetworkManager.Instance;
            var hud = HUDManager.Instance;
            // The HUD is touched only on the machine of the healed player.
            if (hud == null || manager == null || player != manager.localPlayerController)
            {
                return;
            }
            if (player.health >= AnklagerFavorLedger.FullHealth)
            {
                // A full heal first shows 99, then the real value on the next line.
                hud.UpdateHealthUI(99, hurtPlayer: false);
            }
            hud.UpdateHealthUI(player.health, hurtPlayer: false);
            hud.SetCracksOnVisor(player.health);
        }
        /// <summary>
        /// Rebuke constants are used only by HostJudgementTryRebuke: glow floor, flash strength,
        /// guilt spike and its length, then the hold's freeze time, slow factor and slow time.
        /// </summary>
        private const float RebukeGlow = 0.85f;
        private const float RebukeFlash = 0.40f;
        private const float RebukeGuilt = 0.70f;
        private const float RebukeGuiltSeconds = 2.50f;
        private const float RebukeFreezeSeconds = 0.60f;
        private const float RebukeSlowFactor = 0.45f;
        private const float RebukeSlowSeconds = 2.50f;
        /// <summary>
        /// With dt 1 in JudgementTurnTowards, a 180-degree step covers any yaw gap, since
        /// DeltaAngle never exceeds 180, so the rebuke faces the actor at once.
        /// </summary>
        private const float FaceAtOnceDegrees = 180f;
        /// <summary>
        /// Kept for judgement movement; resends are gated by WatcherArriveSlack in
        /// JudgementMoveTowards.
        /// </summary>
        private const float JudgementResendMetres = 0.50f;
        private const int HauntMixerSnapshot = 1;
        private const float BodyPushSpeed = 6f;
        private const int BurntBody = 6;
        /// <summary>
        /// A negative damage in JudgementStrikePlayerClientRpc means kill, and this is the value
        /// the host sends for a one-hit kill.
        /// </summary>
        private const int KillOutright = -1;
        /// <summary>
        /// Client-side caps applied to hold, stun and slow durations received over the network.
        /// </summary>
        private const float MaxFreezeSeconds = 5f;
        private const float MaxSlowSeconds = 10f;
        /// <summary>
        /// Created on the server at behaviour install; null on clients, where blast readiness reads
        /// false and the speed factor reads 1.
        /// </summary>
        private AnklagerJudgementClock _judgementClock;
        /// <summary>
        /// The last snapped point and the agent destination it produced, so JudgementMoveTowards
        /// can skip resending an unchanged goal.
        /// </summary>
        private Vector3 _judgementPointSent;
        private Vector3 _judgementDestinationSent;
        private AnklagerCreatureView _view;
        /// <summary>
        /// Range received sound pitches are clamped to.
        /// </summary>
        private const float MinPitch = 0.1f;
        private const float MaxPitch = 3f;
        private const float MaxBurstScale = 10f;
        private const float ClipFadeSeconds = 0.15f;
        /// <summary>
        /// The clip last crossfaded on this machine; ShowClip crossfades only when a new clip
        /// differs from it.
        /// </summary>
        private AnklagerClip _shownClip;

        private void WitnessNetworkSpawn()
        {
            if (IsServer)
            {
                // With no witness service the call does nothing.
                AnklagerSeams.WitnessService?.HostAddWatcher(this);
            }
        }

        private void WatcherNetworkSpawn()
        {
            // Only the server's watcher subscribes, since _watcherHost is set only by the server's
            // behaviour install.
            if (!_watcherHost)
            {
                return;
            }
            var witness = AnklagerSeams.Witness;
            witness.Harmed += WatcherOnHarmed;
            witness.CrimeCommitted += WatcherOnCrimeCommitted;
            witness.CrimePerceived += WatcherOnCrimePerceived;
            witness.Forgiven += WatcherOnForgiven;
            // Kept so WatcherShutdown removes the same handlers from the same witness.
            _watcherWitness = witness;
            float now = Time.time;
            _watcherLook.BeginSurvey(now);
            // The waking chat line fires AwakensDelaySeconds after spawn and the first whisper
            // becomes possible 8 seconds after spawn.
            _watcherAwakensAt = now + AnklagerChatLines.AwakensDelaySeconds;
            _watcherNextWhisper = now + 8f;
            // Starts the teleport clock, which blocks teleports for the first 4 seconds.
            WatcherStartTeleportClock(now);
        }

        private void WatcherStart()
        {
            // Set on every machine, so the first gait measurement starts from the spawn position
            // instead of the origin.
            _watcherGaitLast = transform.position;
            if (!_watcherHost)
            {
                return;
            }
            if (agent != null)
            {
                // Acceleration scales with the speed factor: a factor of 2 gives 19.812.
                agent.acceleration = 9.906f * Plugin.ModConfig.SpeedFactor.Value;
                agent.angularSpeed = 160f;
                agent.autoBraking = true;
            }
            // Publishes the starting side to clients, which mirror it in WatcherUpdate.
            _watcherOutside.Value = isOutside;
        }

        private void PresentationStart()
        {
            // Every machine builds its own view in Start and plays the arrival on it.
            _view = new AnklagerCreatureView(this);
            _view.PlayArrival();
        }

        private void WatcherInstallBehaviours()
        {
            _watcherDice = new AnklagerWatcherRandomDice();
            _watcherChoice = new AnklagerWatcherTargetChoice();
            _watcherLook = new AnklagerWatcherLook();
            _watcherTracks = new Dictionary<AnklagerActor, WatcherTrack>();
            _watcherFighting = new HashSet<AnklagerActor>();
            _watcherGone = new List<AnklagerActor>();
            // Perception and candidate buffers start at 8 entries and double when full.
            _watcherNearby = new AnklagerWatcherNearby[WatcherFirstBufferLength];
            _watcherCandidates = new AnklagerWatcherCandidate[WatcherFirstBufferLength];
            _watcherPath = new NavMeshPath();
            // Set before the behaviours are installed; because this method runs only from
            // HostCreateBrain, it is true only on the server.
            _watcherHost = true;
            SetBehaviour(AnklagerState.Dormant, new AnklagerWatcherDormant(this, _watcherDice));
            SetBehaviour(AnklagerState.Observing, new AnklagerWatcherObserving(this, _watcherDice));
            SetBehaviour(AnklagerState.Suspicious, new AnklagerWatcherSuspicious(this, _watcherDice));
            SetBehaviour(AnklagerState.Stalking, new AnklagerWatcherStalking(this, _watcherDice));
            SetBehaviour(AnklagerState.Enraged, new AnklagerWatcherEnraged(this, _watcherDice));
        }

        private void JudgementInstallBehaviours()
        {
            _judgementClock = new AnklagerJudgementClock();
            // The spawn cooldown counts from install time on the Unity clock.
            _judgementClock.StartSpawnCooldown(Time.timeAsDouble);
            SetBehaviour(AnklagerState.Witnessing, new AnklagerJudgementWitnessing(this));
            SetBehaviour(AnklagerState.Protecting, new AnklagerJudgementProtecting(this));
            SetBehaviour(AnklagerState.Judging, new AnklagerJudgementJudging(this));
            SetBehaviour(AnklagerState.Attacking, new AnklagerJudgementAttacking(this));
            SetBehaviour(AnklagerState.Recovering, new AnklagerJudgementRecovering(this));
        }

        private void WitnessUpdate(float dt)
        {
            if (IsServer)
            {
                // The host ticks the shared witness service every frame; without a service nothing
                // happens.
                AnklagerSeams.WitnessService?.HostTick();
            }
        }

        private void WatcherUpdate(float dt)
        {
            // The agent turns the body only on frames where the creature does not face its
            // subject while moving.
            if (_watcherHost && IsServer && agent != null)
            {
                // WatcherApply stamps the frame when it turns to face the subject while moving; on
                // that frame the agent's own rotation is disabled so it does not fight the manual
                // turn.
                agent.updateRotation = _watcherFacingMoveFrame != Time.frameCount;
            }
            // Every machine mirrors the server's outside flag into the base isOutside through
            // SetEnemyOutside, which it calls only when the two differ.
            bool outside = _watcherOutside.Value;
            if (isOutside != outside)
            {
                SetEnemyOutside(outside);
            }
            // Gait runs on every machine, so clients choose walking clips from the motion they
            // see.
            WatcherGait(dt);
            if (!_watcherHost || !IsServer)
            {
                return;
            }
            float now = Time.time;
            // The teleport step runs before the ship guard, which skips its own work while a
            // teleport is running.
            WatcherTeleportStep(now);
            WatcherShipGuard();
            if (now >= _watcherNextPerceive)
            {
                // Perception runs every 0.3 s: at now 10.0 the next pass is due at 10.3.
                _watcherNextPerceive = now + 0.3f;
                WatcherPerceive(now);
            }
            if (now >= _watcherNextTarget)
            {
                // Target choice runs every 0.5 s, reading the tracks the latest perception pass
                // kept.
                _watcherNextTarget = now + 0.5f;
                WatcherChooseTarget(now);
            }
            WatcherGlowStep(dt);
            WatcherSurveyLine(now);
            WatcherWhisperStep(now);
        }

        private void PresentationUpdate(float dt)
        {
            if (_view != null)
            {
                // View failures are logged once and never stop the other parts of the update.
                try { _view.Update(dt); }
                catch (Exception error) { Fault("PresentationView", error); }
            }
            // With several shells only the first live one ticks the shared local effects, so they
            // advance once per frame.
            if (IsServer && Live.Count > 0 && ReferenceEquals(Live[0], this))
            {
                AnklagerLocalEffects.Instance.HostTick(this, Time.time);
            }
        }

        private void FavorUpdate(float dt)
        {
            if (!IsServer)
            {
                return;
            }
            // The favor service is ticked every frame on the host, before the glance timeout is
            // checked.
            AnklagerSeams.FavorService.HostTick();
            // Nothing to do while no glance is running or it has not yet reached its server-time
            // end.
            if (_favorGlance.IsNone || NetworkManager.ServerTime.Time < _favorGlanceUntil)
            {
                return;
            }
            // The look is cleared only if it still points at the glanced player, so a look set
            // since then is kept.
            if (Snapshot.LookAt == _favorGlance)
            {
                HostSetLookAt(AnklagerActor.None);
            }
            _favorGlance = AnklagerActor.None;
        }

        private void PresentationLateUpdate()
        {
            // LateUpdate owns final material/mesh writes after the animator and AI settled.
            if (_view != null)
            {
                _view.LateUpdate(Time.deltaTime);
            }
        }

        private void FavorLateUpdate()
        {
            // Nothing is drawn until a bless has created the beams.
            _favorBeams?.Draw(HeadGlow, Time.time);
        }

        private void WatcherAIInterval()
        {
            if (!inSpecialAnimation)
            {
                // A destination sent by WatcherMoveTo is judged only after the next AI interval
                // clears this flag, unless a special animation is playing.
                _watcherDestinationWaiting = false;
            }
        }

        private void WitnessHit(int force, PlayerControllerB playerWhoHit, int hitID)
        {
            var witness = AnklagerSeams.WitnessService;
            // Hits are ignored on clients, without a witness service, or while the creature is
            // mid-teleport.
            if (!IsServer || witness == null || AnklagerSeams.Watcher.IsTeleporting(this))
            {
                return;
            }
            var attacker = AnklagerActors.From(playerWhoHit);
            // Only an accepted provocation can lead to a queued judgement.
            if (!witness.HostProvoke(this, attacker, force))
            {
                return;
            }
            // A busy or shut-off shell turns the request down inside the brain, and the
            // provocation above stands.
            var brain = Brain;
            // At most one judgement waits in the queue, and none is queued while the creature is
            // already attacking.
            if (brain != null && !brain.HasQueuedJudgement && State != AnklagerState.Attacking)
            {
                brain.QueueJudgement(attacker);
            }
        }

        private void WitnessShutdown()
        {
            // Without a witness service nothing is removed.
            AnklagerSeams.WitnessService?.RemoveWatcher(this);
        }

        private void WatcherShutdown()
        {
            if (_watcherWitness != null)
            {
                // Removes exactly the handlers WatcherNetworkSpawn added, then drops the stored
                // witness.
                _watcherWitness.Harmed -= WatcherOnHarmed;
                _watcherWitness.CrimeCommitted -= WatcherOnCrimeCommitted;
                _watcherWitness.CrimePerceived -= WatcherOnCrimePerceived;
                _watcherWitness.Forgiven -= WatcherOnForgiven;
                _watcherWitness = null;
            }
            // Ends any running teleport phase, and turning _watcherHost off makes WatcherTarget
            // and WatcherSomeoneNearby read empty afterwards.
            WatcherDropTeleport();
            _watcherHost = false;
        }

        private void JudgementShutdown()
        {
            // Releases every player hold this shell applied and drops its strike records by
            // striker id.
            AnklagerJudgementPlayerHold.ReleaseOwnedBy(this);
            AnklagerJudgementService.Strikes.Forget(JudgementStrikerId);
        }

        private void PresentationShutdown()
        {
            // The last live shell resets the shared local effects.
            if (IsServer && Live.Count == 1 && ReferenceEquals(Live[0], this))
            {
                // This works because Shutdown removes the shell from the list only after
                // RaiseShutdown, so the last shell still finds itself alone at index 0.
                AnklagerLocalEffects.Instance.HostReset();
            }
            _view?.Shutdown();
            _view = null;
        }

        private void FavorShutdown()
        {
            _favorBeams?.Destroy();
            _favorBeams = null;
        }

        /// <summary>One failing site logs once, the rest run.</summary>
        internal static void Fault(string site, Exception e)
        {
            // HashSet.Add returns false for a site already recorded, and the set is static and
            // never cleared, so each site logs once per process across all shells.
            if (FaultedSites.Add(site))
            {
                Plugin.Log?.LogError($"[Anklager] {site} failed; later failures there are not logged. {e}");
            }
        }

        /// <summary>
        /// One failing part may not cost the next part its lifecycle.
        /// </summary>
        private void RaiseNetworkSpawn()
        {
            // The witness hook runs before the watcher hook; each has its own try block and fault
            // site.
            try { WitnessNetworkSpawn(); } catch (Exception error) { Fault(nameof(WitnessNetworkSpawn), error); }
            try { WatcherNetworkSpawn(); } catch (Exception error) { Fault(nameof(WatcherNetworkSpawn), error); }
            try { } catch (Exception error) { Fault("JudgementNetworkSpawn", error); }
            try { } catch (Exception error) { Fault("PresentationNetworkSpawn", error); }
            try { } catch (Exception error) { Fault("FavorNetworkSpawn", error); }
        }

        private void RaiseStart()
        {
            try { } catch (Exception error) { Fault("WitnessStart", error); }
            // Watcher start runs before presentation start; they do not depend on each other.
            try { WatcherStart(); } catch (Exception error) { Fault("WatcherStart", error); }
            try { } catch (Exception error) { Fault("JudgementStart", error); }
            try { PresentationStart(); } catch (Exception error) { Fault("PresentationStart", error); }
            try { } catch (Exception error) { Fault("FavorStart", error); }
        }

        private void RaiseInstallBehaviours()
        {
            // The watcher installs before the judgement part; if one throws, its states are left
            // empty and get the stand-still fallback.
            try { WatcherInstallBehaviours(); } catch (Exception error) { Fault("WatcherInstallBehaviours", error); }
            try { JudgementInstallBehaviours(); } catch (Exception error) { Fault("JudgementInstallBehaviours", error); }
        }

        private void RaiseUpdate(float dt)
        {
            // Order per frame: witness service tick, watcher, presentation and then favor, each
            // isolated in its own try block.
            try { WitnessUpdate(dt); } catch (Exception error) { Fault("WitnessUpdate", error); }
            try { WatcherUpdate(dt); } catch (Exception error) { Fault("WatcherUpdate", error); }
            try { } catch (Exception error) { Fault("JudgementUpdate", error); }
            try { PresentationUpdate(dt); } catch (Exception error) { Fault("PresentationUpdate", error); }
            try { FavorUpdate(dt); } catch (Exception error) { Fault("FavorUpdate", error); }
        }

        private void RaiseLateUpdate()
        {
            try { } catch (Exception error) { Fault("WitnessLateUpdate", error); }
            try { } catch (Exception error) { Fault("WatcherLateUpdate", error); }
            try { } catch (Exception error) { Fault("JudgementLateUpdate", error); }
            // Presentation writes come before favor beams in late update.
            try { PresentationLateUpdate(); } catch (Exception error) { Fault("PresentationLateUpdate", error); }
            try { FavorLateUpdate(); } catch (Exception error) { Fault("FavorLateUpdate", error); }
        }

        private void RaiseAIInterval()
        {
            try { } catch (Exception error) { Fault("WitnessAIInterval", error); }
            // Only the watcher does work at the AI interval.
            try { WatcherAIInterval(); } catch (Exception error) { Fault("WatcherAIInterval", error); }
            try { } catch (Exception error) { Fault("JudgementAIInterval", error); }
            try { } catch (Exception error) { Fault("PresentationAIInterval", error); }
            try { } catch (Exception error) { Fault("FavorAIInterval", error); }
        }

        private void RaiseHit(int force, PlayerControllerB playerWhoHit, int hitID)
        {
            // Only the witness part reacts to hits.
            try { WitnessHit(force, playerWhoHit, hitID); } catch (Exception error) { Fault("WitnessHit", error); }
            try { } catch (Exception error) { Fault("WatcherHit", error); }
            try { } catch (Exception error) { Fault("JudgementHit", error); }
            try { } catch (Exception error) { Fault("PresentationHit", error); }
            try { } catch (Exception error) { Fault("FavorHit", error); }
        }

        private void RaiseSnapshotChanged(in AnklagerSnapshot previous, in AnklagerSnapshot current)
        {
            try { } catch (Exception error) { Fault("WitnessSnapshotChanged", error); }
            try { } catch (Exception error) { Fault("WatcherSnapshotChanged", error); }
            try { } catch (Exception error) { Fault("JudgementSnapshotChanged", error); }
            try { } catch (Exception error) { Fault("PresentationSnapshotChanged", error); }
            try { } catch (Exception error) { Fault("FavorSnapshotChanged", error); }
        }

        private void RaiseShutdown()
        {
            // Teardown order: witness removal, watcher unsubscribe, judgement releases,
            // presentation reset and then favor beams.
            try { WitnessShutdown(); } catch (Exception error) { Fault("WitnessShutdown", error); }
            try { WatcherShutdown(); } catch (Exception error) { Fault("WatcherShutdown", error); }
            try { JudgementShutdown(); } catch (Exception error) { Fault("JudgementShutdown", error); }
            try { PresentationShutdown(); } catch (Exception error) { Fault("PresentationShutdown", error); }
            try { FavorShutdown(); } catch (Exception error) { Fault("FavorShutdown", error); }
        }

        internal AnklagerJudgementClock JudgementClock => _judgementClock;
        /// <summary>
        /// Both are set and read by the judgement behaviours.
        /// </summary>
        internal AnklagerBlastTimes JudgementLastBlast { get; set; }
        internal double JudgementFiredAt { get; set; }

        /// <summary>
        /// False without a clock, which is the case on clients and before install.
        /// </summary>
        internal bool JudgementBlastReady =>
            _judgementClock != null && _judgementClock.BlastReady(Time.timeAsDouble);

        /// <summary>
        /// 1 without a clock, so speeds stay unscaled off the host.
        /// </summary>
        internal float JudgementSpeedFactor =>
            _judgementClock == null ? 1f : _judgementClock.SpeedFactor(Time.timeAsDouble);

        /// <summary>One Anklager, one scope: a strike closes any kill window it opened.</summary>
        private ulong JudgementStrikerId => (ulong)GetInstanceID();

        internal static void JudgementOnCrimePerceived(AnklagerAI anklager, AnklagerCrime crime)
        {
            try
            {
                // Static entry point for the witness service: a missing shell is skipped, and any
                // failure is logged once.
                if (anklager != null)
                {
                    anklager.JudgementReact(in crime);
                }
            }
            catch (Exception error) { Fault(nameof(JudgementOnCrimePerceived), error); }
        }

        internal static AnklagerBlastTimes JudgementBlastTimes(AnklagerBlastKind kind)
        {
            // Config is read on each call, so a changed setting takes effect at the next blast.
            var cfg = Plugin.ModConfig;
            return new AnklagerBlastTimes(
                kind,
                cfg.JudgementChargeSeconds.Value,
                cfg.JudgementEscapeSeconds.Value,
                cfg.BlastCooldownSeconds.Value,
                cfg.EnragedDamageMultiplier.Value,
                cfg.JudgementDamageMultiplier.Value);
        }

        internal float JudgementSpeed(bool hunting)
        {
            var cfg = Plugin.ModConfig;
            // Example: enraged speed 5, speed factor 1.2 and clock factor 0.5 give 5 × 1.2 × 0.5 =
            // 3.
            return (hunting ? cfg.SpeedEnraged.Value : cfg.SpeedStalking.Value)
                * cfg.SpeedFactor.Value * JudgementSpeedFactor;
        }

        internal float JudgementTurnTowards(Vector3 point, float degreesPerSecond, float dt)
        {
            var to = point - transform.position;
            // Only the horizontal direction counts; a point closer than 0.01 m across the ground
            // has no usable yaw and returns a gap of 0.
            if (to.x * to.x + to.z * to.z < 0.0001f)
            {
                return 0f;
            }
            var eulers = transform.eulerAngles;
            float targetYaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
            if (!AnklagerSeams.Watcher.IsTeleporting(this))
            {
                // Turns yaw only, by at most degreesPerSecond × dt. While teleporting the body
                // does not turn, but the remaining gap is still reported.
                eulers.y = Mathf.MoveTowardsAngle(eulers.y, targetYaw, degreesPerSecond * dt);
                transform.eulerAngles = eulers;
            }
            // Returns the gap left after the turn: yaw 0, target 90, 160 degrees per second and dt
            // 0.25 turn 40 degrees and return 50.
            return Mathf.Abs(Mathf.DeltaAngle(eulers.y, targetYaw));
        }

        internal bool JudgementMoveTowards(Vector3 point, float speed, float toleranceMetres)
        {
            // A teleport in progress stops movement and reports failure to the caller.
            if (AnklagerSeams.Watcher.IsTeleporting(this))
            {
                HostStop();
                return false;
            }
            if (!IsServer || agent == null || !agent.isActiveAndEnabled || !agent.isOnNavMesh)
            {
                return false;
            }
            // TryDestination snaps the wanted point into a reachable goal; when it cannot, the
            // agent stops and the caller is told.
            if (!AnklagerJudgementMoves.TryDestination(
                    this,
                    transform.position,
                    point,
                    toleranceMetres,
                    out var snapped))
            {
                HostStop();
                return false;
            }
            agent.isStopped = false;
            agent.speed = speed;
            // The same destination is not sent again while the point has barely moved.
            if (moveTowardsDestination && destination == _judgementDestinationSent
                && (snapped - _judgementPointSent).sqrMagnitude <= WatcherArriveSlack)
            {
                // WatcherArriveSlack is compared with a squared length here, so a point that moved
                // less than 0.5 m counts as unchanged, as long as the agent still heads to the
                // destination last sent.
                return true;
            }
            SetDestinationToPosition(snapped, checkForPath: false);
            _judgementPointSent = snapped;
            // The agent's destination is read back after the send, so the skip test above compares
            // against what the base actually stored.
            _judgementDestinationSent = destination;
            return true;
        }

        /// <summary>
        /// Judgement code uses these members to keep goals off the ship and to measure squared
        /// distance.
        /// </summary>
        Vector3 IAnklagerJudgementGround<Vector3>.OutsideShip(Vector3 goal) =>
            AnklagerSeams.Watcher.OutsideShip(this, goal);

        float IAnklagerJudgementGround<Vector3>.SqrDistance(Vector3 a, Vector3 b) => (a - b).sqrMagnitude;

        internal bool HostJudgementTryRebuke(AnklagerActor actor)
        {
            // The tests short-circuit in order, so the rebuke cooldown in TryStartRebuke is only
            // spent once the actor is present and has points.
            if (!IsServer || _judgementClock == null
                || !AnklagerActors.IsPresent(actor)
                || !AnklagerActors.TryGetPoints(actor, out _, out _, out var feet)
                || !_judgementClock.TryStartRebuke(Time.timeAsDouble))
            {
                return false;
            }
            AnklagerSeams.Ledger.NoteRebuke(this, actor);
            // Faces the actor's feet at once (see FaceAtOnceDegrees).
            JudgementTurnTowards(feet, FaceAtOnceDegrees, 1f);
            // Falls back to the body position when the head glow bone is missing.
            var head = HeadGlow != null ? HeadGlow.position : transform.position;
            HostPlaySound(AnklagerSound.Rebuke, 1f, 1f);
            HostBurst(AnklagerBurst.Rebuke, head, 1f);
            HostRaiseGlow(RebukeGlow);
            // Flash and guilt are player-only effects; the hold below applies to players and
            // creatures alike.
            if (actor.IsPlayer)
            {
                HostFlash(AnklagerActors.Player(actor), RebukeFlash, ring: false);
                AnklagerSeams.LocalEffects.HostSpikeGuilt(actor, RebukeGuilt, RebukeGuiltSeconds);
            }
            HostJudgementFreeze(actor, RebukeFreezeSeconds, RebukeSlowFactor, RebukeSlowSeconds);
            return true;
        }

        internal void HostJudgementFreeze(AnklagerActor actor, float freezeSeconds, float slowFactor, float slowSeconds)
        {
            if (!IsServer || !IsSpawned)
            {
                return;
            }
            // Players get a hold RPC sent only to their owner; dead or uncontrolled players get
            // nothing.
            if (actor.IsPlayer)
            {
                var player = AnklagerActors.Player(actor);
                if (player != null && player.isPlayerControlled && !player.isPlayerDead)
                {
                    JudgementHoldClientRpc(player.playerClientId, freezeSeconds, slowFactor, slowSeconds,
                        ObnoTec.Shared.VictimRpc.TargetOwner(player));
                }
                return;
            }
            var monster = AnklagerActors.Enemy(actor);
            // A living creature is stunned for the freeze time on every client instead; the slow
            // settings apply only to players.
            if (monster != null && !monster.isEnemyDead)
            {
                JudgementStunEnemyClientRpc(monster.NetworkObjectId, freezeSeconds);
            }
        }

        internal void HostJudgementUnfreeze(AnklagerActor actor)
        {
            var player = AnklagerActors.Player(actor);
            // Sent only to the player's owner, and only for a living, controlled player.
            if (IsServer && IsSpawned && player != null && player.isPlayerControlled && !player.isPlayerDead)
            {
                JudgementUnfreezeClientRpc(player.playerClientId, ObnoTec.Shared.VictimRpc.TargetOwner(player));
            }
        }

        /// <summary>
        /// One blast in two passes: every player within flash reach is flashed and possibly hit,
        /// then creatures that are the target or known guilty are collected and then killed,
        /// removed or damaged.
        /// </summary>
        internal void HostJudgementFire(AnklagerActor target, in AnklagerBlastTimes times)
        {
            var head = HeadGlow;
            // No blast without a server, a spawned shell and the head glow, whose position is the
            // blast centre.
            if (!IsServer || !IsSpawned || head == null)
            {
                return;
            }
            var centre = head.position;
            var cfg = Plugin.ModConfig;
            // Config is read once, so every victim of this blast uses the same values.
            float range = cfg.BlastRange.Value;
            bool oneHitKill = cfg.OneHitKill.Value;
            float damage = cfg.BlastDamage.Value;
            double now = Time.timeAsDouble;
            var strikes = AnklagerJudgementService.Strikes;
            ulong striker = JudgementStrikerId;

            // The burst and sound play even when nobody is hit.
            HostBurst(AnklagerBurst.Blast, centre, times.BurstScale);
            HostPlaySound(AnklagerSound.Blast, 1f, times.BlastPitch);

            var players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            for (int index = 0; players != null && index < players.Length; index++)
            {
                var player = players[index];
                var actor = AnklagerActors.From(player);
                if (!AnklagerActors.IsPresent(actor)
                    || !AnklagerActors.TryGetPoints(actor, out var eyes, out var body, out _))
                {
                    continue;
                }
                float distance = Vector3.Distance(centre, eyes);
                // Players beyond the flash share of the blast range are skipped entirely, without
                // a flash.
                if (distance > range * AnklagerJudgementRules.FlashReachShare)
                {
                    continue;
                }
                float exposure = AnklagerSeams.Judgement.Exposure(this, actor);
                // Exposure 0 means no flash and no hit.
                if (exposure <= 0f)
                {
                    continue;
                }
                var gaze = player.gameplayCamera != null ? player.gameplayCamera.transform.forward : player.transform.forward;
                var toHead = centre - eyes;
                // Dot of the player's gaze with the unit direction to the head: 1 when looking
                // straight at it, 0 when side-on, -1 when facing away.
                float directness = Vector3.Dot(gaze, toHead.normalized);
                HostFlash(player, AnklagerJudgementRules.FlashStrength(directness, distance, range, exposure, times.FlashFactor),
                    ring: actor == target);
                // The target and known-guilty flags go into the hit rule together with distance,
                // range and exposure.
                if (!AnklagerJudgementRules.IsHit(actor == target, AnklagerSeams.Ledger.IsKnownGuilty(this, actor), distance, range, exposure))
                {
                    continue;
                }
                // A one-hit kill sends KillOutright (-1); otherwise damage is scaled by distance,
                // range and exposure and then turned into a player damage value.
                int amount = oneHitKill
                    ? KillOutright
                    : AnklagerJudgementRules.PlayerDamage(AnklagerJudgementRules.Damage(damage, times.DamageMultiplier, distance, range, exposure));
                // A zero amount records no strike and sends nothing.
                if (amount == 0)
                {
                    continue;
                }
                try
                {
                    // The strike is recorded before the RPC; a failure for one player is logged
                    // once and the loop goes on to the next.
                    strikes.Record(actor, striker, now);
                    ulong slot = player.playerClientId;
                    // The push points from the head to the player's eyes at BodyPushSpeed, and the
                    // receiving client clamps it again.
                    var push = (eyes - centre).normalized * BodyPushSpeed;
                    JudgementStrikePlayerClientRpc(slot, amount, push,
                        ObnoTec.Shared.VictimRpc.TargetOwner(player));
                }
                catch (Exception error)
                {
                    Fault("JudgementStrikePlayer", error);
                    continue;
                }
            }

            var manager = RoundManager.Instance;
            if (manager == null)
            {
                // With no round manager the creature pass is skipped.
                return;
            }
            try
            {
                // Pass one measures everything and removes nothing: the kill path below can
                // shorten `SpawnedEnemies`, so the candidates are collected first.
                var spawned = manager.SpawnedEnemies;
                for (int index = 0; index < spawned.Count; index++)
                {
                    var monster = spawned[index];
                    var actor = AnklagerActors.From(monster);
                    if (actor.IsNone || monster.isEnemyDead || !AnklagerJudgementService.CanBeJudged(monster))
                    {
                        continue;
                    }
                    // Creatures are hit only as the target or when the ledger already knows them
                    // as guilty.
                    var hits = actor == target || AnklagerSeams.Ledger.IsKnownGuilty(this, actor);
                    if (!hits
                        || !AnklagerActors.TryGetPoints(actor, out var enemyEyes, out var enemyCentre, out _))
                    {
                        continue;
                    }
                    float distance = Vector3.Distance(centre, enemyEyes);
                    // Creatures use the full range, while players are cut at the flash share of
                    // it.
                    if (distance > range)
                    {
                        continue;
                    }
                    float exposure = AnklagerSeams.Judgement.Exposure(this, actor);
                    // Both flags are passed as true because only the target or guilty creatures
                    // reach this test.
                    if (!AnklagerJudgementRules.IsHit(true, true, distance, range, exposure))
                    {
                        continue;
                    }
                    // The measured distance, exposure and centre are kept, so the second pass does
                    // not measure again.
                    JudgementEnemyHits.Add(new JudgementEnemyHit(monster, actor, distance, exposure, enemyCentre));
                }

                // Read once for the whole pass.
                bool removeUnkillable = cfg.RemoveUnkillableEnemies.Value;
                for (int index = 0; index < JudgementEnemyHits.Count; index++)
                {
                    var hit = JudgementEnemyHits[index];
                    var monster = hit.Enemy;
                    // A creature killed earlier in this pass, or destroyed, is skipped.
                    if (monster == null || monster.isEnemyDead)
                    {
                        continue;
                    }
                    try
                    {
                        // The fate depends on the one-hit setting, whether the type can die or be
                        // destroyed, its removal class and the remove-unkillable setting.
                        switch (AnklagerJudgementRules.EnemyFate(oneHitKill, monster.enemyType.canDie,
                            monster.enemyType.canBeDestroyed, AnklagerJudgementService.Removal(monster), removeUnkillable))
                        {
                            case AnklagerEnemyFate.Killed:
                                strikes.Record(hit.Actor, striker, now);
                                // A killed creature keeps its body; remove false.
                                HostJudgementKillEnemy(monster, remove: false);
                                break;
                            case AnklagerEnemyFate.Removed:
                                strikes.Record(hit.Actor, striker, now);
                                HostJudgementKillEnemy(monster, remove: true);
                                // A removed creature also gets a death burst at its centre.
                                HostBurst(AnklagerBurst.Death, hit.Centre, 1f);
                                break;
                            case AnklagerEnemyFate.Damaged:
                                int force = AnklagerJudgementRules.EnemyForce(
                                    AnklagerJudgementRules.Damage(damage, times.DamageMultiplier, hit.Distance, range, hit.Exposure));
                                // Only a positive force records a strike and hits the creature,
                                // pushing it away from the head.
                                if (force > 0)
                                {
                                    strikes.Record(hit.Actor, striker, now);
                                    monster.HitEnemyOnLocalClient(force, (hit.Centre - centre).normalized,
                                        playerWhoHit: null, playHitSFX: true, hitID: -1);
                                }
                                break;
                        }
                    }
                    catch (Exception error)
                    {
                        Fault("JudgementStrikeEnemy", error);
                    }
                }
            }
            finally
            {
                // Clears the static list even after a throw, so the next blast from any shell
                // starts empty.
                JudgementEnemyHits.Clear();
            }
        }

        /// <summary>
        /// Static, shared by every shell on this machine, and emptied at the end of each blast.
        /// </summary>
        private static readonly List<JudgementEnemyHit> JudgementEnemyHits = new List<JudgementEnemyHit>();

        private void HostJudgementKillEnemy(EnemyAI enemy, bool remove)
        {
            // A creature that cannot be destroyed is only removed when the removal is audited.
            if (remove && !enemy.enemyType.canBeDestroyed)
            {
                // Only a removal classed as Audited may take out a creature that cannot be
                // destroyed; any other class leaves it untouched.
                if (AnklagerJudgementService.Removal(enemy) != AnklagerEnemyRemoval.Audited)
                {
                    return;
                }
                // A haunting girl first ends her haunt on the haunted player's machine.
                if (enemy is DressGirlAI haunter && haunter.hauntingPlayer != null)
                {
                    JudgementEndHauntClientRpc(
                        haunter.hauntingPlayer.playerClientId, enemy.NetworkObjectId,
                        ObnoTec.Shared.VictimRpc.TargetOwner(haunter.hauntingPlayer));
                }
                // Only a spawned network object is despawned, with destroy set to true.
                if (enemy.NetworkObject != null && enemy.NetworkObject.IsSpawned)
                {
                    enemy.NetworkObject.Despawn(true);
                }
                return;
            }
            // The owner of the creature kills it.
            if (enemy.IsOwner)
            {
                // The host owns this creature, so it is killed here at once.
                enemy.KillEnemyOnOwnerClient(remove);
                return;
            }
            // Reused one-element target array, filled just before each send so the RPC reaches
            // only the creature's owner.
            JudgementSingleTarget[0] = enemy.OwnerClientId;
            JudgementKillEnemyClientRpc(enemy.NetworkObjectId, remove,
                new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = JudgementSingleTarget } });
        }

        private static readonly ulong[] JudgementSingleTarget = new ulong[1];

        private void JudgementReact(in AnklagerCrime crime)
        {
            // Reacts only on a server shell that has a brain and a clock, and only to a crime with
            // a known offender.
            if (!IsServer || _brain == null || _judgementClock == null || crime.Offender.IsNone)
            {
                return;
            }
            double now = Time.timeAsDouble;
            // The rule weighs the crime kind, whether it was seen, repeats, a favored victim, a
            // busy brain, a queued witness, the per-offender protect cooldown, the offender's
            // stage and a present victim.
            var choice = AnklagerJudgementRules.ChooseReaction(crime.Kind,
                crime.Perception == AnklagerPerception.Seen, crime.Repeat,
                crime.VictimFavored, AnklagerJudgementRules.IsBusy(_brain.State),
                _brain.HasQueuedWitness, _judgementClock.ProtectReady(crime.Offender, now),
                AnklagerSeams.Ledger.Stage(this, crime.Offender), AnklagerActors.IsPresent(crime.Victim));
            switch (choice)
            {
                case AnklagerReactionChoice.GraveWitness:
                {
                    // A grave crime queues a grave witness reaction.
                    var reaction = new AnklagerReaction(crime.Offender, crime.Victim, grave: true);
                    _brain.QueueWitness(in reaction);
                    break;
                }
                case AnklagerReactionChoice.Protect:
                {
                    var reaction = new AnklagerReaction(crime.Offender, crime.Victim, grave: false);
                    _brain.QueueProtect(in reaction);
                    // Protecting starts the offender's own cooldown, which ProtectReady checks for
                    // the next crime.
                    _judgementClock.StartProtectCooldown(crime.Offender, now);
                    break;
                }
                case AnklagerReactionChoice.LightNotice:
                {
                    // A light notice queues a non-grave witness reaction; any other choice does
                    // nothing.
                    var reaction = new AnklagerReaction(crime.Offender, crime.Victim, grave: false);
                    _brain.QueueWitness(in reaction);
                    break;
                }
            }
        }

        /// <summary>
        /// A present, living creature that is not another Anklager.
        /// </summary>
        private static EnemyAI JudgementLivingEnemy(ulong enemyId)
        {
            var enemy = AnklagerActors.Enemy(AnklagerActor.Enemy(enemyId));
            // Missing, dead or Anklager creatures all resolve to null, so kills and stuns never
            // reach another shell.
            return enemy == null || enemy is AnklagerAI || enemy.isEnemyDead ? null : enemy;
        }

        [ClientRpc]
        private void JudgementHoldClientRpc(ulong slot, float freezeSeconds, float slowFactor, float slowSeconds,
            ClientRpcParams rpcParams = default)
        {
            var player = ObnoTec.Shared.VictimRpc.LocalVictimFromSlot(slot);
            // A shell that has shut down applies no new hold.
            if (player == null || player.isPlayerDead || _shutDown)
            {
                return;
            }
            // Sanitised at the boundary: a negative or non-finite value must not invert the
            // movement of the client that reads it.
            AnklagerJudgementPlayerHold.Apply(
                this,
                player,
                AnklagerSnapshot.Sane(freezeSeconds, 0f, MaxFreezeSeconds),
                AnklagerSnapshot.Sane(slowFactor, 0f, 1f),
                AnklagerSnapshot.Sane(slowSeconds, 0f, MaxSlowSeconds));
        }

        [ClientRpc]
        private void JudgementUnfreezeClientRpc(ulong slot, ClientRpcParams rpcParams = default)
        {
            var player = ObnoTec.Shared.VictimRpc.LocalVictimFromSlot(slot);
            if (player != null)
            {
                // Unfreezes the player only when the slot resolves to a player on this machine.
                AnklagerJudgementPlayerHold.Unfreeze(this, player);
            }
        }

        [ClientRpc]
        private void JudgementStrikePlayerClientRpc(ulong slot, int damage, Vector3 push,
            ClientRpcParams rpcParams = default)
        {
            var player = ObnoTec.Shared.VictimRpc.LocalVictimFromSlot(slot);
            if (player == null || player.isPlayerDead || !player.isPlayerControlled)
            {
                return;
            }
            // The push is clamped again here, so a received vector never exceeds BodyPushSpeed.
            push = Vector3.ClampMagnitude(push, BodyPushSpeed);
            // Any negative damage kills: the player's hold is released first, then the player dies
            // burning with a body.
            if (damage < 0)
            {
                AnklagerJudgementPlayerHold.Release(player);
                player.KillPlayer(push, spawnBody: true, CauseOfDeath.Burning, BurntBody);
                return;
            }
            // Positive damage hurts the player with a burning cause and the push; zero does
            // nothing.
            if (damage > 0)
            {
                player.DamagePlayer(damage, hasDamageSFX: true, callRPC: true, CauseOfDeath.Burning, BurntBody,
                    fallDamage: false, push);
            }
        }

        [ClientRpc]
        private void JudgementKillEnemyClientRpc(ulong enemyId, bool remove, ClientRpcParams rpcParams = default)
        {
            var enemy = JudgementLivingEnemy(enemyId);
            if (enemy == null)
            {
                return;
            }
            try
            {
                // The owner kills directly; a machine that is not the owner asks the server, and
                // removes when asked to or when the type destroys on death.
                if (enemy.IsOwner)
                {
                    enemy.KillEnemyOnOwnerClient(remove);
                }
                else
                {
                    enemy.KillEnemyServerRpc(remove || (enemy.enemyType != null && enemy.enemyType.destroyOnDeath));
                }
            }
            catch (Exception error)
            {
                Fault("JudgementKillEnemy", error);
            }
        }

        [ClientRpc]
        private void JudgementEndHauntClientRpc(ulong slot, ulong girlId, ClientRpcParams rpcParams = default)
        {
            // Only the machine holding the haunted player's slot acts on this message.
            if (ObnoTec.Shared.VictimRpc.LocalVictimFromSlot(slot) == null)
            {
                return;
            }
            try
            {
                if (AnklagerActors.Enemy(AnklagerActor.Enemy(girlId)) is DressGirlAI girl)
                {
                    // Disables the girl's component on this machine.
                    girl.enabled = false;
                }
                var sounds = SoundManager.Instance;
                // The mixer switches back to diegetic only while the haunt snapshot id is active.
                if (sounds != null && sounds.currentMixerSnapshotID == HauntMixerSnapshot)
                {
                    sounds.SetDiageticMixerSnapshot();
                }
            }
            catch (Exception error)
            {
                Fault("JudgementEndHaunt", error);
            }
        }

        [ClientRpc]
        private void JudgementStunEnemyClientRpc(ulong enemyId, float seconds)
        {
            var enemy = JudgementLivingEnemy(enemyId);
            if (enemy == null)
            {
                return;
            }
            // The stun length is clamped to 0..MaxFreezeSeconds on arrival.
            try { enemy.SetEnemyStunned(true, AnklagerSnapshot.Sane(seconds, 0f, MaxFreezeSeconds)); }
            catch (Exception error) { Fault("JudgementStunEnemy", error); }
        }

        /// <summary>Plays a sound through the local view.</summary>
        internal void PresentationPlaySound(AnklagerSound sound, float volume, float pitch)
        {
            if (_view != null)
            {
                // Without a view the sound is skipped.
                _view.PlaySound(sound, volume, pitch);
            }
        }

        /// <summary>
        /// The host's effect pushes: they play on every client.
        /// </summary>
        internal void HostPlaySound(AnklagerSound sound, float volume = 1f, float pitch = 1f)
        {
            if (IsServer && _live)
            {
                // Only a live server shell sends; the sound travels as a byte and each client
                // checks its range.
                PlaySoundClientRpc((byte)sound, volume, pitch);
            }
        }

        internal void HostBurst(AnklagerBurst kind, Vector3 position, float scale = 1f)
        {
            if (IsServer && _live)
            {
                // Same gate as HostPlaySound; the scale is clamped on arrival.
                BurstClientRpc((byte)kind, position, scale);
            }
        }

        /// <summary>Targeted effect push: a real, living, controlled player who is not the
        /// host's dummy.</summary>
        internal void HostFlash(PlayerControllerB player, float strength, bool ring)
        {
            // Nothing is sent unless HostMaySendTo accepts the player.
            if (!HostMaySendTo(player))
            {
                return;
            }
            FlashClientRpc(player.playerClientId, strength, ring,
                ObnoTec.Shared.VictimRpc.TargetOwner(player));
        }

        /// <summary>Host-side gate for the guilt push.</summary>
        internal void HostSendGuilt(PlayerControllerB player, in AnklagerGuiltState state)
        {
            if (!HostMaySendTo(player))
            {
                return;
            }
            // Stages travel as bytes and are rejected on arrival when above 4.
            GuiltClientRpc(player.playerClientId, state.Intensity, (byte)state.Stage,
                (byte)state.KnownStage, state.Judgement, state.Paralysed,
                ObnoTec.Shared.VictimRpc.TargetOwner(player));
        }

        private bool HostMaySendTo(PlayerControllerB player)
        {
            // Needs a spawned server shell and a living, controlled player who is not the host's
            // dummy.
            return IsServer && IsSpawned && player != null && player.isPlayerControlled
                && !player.isPlayerDead && !ObnoTec.Shared.VictimRpc.IsHostDummy(player);
        }

        /// <summary>
        /// The local player, but only when they are in the named slot: a stale packet for a
        /// seat the local player no longer holds is not applied to them.
        /// </summary>
        private static PlayerControllerB LocalPlayerInSlot(ulong slot)
        {
            var manager = GameNetworkManager.Instance;
            var local = manager != null ? manager.localPlayerController : null;
            // A dead local player also resolves to null, so flashes and guilt do not apply after
            // death.
            return local != null && local.playerClientId == slot && !local.isPlayerDead ? local : null;
        }

        [ClientRpc]
        private void PlaySoundClientRpc(byte sound, float volume, float pitch)
        {
            // Ignored before going live and for sound ids at or above SoundCount; volume and pitch
            // are clamped.
            if (!_live || sound >= AnklagerAssetNames.SoundCount)
            {
                return;
            }
            try
            {
                AnklagerSeams.LocalEffects.ReceiveSound(
                    this,
                    (AnklagerSound)sound,
                    AnklagerSnapshot.Sane(volume, 0f, 1f),
                    AnklagerSnapshot.Sane(pitch, MinPitch, MaxPitch));
            }
            catch (Exception error)
            {
                Fault("ReceiveSound", error);
            }
        }

        [ClientRpc]
        private void BurstClientRpc(byte kind, Vector3 position, float scale)
        {
            // Only burst kinds 0 to 4 are accepted; the scale is clamped to 0..MaxBurstScale.
            if (!_live || kind > 4)
            {
                return;
            }
            try
            {
                AnklagerSeams.LocalEffects.ReceiveBurst(
                    (AnklagerBurst)kind,
                    position,
                    AnklagerSnapshot.Sane(scale, 0f, MaxBurstScale));
            }
            catch (Exception error)
            {
                Fault("ReceiveBurst", error);
            }
        }

        [ClientRpc]
        private void FlashClientRpc(ulong slot, float strength, bool ring, ClientRpcParams rpcParams = default)
        {
            if (LocalPlayerInSlot(slot) == null)
            {
                return;
            }
            // The strength is clamped to 0..1 on arrival.
            try { AnklagerSeams.LocalEffects.ReceiveFlash(AnklagerSnapshot.Sane(strength, 0f, 1f), ring); }
            catch (Exception error) { Fault("ReceiveFlash", error); }
        }

        [ClientRpc]
        private void GuiltClientRpc(ulong slot, float intensity, byte stage, byte knownStage, float judgement,
            bool paralysed, ClientRpcParams rpcParams = default)
        {
            // Both stages must lie in 0..4; intensity and judgement are clamped to 0..1 below.
            if (LocalPlayerInSlot(slot) == null || stage > 4 || knownStage > 4)
            {
                return;
            }
            try
            {
                var state = new AnklagerGuiltState(
                    AnklagerSnapshot.Sane(intensity, 0f, 1f),
                    (AnklagerStage)stage,
                    (AnklagerStage)knownStage,
                    AnklagerSnapshot.Sane(judgement, 0f, 1f),
                    paralysed);
                AnklagerSeams.LocalEffects.ReceiveGuilt(in state);
            }
            catch (Exception error)
            {
                Fault("ReceiveGuilt", error);
            }
        }

        /// <summary>
        /// Written only by the server and read by everyone; clients learn the creature's whole
        /// visible state from this one value.
        /// </summary>
        private readonly NetworkVariable<AnklagerSnapshot> _snapshot = new NetworkVariable<AnklagerSnapshot>(
            AnklagerSnapshot.Initial, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        /// <summary>
        /// The last value this machine acted on, compared with the live value by ShowSnapshot.
        /// </summary>
        private AnklagerSnapshot _shown = AnklagerSnapshot.Initial;
        /// <summary>
        /// Entry count at which a behaviour last set the eye; -1 matches no entry count of zero or
        /// more.
        /// </summary>
        private int _eyeModeSetAtEntry = -1;

        /// <summary>
        /// Sites that already logged a failure; each logs once.
        /// </summary>
        private static readonly HashSet<string> FaultedSites = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Checked every frame at the top of Update.
        /// </summary>
        private readonly ObnoTec.Shared.ServerOwnershipGuard _ownership = new ObnoTec.Shared.ServerOwnershipGuard();
        internal AnklagerSnapshot Snapshot => _snapshot.Value;
        internal AnklagerState State => _snapshot.Value.State;
        internal AnklagerStage Stage => _snapshot.Value.Stage;
        internal AnklagerActor Accused => _snapshot.Value.Accused;

        /// <summary>
        /// The visible build-up, in 0..1 from the server clock every machine shares. A shell
        /// off a network reads no charge at all.
        /// </summary>
        internal float ChargeProgress
        {
            get
            {
                if (!IsSpawned)
                {
                    return 0f;
                }
                // Progress is computed from the shared server time, so every machine shows the
                // same build-up.
                return _snapshot.Value.ChargeProgress(NetworkManager.ServerTime.Time);
            }
        }

        internal void HostSetEyeMode(AnklagerEyeMode mode)
        {
            if (_brain != null)
            {
                // Records the current entry, which HostThink reads so it does not override this
                // eye mode with the state default.
                _eyeModeSetAtEntry = _brain.Entries;
            }
            var update = _snapshot.Value;
            update.EyeMode = mode;
            HostWrite(in update);
        }

        internal void HostPlayClip(AnklagerClip clip, float speed = 1f)
        {
            var update = _snapshot.Value;
            update.Clip = clip;
            // Clip speed is clamped to 0..MaxClipSpeed before it is written.
            update.ClipSpeed = AnklagerSnapshot.Sane(speed, 0f, AnklagerSnapshot.MaxClipSpeed);
            HostWrite(in update);
        }

        internal void HostSetGlow(float glow)
        {
            AnklagerSnapshot update = _snapshot.Value;
            // Held to a hundredth so a glow change does not cross the wire every frame on a
            // value no visual can tell apart.
            update.Glow = Mathf.Round(AnklagerSnapshot.Sane(glow, 0f, 1f) * 100f) / 100f;
            // Example: 0.456 becomes 45.6, rounds to 46, and is written as 0.46.
            HostWrite(in update);
        }

        internal void HostRaiseGlow(float minimum)
        {
            // Only raises: a glow already at or above the minimum is left as it is.
            if (_snapshot.Value.Glow < minimum)
            {
                HostSetGlow(minimum);
            }
        }

        internal void HostSetFade(float fade)
        {
            var update = _snapshot.Value;
            // Fade is clamped to 0..1; the teleport writes 0 and then 1.
            update.Fade = AnklagerSnapshot.Sane(fade, 0f, 1f);
            HostWrite(in update);
        }

        internal void HostSetLookAt(AnklagerActor actor)
        {
            var update = _snapshot.Value;
            update.LookAt = actor;
            HostWrite(in update);
        }

        internal void HostStartCharge(float seconds)
        {
            if (!IsServer || !IsSpawned)
            {
                return;
            }
            var update = _snapshot.Value;
            // The start is stamped with server time, which is what ChargeProgress measures against
            // on every machine.
            update.ChargeStart = NetworkManager.ServerTime.Time;
            update.ChargeLength = AnklagerSnapshot.Sane(seconds, 0f, AnklagerSnapshot.MaxChargeSeconds);
            HostWrite(in update);
        }

        internal void HostEndCharge()
        {
            var update = _snapshot.Value;
            // A zero start and length end the charge.
            update.ChargeStart = 0;
            update.ChargeLength = 0f;
            HostWrite(in update);
        }

        /// <summary>One crossfade per clip change, so every client plays the same clip in the same order.</summary>
        internal void ShowClip(AnklagerClip clip, float speed)
        {
            string name = AnklagerAssetNames.StateName(clip);
            // No animator or no mapped state name means nothing is shown.
            if (creatureAnimator == null || name == null)
            {
                return;
            }
            // Speed applies on every call, so a speed-only change takes effect without a new
            // crossfade.
            creatureAnimator.speed = speed;
            if (clip != _shownClip)
            {
                _shownClip = clip;
                // Crossfades in 0.15 seconds only when the clip changes.
                creatureAnimator.CrossFadeInFixedTime(name, ClipFadeSeconds);
            }
        }

        private void HostWrite(in AnklagerSnapshot next)
        {
            // Every host write funnels through here: ignored off the server or before spawn.
            if (!IsServer || !IsSpawned)
            {
                return;
            }
            // An equal value is not written, so unchanged frames send nothing.
            if (!next.Equals(_snapshot.Value))
            {
                _snapshot.Value = next;
            }
        }

        private void ShowSnapshot()
        {
            var snapshot = _snapshot.Value;
            // Nothing changed since the last frame this machine showed.
            if (snapshot.Equals(_shown))
            {
                return;
            }
            var previous = _shown;
            _shown = snapshot;

            // Locomotion is left to WatcherGait; any other clip is replayed when its clip or speed
            // changed.
            if (snapshot.Clip != AnklagerClip.Locomotion && (snapshot.Clip != previous.Clip || snapshot.ClipSpeed != previous.ClipSpeed))
            {
                ShowClip(snapshot.Clip, snapshot.ClipSpeed);
            }
            // Parts receive both the old and the new value of the change.
            RaiseSnapshotChanged(in previous, in snapshot);
        }

        /// <summary>Whether this shell runs the host's watcher.</summary>
        internal bool WatcherHosting => _watcherHost;

        /// <summary>Who the host's live target selector has picked; None off the host.</summary>
        internal AnklagerActor WatcherTarget
        {
            get
            {
                // Reads None off the host, and also after shutdown, when _watcherHost is cleared.
                return _watcherHost ? _watcherChoice.Target : AnklagerActor.None;
            }
        }

        internal bool WatcherSomeoneNearby => _watcherHost && _watcherSomeoneNearby;
        internal Vector3 WatcherInvestigatePoint { get; private set; }

        /// <summary>LookAt goes down only when the watched actor changes.</summary>
        internal void WatcherWriteLook(AnklagerActor actor)
        {
            // Skipped when the actor is the same and the snapshot still has a look, or when both
            // are None. If something else cleared the look, such as HostThink dropping an absent
            // actor, the same actor is written again.
            if (actor == _watcherLookWritten && (!Snapshot.LookAt.IsNone || actor.IsNone))
            {
                return;
            }
            _watcherLookWritten = actor;
            HostSetLookAt(actor);
        }

        internal bool WatcherTakeHeardScene(float now)
        {
            // Takes a pending crime position, if any, as the investigate point.
            if (!_watcherHeard.Take(now, out float x, out float y, out float z))
            {
                return false;
            }
            WatcherInvestigatePoint = new Vector3(x, y, z);
            if (Plugin.ModConfig.DebugLogs.Value)
            {
                Plugin.Log.LogInfo($"[Anklager] Heard a crime at {WatcherInvestigatePoint}; it goes to look.");
            }
            return true;
        }

        internal AnklagerActor WatcherPickObserved(float now)
        {
            var cfg = Plugin.ModConfig;
            // Picks among this pass's nearby actors, within detection range and with creatures
            // only when enabled.
            return _watcherLook.PickObserved(now, _watcherNearby, _watcherNearbyCount,
                cfg.DetectionRange.Value, cfg.ObserveCreatures.Value, _watcherDice);
        }

        internal AnklagerActor WatcherLookAt(float now) => _watcherLook.LookAt(now);

        /// <summary>
        /// The glance cadence: marks which nearby actors are in glance view.
        /// </summary>
        internal void WatcherGlance(float now)
        {
            var cfg = Plugin.ModConfig;
            // Returns early unless a glance is due by the look's own timing.
            if (!_watcherLook.GlanceDue(now, cfg.ObserveCreatures.Value))
            {
                return;
            }
            float range = _watcherLook.GlanceRange(now, cfg.DetectionRange.Value);
            var origin = WatcherEye();
            var forward = transform.forward;
            for (int index = 0; index < _watcherNearbyCount; index++)
            {
                ref AnklagerWatcherNearby near = ref _watcherNearby[index];
                // Every entry is reset, so actors out of range or without points stay out of
                // glance view.
                near.InGlanceView = false;
                if (near.Distance > range
                    || !AnklagerActors.TryGetPoints(near.Actor, out var eyes, out _, out _))
                {
                    continue;
                }
                var offset = eyes - origin;
                // Glance view uses the wide cone and needs a clear line to the actor's eyes.
                near.InGlanceView = AnklagerWatcherSight.InView(offset.x, offset.y, offset.z,
                    forward.x, forward.z, range, wide: true) && WatcherLineClear(origin, eyes);
            }
            _watcherLook.Glance(now, _watcherNearby, _watcherNearbyCount, _watcherDice);
        }

        /// <summary>The host's own sight test.</summary>
        internal bool WatcherCanSee(AnklagerActor actor)
        {
            // Narrow view cone from the eyes, then a clear line to either the eyes or the body.
            if (!WatcherSightSubject(actor) || !AnklagerActors.TryGetPoints(actor, out var eyes, out var body, out _))
            {
                return false;
            }
            return WatcherSees(WatcherEye(), transform.forward, WatcherSightRange(), eyes, body);
        }

        /// <summary>
        /// Sight in any direction within range: the eyes OR the body clear.
        /// </summary>
        internal bool WatcherCanSeeAround(AnklagerActor actor)
        {
            if (!WatcherSightSubject(actor)
                || !AnklagerActors.TryGetPoints(actor, out var eyes, out var body, out _))
            {
                return false;
            }
            var origin = WatcherEye();
            float range = WatcherSightRange();
            var offset = eyes - origin;
            // Range is compared in squares; no view cone is used in this method.
            if (offset.sqrMagnitude > range * range)
            {
                return false;
            }
            return WatcherLineClear(origin, eyes) || WatcherLineClear(origin, body);
        }

        internal bool WatcherCanSee(Vector3 point)
        {
            var origin = WatcherEye();
            var forward = transform.forward;
            var offset = point - origin;
            return AnklagerWatcherSight.InView(offset.x, offset.y, offset.z, forward.x, forward.z,
                       WatcherSightRange(), wide: false)
                && WatcherLineClear(origin, point);
        }

        private static bool WatcherSightSubject(AnklagerActor actor)
        {
            // Players must count as present, while creatures only need to resolve to an object.
            return actor.IsPlayer ? AnklagerActors.IsPresent(actor) : AnklagerActors.Enemy(actor) != null;
        }

        private static bool WatcherSees(Vector3 origin, Vector3 forward, float range, Vector3 eyes, Vector3 centre)
        {
            var offset = eyes - origin;
            return AnklagerWatcherSight.InView(offset.x, offset.y, offset.z, forward.x, forward.z,
                       range, wide: false)
                // The eye line OR the body line.
                && (WatcherLineClear(origin, eyes) || WatcherLineClear(origin, centre));
        }

        private static float WatcherSightRange()
        {
            var cfg = Plugin.ModConfig;
            return AnklagerWatcherSight.Range(cfg.DetectionRange.Value, cfg.WitnessDistance.Value);
        }

        private static bool WatcherLineClear(Vector3 from, Vector3 to)
        {
            var start = StartOfRound.Instance;
            if (start == null)
            {
                // With no round start object, nothing counts as clear.
                return false;
            }
            var offset = to - from;
            float length = offset.magnitude;
            if (length < 0.001f)
            {
                // Points under 1 mm apart count as clear without a cast.
                return true;
            }
            // A single static caster is reused, so each call overwrites origin, direction and mask
            // before the test.
            WatcherLine.Origin = from;
            WatcherLine.Direction = offset / length;
            WatcherLine.Mask = start.collidersAndRoomMaskAndDefault;
            return AnklagerWatcherSight.LineClear(WatcherLine, length);
        }

        private static readonly WatcherLineCaster WatcherLine = new WatcherLineCaster();

        private sealed class WatcherLineCaster : IAnklagerWatcherLineCaster
        {
            internal Vector3 Origin;
            internal Vector3 Direction;
            internal int Mask;

            public bool Nearest(float from, float length, out float distance, out bool character)
            {
                // Casts from a start offset along the line and ignores triggers.
                if (!Physics.Raycast(Origin + (Direction * from), Direction, out RaycastHit hit, length, Mask, QueryTriggerInteraction.Ignore))
                {
                    distance = 0f;
                    character = false;
                    return false;
                }
                distance = hit.distance;
                var collider = hit.collider;
                // The hit is flagged as a character when it belongs to a player or creature, or
                // when no collider came back.
                character = collider == null
                    || collider.GetComponentInParent<PlayerControllerB>() != null
                    || collider.GetComponentInParent<EnemyAI>() != null;
                return true;
            }
        }

        private Vector3 WatcherEye()
        {
            // Without the eyes bone the eye sits at 0.9 of the agent's height above the body
            // position.
            return Eyes != null ? Eyes.position : transform.position + Vector3.up * (0.9f * agent.height);
        }

        private Vector3 WatcherHead()
        {
            return HeadGlow != null ? HeadGlow.position : transform.position + Vector3.up * (0.9f * agent.height);
        }

        private void WatcherGait(float dt)
        {
            var position = transform.position;
            // Horizontal movement since last frame; vertical motion is ignored.
            float dx = position.x - _watcherGaitLast.x;
            float dz = position.z - _watcherGaitLast.z;
            _watcherGaitLast = position;
            _watcherGaitSpeed = AnklagerWatcherGait.Measure(_watcherGaitSpeed, Mathf.Sqrt(dx * dx + dz * dz), dt);

            // The gait picks walk or idle only while the snapshot asks for Locomotion; any other
            // clip comes from the snapshot.
            if (Snapshot.Clip == AnklagerClip.Locomotion)
            {
                ShowClip(AnklagerWatcherGait.Clip(_watcherGaitSpeed, out float speed), speed);
            }
        }

        private void WatcherPerceive(float now)
        {
            var cfg = Plugin.ModConfig;
            float range = cfg.DetectionRange.Value;
            bool creatures = cfg.ObserveCreatures.Value;
            var position = transform.position;
            var origin = WatcherEye();
            var forward = transform.forward;
            float sightRange = WatcherSightRange();
            // The nearby list and flag are rebuilt from scratch on each pass.
            _watcherNearbyCount = 0;
            _watcherSomeoneNearby = false;
            var start = StartOfRound.Instance;
            var players = start != null ? start.allPlayerScripts : null;
            if (players != null)
            {
                for (int index = 0; index < players.Length; index++)
                {
                    var actor = AnklagerActors.From(players[index]);
                    if (!AnklagerActors.IsPresent(actor))
                    {
                        continue;
                    }
                    // Memory is updated for every present player, even beyond detection range;
                    // only those within range join the nearby list.
                    float distance = WatcherObserve(actor, now, position, origin, forward, sightRange);
                    if (distance <= range)
                    {
                        _watcherSomeoneNearby = true;
                        WatcherAddNearby(actor, distance);
                    }
                }
            }
            var manager = RoundManager.Instance;
            var enemies = manager != null ? manager.SpawnedEnemies : null;
            if (enemies != null)
            {
                for (int index = 0; index < enemies.Count; index++)
                {
                    var enemy = enemies[index];
                    var actor = AnklagerActors.From(enemy);
                    if (actor.IsNone || enemy.isEnemyDead)
                    {
                        continue;
                    }
                    float distance = WatcherObserve(actor, now, position, origin, forward, sightRange);
                    if (distance <= range)
                    {
                        if (creatures)
                        {
                            // Creatures in range always join the list, but they count as someone
                            // nearby only when observing creatures is enabled.
                            _watcherSomeoneNearby = true;
                        }
                        WatcherAddNearby(actor, distance);
                    }
                }
            }
            // Drops actors gone for good from every set after the pass.
            WatcherPrune();
        }

        private float WatcherObserve(AnklagerActor actor, float now, Vector3 position, Vector3 origin, Vector3 forward, float sightRange)
        {
            if (!AnklagerActors.TryGetPoints(actor, out var eyes, out var body, out var feet))
            {
                // An actor without points reports infinite distance, so it never counts as nearby.
                return float.PositiveInfinity;
            }
            float distance = Vector3.Distance(position, feet);
            if (!_watcherTracks.TryGetValue(actor, out var track))
            {
                // An actor met for the first time starts with unseen memory.
                track.Memory = AnklagerWatcherMemory.Unseen;
            }
            // Seen means within sight range and passing the sight test; the stored position is
            // updated only when Perceive returns true.
            if (track.Memory.Perceive(distance <= sightRange && WatcherSees(origin, forward, sightRange, eyes, body), now))
            {
                track.LastPos = feet;
            }
            // WatcherTrack is a struct, so the changed copy must be written back into the
            // dictionary.
            _watcherTracks[actor] = track;
            return distance;
        }

        private void WatcherNoteLead(AnklagerActor target, Vector3 lead, float now)
        {
            if (!_watcherTracks.TryGetValue(target, out var track))
            {
                track.Memory = AnklagerWatcherMemory.Unseen;
            }
            // Marks a blind teleport in the memory and stores the lead point used by the Lead
            // goal.
            track.Memory.Teleported(now);
            track.Lead = lead;
            _watcherTracks[target] = track;
        }

        private void WatcherAddNearby(AnklagerActor actor, float distance)
        {
            if (_watcherNearbyCount == _watcherNearby.Length)
            {
                // Full buffers double: the ninth entry grows 8 to 16.
                Array.Resize(ref _watcherNearby, _watcherNearby.Length * 2);
            }
            _watcherNearby[_watcherNearbyCount++] = new AnklagerWatcherNearby
            {
                Actor = actor,
                Distance = distance,
                Fighting = _watcherFighting.Contains(actor),
            };
        }

        private void WatcherPrune()
        {
            _watcherGone.Clear();
            // Collected first and removed afterwards, because changing a dictionary or set while
            // enumerating it throws.
            foreach (var pair in _watcherTracks)
            {
                if (WatcherGoneForGood(pair.Key))
                {
                    _watcherGone.Add(pair.Key);
                }
            }
            foreach (var actor in _watcherFighting)
            {
                if (WatcherGoneForGood(actor))
                {
                    _watcherGone.Add(actor);
                }
            }
            for (int index = 0; index < _watcherGone.Count; index++)
            {
                var actor = _watcherGone[index];
                _watcherTracks.Remove(actor);
                _watcherFighting.Remove(actor);
                // Gone actors are also forgotten by target choice and look; an actor found in both
                // sets is listed twice, and the second removal is harmless.
                _watcherChoice.Forget(actor);
                _watcherLook.Forget(actor);
            }
        }

        private static bool WatcherGoneForGood(AnklagerActor actor)
        {
            if (actor.IsEnemy)
            {
                // A creature is gone once its object no longer resolves.
                return AnklagerActors.Enemy(actor) == null;
            }
            var player = AnklagerActors.Player(actor);
            // A player is gone when missing, or when neither controlled nor dead; a dead player is
            // kept.
            return player == null || (!player.isPlayerControlled && !player.isPlayerDead);
        }

        private void WatcherChooseTarget(float now)
        {
            _watcherCandidateCount = 0;
            var start = StartOfRound.Instance;
            var players = start != null ? start.allPlayerScripts : null;
            if (players != null)
            {
                for (int index = 0; index < players.Length; index++)
                {
                    var actor = AnklagerActors.From(players[index]);
                    if (AnklagerActors.IsPresent(actor))
                    {
                        // Every present player is a judged candidate.
                        WatcherAddCandidate(actor, true);
                    }
                }
            }
            bool judgeMonsters = Plugin.ModConfig.JudgeMonsters.Value;
            var manager = RoundManager.Instance;
            var enemies = manager != null ? manager.SpawnedEnemies : null;
            if (enemies != null)
            {
                for (int index = 0; index < enemies.Count; index++)
                {
                    var enemy = enemies[index];
                    var actor = AnklagerActors.From(enemy);
                    if (!actor.IsNone && !enemy.isEnemyDead)
                    {
                        // Creatures are candidates too, but they are judged only when judging
                        // monsters is on and the judgement seam accepts them.
                        WatcherAddCandidate(actor, judgeMonsters && AnklagerSeams.Judgement.CanBeJudged(actor));
                    }
                }
            }
            var previous = _watcherChoice.Target;
            // The choice updates from this pass's candidates; a change is logged only with debug
            // logs on.
            _watcherChoice.Update(now, _watcherCandidates, _watcherCandidateCount);
            if (_watcherChoice.Target != previous && Plugin.ModConfig.DebugLogs.Value)
            {
                Plugin.Log.LogInfo($"[Anklager] Watcher target {previous} -> {_watcherChoice.Target}.");
            }
        }

        private void WatcherAddCandidate(AnklagerActor actor, bool judged)
        {
            if (_watcherCandidateCount == _watcherCandidates.Length)
            {
                Array.Resize(ref _watcherCandidates, _watcherCandidates.Length * 2);
            }
            _watcherCandidates[_watcherCandidateCount++] = new AnklagerWatcherCandidate
            {
                Actor = actor,
                Score = AnklagerSeams.Ledger.Score(this, actor),
                Stage = AnklagerSeams.Ledger.Stage(this, actor),
                Judged = judged,
            };
        }

        private void WatcherGlowStep(float dt)
        {
            // States with no glow target leave the glow alone.
            float? target = AnklagerWatcherGlow.ForState(State);
            if (!target.HasValue)
            {
                return;
            }
            float shown = Snapshot.Glow;
            // If the snapshot moved away from the local value by a hundredth or more, for example
            // a rebuke raising it to 0.85, the approach continues from the shown value; smaller
            // gaps come from rounding and the local value is kept.
            if (Mathf.Abs(shown - _watcherGlow) >= 0.01f)
            {
                _watcherGlow = shown;
            }
            _watcherGlow = AnklagerWatcherGlow.Approach(_watcherGlow, target.Value, dt);
            HostSetGlow(_watcherGlow);
        }

        /// <summary>The one chat line on waking: how many players and creatures are in range.</summary>
        private void WatcherSurveyLine(float now)
        {
            // Sent once, after the waking delay.
            if (_watcherAwakensSent || now < _watcherAwakensAt)
            {
                return;
            }
            _watcherAwakensSent = true;
            var cfg = Plugin.ModConfig;
            float range = cfg.DetectionRange.Value;
            var here = transform.position;
            int playerCount = 0;
            int creatureCount = 0;
            var start = StartOfRound.Instance;
            var players = start != null ? start.allPlayerScripts : null;
            if (players != null)
            {
                for (int index = 0; index < players.Length; index++)
                {
                    // Counts use the player's transform position against detection range.
                    if (AnklagerActors.IsPresent(AnklagerActors.From(players[index]))
                        && Vector3.Distance(here, players[index].transform.position) <= range)
                    {
                        playerCount++;
                    }
                }
            }
            var manager = RoundManager.Instance;
            var enemies = manager != null ? manager.SpawnedEnemies : null;
            if (enemies != null)
            {
                for (int index = 0; index < enemies.Count; index++)
                {
                    var enemy = enemies[index];
                    if (!AnklagerActors.From(enemy).IsNone && !enemy.isEnemyDead
                        && Vector3.Distance(here, enemy.transform.position) <= range)
                    {
                        creatureCount++;
                    }
                }
            }
            // The creature count is reported as 0 when observing creatures is off.
            AnklagerChat.Send(AnklagerChatLines.Awakens(playerCount, cfg.ObserveCreatures.Value ? creatureCount : 0));
        }

        private void WatcherWhisperStep(float now)
        {
            var target = _watcherChoice.Target;
            // Whisper timing and volume follow the current target's stage, which is Peaceful with
            // no target.
            var stage = target.IsNone ? AnklagerStage.Peaceful : AnklagerSeams.Ledger.Stage(this, target);
            if (!AnklagerWatcherWhispers.Due(stage, now, _watcherNextWhisper))
            {
                return;
            }
            HostPlaySound(AnklagerWatcherWhispers.Pick(_watcherDice), AnklagerWatcherWhispers.Volume(stage),
                AnklagerWatcherWhispers.Pitch(_watcherDice));
            // The next whisper waits a stage-dependent time drawn from the dice.
            _watcherNextWhisper = now + AnklagerWatcherWhispers.Wait(stage, _watcherDice);
        }

        private void WatcherOnHarmed(AnklagerHarm harm)
        {
            // Only creature attackers are marked as fighting; player attackers are not.
            if (_watcherHost && harm.Attacker.IsEnemy)
            {
                _watcherFighting.Add(harm.Attacker);
            }
        }

        private void WatcherOnCrimeCommitted(AnklagerCrime crime)
        {
            if (_watcherHost)
            {
                // The heard-scene tracker gets the crime position, its distance from here, the
                // witness distance and the current state.
                _watcherHeard.Committed(crime.Id, crime.Position.x, crime.Position.y, crime.Position.z,
                    Vector3.Distance(transform.position, crime.Position), Plugin.ModConfig.WitnessDistance.Value,
                    State, Time.time);
            }
        }

        private void WatcherOnCrimePerceived(AnklagerAI anklager, AnklagerCrime crime)
        {
            // Every shell's handler sees every perception, so only the one for this shell is
            // taken.
            if (_watcherHost && anklager == this)
            {
                _watcherHeard.Perceived(crime.Id, crime.Perception);
            }
        }

        private void WatcherOnForgiven(AnklagerActor actor)
        {
            if (_watcherHost)
            {
                // Forgiveness also gets the current time and whether anger after death is enabled.
                _watcherChoice.Forgive(actor, Time.time, Plugin.ModConfig.AngerAfterDeath.Value > 0f);
            }
        }

        /// <summary>
        /// The "never" marker: memory last seen at this time reads as 100000 seconds or more of
        /// lost time.
        /// </summary>
        private const float WatcherLongAgo = -100000f;

        private const int WatcherFirstBufferLength = 8;
        private float _watcherGaitSpeed;
        private Vector3 _watcherGaitLast;
        private bool _watcherHost;
        private IAnklagerWatcherDice _watcherDice;
        private AnklagerWatcherTargetChoice _watcherChoice;
        private AnklagerWatcherLook _watcherLook;
        private Dictionary<AnklagerActor, WatcherTrack> _watcherTracks;
        private HashSet<AnklagerActor> _watcherFighting;
        private List<AnklagerActor> _watcherGone;
        private AnklagerWatcherNearby[] _watcherNearby;
        private int _watcherNearbyCount;
        private AnklagerWatcherCandidate[] _watcherCandidates;
        private int _watcherCandidateCount;
        private bool _watcherSomeoneNearby;
        private float _watcherNextPerceive;
        private float _watcherNextTarget;
        private float _watcherGlow;
        private float _watcherAwakensAt;
        private bool _watcherAwakensSent;
        private AnklagerActor _watcherLookWritten;
        private IAnklagerWitness _watcherWitness;
        private float _watcherNextWhisper;
        /// <summary>
        /// Starts long ago, so the last teleport lies far in the past.
        /// </summary>
        private float _watcherTeleportLast = WatcherLongAgo;
        /// <summary>
        /// Written only by the server; every client applies it in WatcherUpdate.
        /// </summary>
        private readonly NetworkVariable<bool> _watcherOutside = new NetworkVariable<bool>(
            false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        private readonly AnklagerWatcherHeardScene _watcherHeard = new AnklagerWatcherHeardScene();
        private readonly AnklagerWatcherShipWatch _watcherShipWatch = new AnklagerWatcherShipWatch();
        /// <summary>
        /// -1 matches no frame until WatcherApply stamps one.
        /// </summary>
        private int _watcherFacingMoveFrame = -1;

        /// <summary>Re-path a living target's slide by at least this much.</summary>
        private const float WatcherRepathDistance = 0.5f;

        /// <summary>Count as stopped inside this far of the sent destination.</summary>
        private const float WatcherArriveSlack = 0.25f;

        /// <summary>A point is snapped to the navmesh within this radius.</summary>
        private const float WatcherSampleRadius = 3f;

        /// <summary>A standing point keeps this much clearance from the ship.</summary>
        private const float WatcherShipMargin = 1f;

        /// <summary>The outside-the-ship point samples the navmesh at this radius.</summary>
        private const float WatcherShipSampleRadius = 5f;

        /// <summary>A destination just sent waits for the next AI interval before it is judged.</summary>
        private bool _watcherDestinationWaiting;

        private AnklagerWatcherStuck _watcherStuck;
        private bool _watcherLookingAround;
        private float _watcherLookYaw;
        /// <summary>
        /// Set when a point goal cannot be sampled or reached, and read by WatcherPointView.
        /// </summary>
        private bool _watcherPointUnreachable;

        private const float WatcherSpotSampleRadius = 3f;
        private const float WatcherPassageProbe = 3f;
        private const float WatcherFeetLift = 0.2286f;
        private const int WatcherPathTries = 3;
        private const float WatcherTargetSampleRadius = 10f;

        /// <summary>
        /// Candidate landing spots of one teleport search.
        /// </summary>
        private static readonly AnklagerWatcherSpot[] WatcherSpots = new AnklagerWatcherSpot[40];

        private NavMeshPath _watcherPath;
        private float _watcherTeleportNext;
        private WatcherTeleportPhase _watcherTeleportPhase;
        private float _watcherTeleportPhaseEnds;
        private Vector3 _watcherTeleportTo;
        private bool _watcherTeleportOutside;
        private AnklagerActor _watcherTeleportFace;
        private AnklagerTeleportMode _watcherTeleportMode;
        private float _watcherTeleportRetryAt;
        private AnklagerTeleportMode _watcherTeleportRetryMode;
        private AnklagerActor _watcherTeleportRetryTarget;

        internal void WatcherApply(in AnklagerWatcherStep step, AnklagerActor subject, Vector3 point, float dt)
        {
            // Changes the clip only when the step asks for a different one.
            if (Snapshot.Clip != step.Clip)
            {
                HostPlayClip(step.Clip);
            }
            if (step.Facing != AnklagerWatcherFacing.LookAround)
            {
                // Leaving look-around resets it, so the next look-around starts from the current
                // yaw.
                _watcherLookingAround = false;
            }
            // A hold step, or a goal that cannot be resolved, stands still and faces as asked.
            if (step.Goal == AnklagerWatcherGoal.Hold || !WatcherGoal(in step, subject, point, out var goal))
            {
                WatcherHold(in step, subject, dt);
                return;
            }
            // A goal inside the ship resolves to a standing point outside it.
            var from = transform.position;
            // A goal in the ship is replaced by a point outside it, or by the current position
            // when none is found.
            goal = WatcherOutsideShip(goal);
            // Arrived when the goal is the current spot, or when facing the subject within
            // tolerance plus 0.25 m: a 2 m tolerance stops at 2.25 m.
            bool arrived = goal == from || (step.Facing == AnklagerWatcherFacing.Subject
                && Vector3.Distance(from, goal) <= step.Tolerance + WatcherArriveSlack);
            if (step.Facing == AnklagerWatcherFacing.Subject)
            {
                WatcherNoteShipWatch(subject, goal, arrived, dt);
            }
            if (arrived)
            {
                WatcherHold(in step, subject, dt);
            }
            else
            {
                if (step.Facing == AnklagerWatcherFacing.SubjectWhileMoving)
                {
                    // Stamps this frame, so WatcherUpdate turns off the agent's rotation while
                    // this turn faces the subject.
                    _watcherFacingMoveFrame = Time.frameCount;
                    WatcherFaceSubject(subject, dt);
                }
                WatcherMoveTo(in step, goal, dt);
            }
        }

        internal Vector3 WatcherOutsideShip(Vector3 goal)
        {
            var start = StartOfRound.Instance;
            var manager = RoundManager.Instance;
            var here = transform.position;
            // WatcherInShip is false without a round start object, so past this test the start
            // object exists.
            if (!WatcherInShip(goal))
            {
                return goal;
            }
            if (manager == null || agent == null)
            {
                return here;
            }
            var bounds = start.shipBounds.bounds;
            float radius = agent.radius;
            // Computes a point outside the ship bounds, padded by the agent radius plus
            // WatcherShipMargin and taken from the current position.
            AnklagerWatcherShip.OutsidePoint(
                bounds.min.x, bounds.min.z, bounds.max.x, bounds.max.z,
                radius + WatcherShipMargin,
                here.x, here.z, out float outsideX, out float outsideZ);
            var drops = AnklagerWatcherShip.SampleDrops;
            // Tries each drop below the goal height in turn; the first navmesh hit outside the
            // ship footprint wins.
            for (int index = 0; index < drops.Length; index++)
            {
                var found = manager.GetNavMeshPosition(
                    new Vector3(outsideX, goal.y - drops[index], outsideZ),
                    default(NavMeshHit),
                    WatcherShipSampleRadius,
                    agent.areaMask);
                if (manager.GotNavMeshPositionResult
                    && AnklagerWatcherShip.OutsideFootprint(
                        bounds.min.x, bounds.min.z, bounds.max.x, bounds.max.z,
                        radius, found.x, found.z))
                {
                    return found;
                }
            }
            // When no drop works, the current position is returned, which WatcherApply treats as
            // arrived.
            return here;
        }

        internal void WatcherNoteShipWatch(AnklagerActor accused, Vector3 point, bool standing, float dt)
        {
            // Only logs with debug logs on; does nothing without a brain or without the accused's
            // feet.
            if (_brain == null || !Plugin.ModConfig.DebugLogs.Value
                || !AnklagerActors.TryGetPoints(accused, out _, out _, out var feet))
            {
                return;
            }
            var here = transform.position;
            var state = _brain.State;
            switch (_watcherShipWatch.Note(Time.frameCount, state, accused, standing, dt))
            {
                case AnklagerShipWatchNote.Start:
                    Plugin.Log.LogInfo("[Anklager] " + AnklagerWatcherShipWatch.StartLine(state, accused,
                        point.x, point.y, point.z, Vector3.Distance(here, point)));
                    break;
                case AnklagerShipWatchNote.Settled:
                    Plugin.Log.LogInfo("[Anklager] " + AnklagerWatcherShipWatch.SettledLine(state, accused,
                        here.x, here.y, here.z, Vector3.Distance(here, point), transform.eulerAngles.y,
                        WatcherYawTo(here, feet)));
                    break;
            }
        }

        internal bool WatcherOnOtherSide(AnklagerActor subject)
        {
            // False when the subject's side cannot be read.
            return WatcherActorOutside(subject, out bool outside) && outside != isOutside;
        }

        internal AnklagerWatcherView WatcherView(AnklagerActor subject, float now)
        {
            // Defaults describe an unknown subject: endless distances, long-lost sight and the
            // current teleport readiness.
            var view = new AnklagerWatcherView
            {
                Time = now,
                Distance = float.MaxValue,
                LastKnownDistance = float.MaxValue,
                LostSeconds = now - WatcherLongAgo,
                CanTeleport = WatcherCanTeleport(now, subject),
            };
            if (!AnklagerActors.TryGetPoints(subject, out var eyes, out _, out var feet))
            {
                return view;
            }
            var here = transform.position;
            view.Distance = Vector3.Distance(here, feet);
            view.LastKnownDistance = view.Distance;
            if (_watcherTracks.TryGetValue(subject, out var track))
            {
                var memory = track.Memory;
                view.Seeing = memory.Seeing;
                // Lost time counts from the last sighting; the last known distance uses the
                // remembered position only if the subject was ever seen.
                view.LostSeconds = now - memory.LastSeen;
                if (memory.LastSeen > WatcherLongAgo)
                {
                    view.LastKnownDistance = Vector3.Distance(here, track.LastPos);
                }
                view.BlindTeleports = memory.BlindTeleports;
                // Time since teleport and lead distance are filled only after at least one blind
                // teleport.
                if (memory.BlindTeleports > 0)
                {
                    view.SinceTeleport = now - memory.LastTeleport;
                    view.LeadDistance = Vector3.Distance(here, track.Lead);
                }
            }
            view.SubjectInShip = WatcherInShip(feet);
            var aim = WatcherAim(subject);
            var toEye = WatcherEye() - eyes;
            // Whether the subject's aim points back at the creature's eyes.
            view.Watched = AnklagerWatcherSight.LooksAt(aim.x, aim.y, aim.z, toEye.x, toEye.y, toEye.z);
            return view;
        }

        internal AnklagerWatcherView WatcherPointView(Vector3 point, float now)
        {
            return new AnklagerWatcherView
            {
                Time = now,
                LostSeconds = now - WatcherLongAgo,
                PointDistance = Vector3.Distance(transform.position, point),
                PointUnreachable = _watcherPointUnreachable,
                CanTeleport = WatcherCanTeleport(now, AnklagerActor.None),
            };
        }

        internal void WatcherBeginPoint()
        {
            // Called before a new point goal, so an old failure does not carry over.
            _watcherPointUnreachable = false;
        }

        internal bool WatcherPickWanderPoint(out Vector3 point)
        {
            WatcherBeginPoint();
            var here = transform.position;
            point = here;
            // A random direction, a distance between 3.81 and 17.145 m, then the nearest navmesh
            // point within WatcherSampleRadius that is not inside the ship.
            float angle = _watcherDice.Next() * 2f * Mathf.PI;
            float distance = AnklagerWatcherDice.Range(_watcherDice, 3.81f, 17.145f);
            var wanted = here + new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
            if (agent != null && NavMesh.SamplePosition(wanted, out var hit, WatcherSampleRadius, agent.areaMask)
                && !WatcherInShip(hit.position))
            {
                point = hit.position;
                return true;
            }
            // On failure the point stays at the current position and is marked unreachable.
            _watcherPointUnreachable = true;
            return false;
        }

        private bool WatcherGoal(in AnklagerWatcherStep step, AnklagerActor subject, Vector3 point, out Vector3 goal)
        {
            goal = default(Vector3);
            if (step.Goal == AnklagerWatcherGoal.Point)
            {
                // A point goal must sample onto the navmesh within WatcherSampleRadius, or it is
                // marked unreachable.
                if (agent == null || !NavMesh.SamplePosition(point, out var hit, WatcherSampleRadius, agent.areaMask))
                {
                    _watcherPointUnreachable = true;
                    return false;
                }
                goal = hit.position;
                return true;
            }
            if (!AnklagerActors.TryGetPoints(subject, out _, out _, out var feet))
            {
                return false;
            }
            switch (step.Goal)
            {
                case AnklagerWatcherGoal.FollowSpot:
                {
                    // Keeps the creature on its current side of the subject: at (5,0,0) with feet
                    // at (0,0,0) and a separation of 3, the goal is (3,0,0).
                    var away = transform.position - feet;
                    away.y = 0f;
                    if (away.sqrMagnitude < 0.0001f)
                    {
                        // Standing right on the subject uses the spot behind the subject's
                        // forward; with no forward either, the goal is the feet.
                        away = -WatcherActorForward(subject);
                        away.y = 0f;
                    }
                    goal = away.sqrMagnitude < 0.0001f ? feet : feet + away.normalized * step.Separation;
                    return true;
                }
                case AnklagerWatcherGoal.LastKnown:
                    // The last seen position is used if the subject was ever seen, otherwise the
                    // current feet.
                    goal = _watcherTracks.TryGetValue(subject, out var seen) && seen.Memory.LastSeen > WatcherLongAgo
                        ? seen.LastPos
                        : feet;
                    return true;
                case AnklagerWatcherGoal.Lead:
                    // After a blind teleport the lead point is used, otherwise the feet.
                    goal = _watcherTracks.TryGetValue(subject, out var led) && led.Memory.BlindTeleports > 0
                        ? led.Lead
                        : feet;
                    return true;
                default:
                    goal = feet;
                    return true;
            }
        }

        private void WatcherHold(in AnklagerWatcherStep step, AnklagerActor subject, float dt)
        {
            // Holding stops the agent and resets the stuck timer.
            HostStop();
            _watcherStuck = default(AnklagerWatcherStuck);
            switch (step.Facing)
            {
                case AnklagerWatcherFacing.Subject:
                case AnklagerWatcherFacing.SubjectWhileMoving:
                    WatcherFaceSubject(subject, dt);
                    break;
                case AnklagerWatcherFacing.LookAround:
                    if (!_watcherLookingAround)
                    {
                        _watcherLookingAround = true;
                        // The first look-around frame takes the current yaw as the starting point.
                        _watcherLookYaw = transform.eulerAngles.y;
                    }
                    // Each call adds TurnBy and wraps into 0..360; the body follows at the shared
                    // turn rate.
                    _watcherLookYaw = Mathf.Repeat(_watcherLookYaw + step.TurnBy, 360f);
                    WatcherTurnTowards(_watcherLookYaw, dt);
                    break;
            }
        }

        private void WatcherMoveTo(in AnklagerWatcherStep step, Vector3 goal, float dt)
        {
            if (agent == null || !agent.isActiveAndEnabled || !agent.isOnNavMesh)
            {
                // An agent that cannot move counts as stuck, so recovery starts once the stuck
                // timer trips.
                if (_watcherStuck.Update(true, dt))
                {
                    WatcherRecover();
                }
                return;
            }
            var cfg = Plugin.ModConfig;
            // Speed is pace speed × speed factor × the step's share × the judgement speed factor.
            agent.speed = WatcherPaceSpeed(step.Pace) * cfg.SpeedFactor.Value * step.SpeedShare
                * AnklagerSeams.Judgement.SpeedFactor(this);
            agent.stoppingDistance = step.Tolerance;
            agent.isStopped = false;
            // Resends the goal when it moved more than 0.5 m (the 0.25 slack compared squared) or
            // when nothing is being moved toward.
            if (!moveTowardsDestination || (goal - destination).sqrMagnitude > WatcherArriveSlack)
            {
                SetDestinationToPosition(goal, checkForPath: false);
                _watcherDestinationWaiting = true;
            }
            // Waits while the path is still computing or until the next AI interval clears the
            // waiting flag.
            if (agent.pathPending || _watcherDestinationWaiting)
            {
                return;
            }
            if (step.Goal == AnklagerWatcherGoal.Point && agent.pathStatus != NavMeshPathStatus.PathComplete)
            {
                _watcherPointUnreachable = true;
            }
            // Stuck means an invalid path, or a speed under 0.05 m/s (0.0025 squared) while still
            // further than tolerance plus 0.25 m from the destination.
            bool stuck = agent.pathStatus == NavMeshPathStatus.PathInvalid
                || (agent.velocity.sqrMagnitude < 0.0025f
                    && Vector3.Distance(transform.position, destination) > step.Tolerance + WatcherArriveSlack);
            if (_watcherStuck.Update(stuck, dt))
            {
                WatcherRecover();
            }
        }

        private void WatcherRecover()
        {
            var target = _watcherChoice.Target;
            // First tries a concealed teleport toward the current target, when memory allows it
            // for recovery.
            if (!target.IsNone && WatcherRecoveryMayTeleport(target, Time.time)
                && WatcherTryTeleport(AnklagerTeleportMode.Concealed, target, AnklagerActor.None, urgent: false))
            {
                return;
            }
            // Otherwise jumps to the nearest navmesh point within 7.62 m that is neither in the
            // ship nor in the elevator.
            if (agent != null && NavMesh.SamplePosition(transform.position, out var hit, 7.62f, agent.areaMask)
                && !WatcherInShip(hit.position) && !WatcherInElevator(hit.position))
            {
                WatcherRelocate(hit.position);
            }
        }

        private bool WatcherRecoveryMayTeleport(AnklagerActor target, float now)
        {
            bool inShip = AnklagerActors.TryGetPoints(target, out _, out _, out var feet) && WatcherInShip(feet);
            // Unknown targets use unseen memory; the result also depends on whether the target
            // stands in the ship.
            var memory = _watcherTracks.TryGetValue(target, out var track) ? track.Memory : AnklagerWatcherMemory.Unseen;
            return memory.RecoveryMayTeleport(inShip, now);
        }

        private void WatcherShipGuard()
        {
            var here = transform.position;
            // No guard while teleporting or outside the ship.
            if (WatcherTeleporting || !WatcherInShip(here))
            {
                return;
            }
            var outside = WatcherOutsideShip(here);
            // Moves out only when a different point was found and it is not in the elevator.
            if (outside != here && !WatcherInElevator(outside))
            {
                WatcherRelocate(outside);
            }
        }

        private static float WatcherPaceSpeed(AnklagerWatcherPace pace)
        {
            var cfg = Plugin.ModConfig;
            switch (pace)
            {
                case AnklagerWatcherPace.Stalking:
                    return cfg.SpeedStalking.Value;
                case AnklagerWatcherPace.Enraged:
                    return cfg.SpeedEnraged.Value;
                default:
                    return cfg.SpeedPeaceful.Value;
            }
        }

        private static bool WatcherInShip(Vector3 point)
        {
            var start = StartOfRound.Instance;
            // The point is raised 0.25 m before the test, so a point lying on the floor of the
            // bounds counts as inside.
            return start != null && start.shipBounds != null
                && start.shipBounds.bounds.Contains(point + Vector3.up * WatcherArriveSlack);
        }

        private static bool WatcherActorOutside(AnklagerActor actor, out bool outside)
        {
            outside = false;
            if (actor.IsPlayer)
            {
                var player = AnklagerActors.Player(actor);
                if (player == null)
                {
                    return false;
                }
                // A player counts as outside while not inside the factory.
                outside = !player.isInsideFactory;
                return true;
            }
            var enemy = AnklagerActors.Enemy(actor);
            if (enemy == null)
            {
                return false;
            }
            outside = enemy.isOutside;
            return true;
        }

        private static Vector3 WatcherAim(AnklagerActor actor)
        {
            if (actor.IsPlayer)
            {
                var player = AnklagerActors.Player(actor);
                if (player == null)
                {
                    // Zero vectors mean there is no actor to aim with.
                    return Vector3.zero;
                }
                return player.gameplayCamera != null ? player.gameplayCamera.transform.forward : player.transform.forward;
            }
            var enemy = AnklagerActors.Enemy(actor);
            if (enemy == null)
            {
                return Vector3.zero;
            }
            return enemy.eye != null ? enemy.eye.forward : enemy.transform.forward;
        }

        private static Vector3 WatcherActorForward(AnklagerActor actor)
        {
            if (actor.IsPlayer)
            {
                var player = AnklagerActors.Player(actor);
                return player != null ? player.transform.forward : Vector3.zero;
            }
            var enemy = AnklagerActors.Enemy(actor);
            return enemy != null ? enemy.transform.forward : Vector3.zero;
        }

        private static float WatcherYawTo(Vector3 from, Vector3 to)
        {
            return Mathf.Atan2(to.x - from.x, to.z - from.z) * Mathf.Rad2Deg;
        }

        private void WatcherTurnTowards(float yaw, float dt)
        {
            float turned = Mathf.MoveTowardsAngle(transform.eulerAngles.y, yaw, JudgementFaceDegreesPerSecond * dt);
            // Rotation is rebuilt from yaw alone, so the body stays upright.
            transform.rotation = Quaternion.Euler(0f, turned, 0f);
        }

        private void WatcherFaceSubject(AnklagerActor subject, float dt)
        {
            if (!AnklagerActors.IsPresent(subject) || !AnklagerActors.TryGetPoints(subject, out _, out _, out var feet))
            {
                return;
            }
            var here = transform.position;
            float dx = feet.x - here.x;
            float dz = feet.z - here.z;
            // No turn when the subject stands within 0.01 m across the ground.
            if (dx * dx + dz * dz >= 0.0001f)
            {
                WatcherTurnTowards(WatcherYawTo(here, feet), dt);
            }
        }

        internal bool WatcherTeleporting => _watcherTeleportPhase != WatcherTeleportPhase.None;

        internal bool WatcherTryTeleport(AnklagerTeleportMode mode, AnklagerActor target, AnklagerActor victim, bool urgent)
        {
            if (!IsServer || !IsSpawned || !_watcherHost || agent == null)
            {
                return false;
            }
            var cfg = Plugin.ModConfig;
            float now = Time.time;
            // Blocked when teleporting is off, already teleporting, the target is absent, the same
            // mode and target failed in the last second, the cooldown has not passed, or the
            // target has no points.
            if (!cfg.TeleportEnabled.Value || WatcherTeleporting || !AnklagerActors.IsPresent(target)
                || (now < _watcherTeleportRetryAt && mode == _watcherTeleportRetryMode && target == _watcherTeleportRetryTarget)
                || !AnklagerWatcherTeleport.Ready(now, _watcherTeleportLast, _watcherTeleportNext,
                    cfg.TeleportCooldownSeconds.Value, urgent)
                || !AnklagerActors.TryGetPoints(target, out var eyes, out var centre, out var feet))
            {
                return false;
            }
            // The landing is the navmesh point nearest the target's feet, within 10 m.
            if (!NavMesh.SamplePosition(feet, out var landing, WatcherTargetSampleRadius, agent.areaMask))
            {
                return WatcherNoLanding(now, mode, target);
            }
            var victimFeet = default(Vector3);
            bool hasVictim = AnklagerActors.IsPresent(victim)
                && AnklagerActors.TryGetPoints(victim, out _, out _, out victimFeet);
            var area = AnklagerWatcherTeleport.Area(mode, feet.x, feet.y, feet.z, hasVictim,
                victimFeet.x, victimFeet.y, victimFeet.z,
                cfg.TeleportMinRange.Value, cfg.TeleportMaxRange.Value, cfg.BlastRange.Value);
            var aim = WatcherAim(target);
            int count = WatcherGatherSpots(mode, in area, eyes, centre, feet);
            // Up to three candidates are tried, best first, and each needs a complete path from
            // the spot to the landing.
            for (int attempt = 0; attempt < WatcherPathTries; attempt++)
            {
                int best = AnklagerWatcherTeleport.Best(mode, in area, feet.x, feet.y, feet.z, aim.x, aim.z, WatcherSpots, count);
                if (best < 0)
                {
                    return WatcherNoLanding(now, mode, target);
                }
                var spot = new Vector3(WatcherSpots[best].X, WatcherSpots[best].Y, WatcherSpots[best].Z);
                if (NavMesh.CalculatePath(spot, landing.position, agent.areaMask, _watcherPath)
                    && _watcherPath.status == NavMeshPathStatus.PathComplete)
                {
                    WatcherBeginTeleport(now, mode, spot, target, landing.position);
                    return true;
                }
                // A spot without a complete path is marked not clear, so the next Best call passes
                // over it.
                WatcherSpots[best].Clear = false;
            }
            // Three failed paths also start the one-second retry block.
            return WatcherNoLanding(now, mode, target);
        }

        internal bool WatcherCanTeleport(float now, AnklagerActor subject)
        {
            var cfg = Plugin.ModConfig;
            if (!cfg.TeleportEnabled.Value || WatcherTeleporting
                || (now < _watcherTeleportRetryAt && subject == _watcherTeleportRetryTarget))
            {
                return false;
            }
            return AnklagerWatcherTeleport.Ready(now, _watcherTeleportLast, _watcherTeleportNext,
                cfg.TeleportCooldownSeconds.Value, false);
        }

        private bool WatcherNoLanding(float now, AnklagerTeleportMode mode, AnklagerActor target)
        {
            // Blocks the same mode and target for one second.
            _watcherTeleportRetryAt = now + 1f;
            _watcherTeleportRetryMode = mode;
            _watcherTeleportRetryTarget = target;
            return false;
        }

        private void WatcherStartTeleportClock(float now)
        {
            _watcherTeleportLast = WatcherLongAgo;
            // The first teleport becomes possible 4 seconds after spawn.
            _watcherTeleportNext = now + 4f;
        }

        private void WatcherDropTeleport()
        {
            _watcherTeleportPhase = WatcherTeleportPhase.None;
        }

        private int WatcherGatherSpots(AnklagerTeleportMode mode, in AnklagerWatcherTeleportArea area,
            Vector3 eyes, Vector3 centre, Vector3 feet)
        {
            int count = 0;
            int inRange = 0;
            float minSqr = area.Min * area.Min;
            float maxSqr = area.Max * area.Max;
            float seenHeight = 0.66875654f * agent.height;
            float headHeight = HeadGlow != null ? HeadGlow.position.y - transform.position.y : 0.9f * agent.height;
            // Draws up to 40 samples and stops early once 28 lie in range.
            for (int sample = 0; sample < 40 && inRange < 28; sample++)
            {
                float angle = _watcherDice.Next() * 2f * Mathf.PI;
                // The square root spreads samples evenly over the ring's area: with min 5, max 10
                // and a draw of 0.5, the radius is √62.5, about 7.9.
                float radius = Mathf.Sqrt(minSqr + _watcherDice.Next() * (maxSqr - minSqr));
                var wanted = new Vector3(area.CenterX + Mathf.Cos(angle) * radius, area.CenterY,
                    area.CenterZ + Mathf.Sin(angle) * radius);
                if (!NavMesh.SamplePosition(wanted, out var hit, WatcherSpotSampleRadius, agent.areaMask))
                {
                    continue;
                }
                var place = hit.position;
                // Every navmesh hit is stored, but each test below only runs after the spot passed
                // the one before, and fields never tested keep their default false.
                ref AnklagerWatcherSpot spot = ref WatcherSpots[count++];
                spot = new AnklagerWatcherSpot
                {
                    X = place.x,
                    Y = place.y,
                    Z = place.z,
                    InShip = WatcherInShip(place),
                    InElevator = WatcherInElevator(place),
                };
                if (!AnklagerWatcherTeleport.InRange(in area, feet.y, in spot))
                {
                    continue;
                }
                inRange++;
                // A spot must have room for the body and lie outside the ship and the elevator
                // before sight tests run.
                spot.Clear = WatcherRoomAt(place);
                if (!spot.Clear || spot.InShip || spot.InElevator)
                {
                    continue;
                }
                // Seen tests a clear line from the target's eyes to a point a fixed share of the
                // body height above the spot.
                spot.Seen = WatcherLineClear(eyes, place + Vector3.up * seenHeight);
                if (mode == AnklagerTeleportMode.Judgement)
                {
                    var head = place + Vector3.up * headHeight;
                    // Only judgement teleports test exposure, from head height to the target's
                    // eyes, centre or lifted feet.
                    spot.Exposed = WatcherLineClear(head, eyes) || WatcherLineClear(head, centre)
                        || WatcherLineClear(head, feet + Vector3.up * WatcherFeetLift);
                }
                spot.Narrow = WatcherNarrowAt(place);
            }
            return count;
        }

        /// <summary>Room for the body at a point: no solid in its capsule and nobody standing there.</summary>
        private bool WatcherRoomAt(Vector3 point)
        {
            var start = StartOfRound.Instance;
            if (start == null || agent == null)
            {
                return false;
            }
            float radius = agent.radius;
            // The capsule runs from just above the ground to the top of the agent, so solid
            // geometry anywhere in the body's space blocks the spot.
            if (Physics.CheckCapsule(point + Vector3.up * (radius + 0.2f), point + Vector3.up * (agent.height - radius),
                    radius, start.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            // Squared crowd radius, about 1.07 m: any living, controlled player or living creature
            // closer than that blocks the spot.
            float crowdSqr = 1.1380622f;
            var players = start.allPlayerScripts;
            if (players != null)
            {
                for (int index = 0; index < players.Length; index++)
                {
                    var player = players[index];
                    if (player != null && player.isPlayerControlled && !player.isPlayerDead
                        && (player.transform.position - point).sqrMagnitude < crowdSqr)
                    {
                        return false;
                    }
                }
            }
            var manager = RoundManager.Instance;
            var enemies = manager != null ? manager.SpawnedEnemies : null;
            if (enemies != null)
            {
                for (int index = 0; index < enemies.Count; index++)
                {
                    var enemy = enemies[index];
                    if (enemy != null && enemy != this && !enemy.isEnemyDead
                        && (enemy.transform.position - point).sqrMagnitude < crowdSqr)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        private static bool WatcherInElevator(Vector3 point)
        {
            var manager = RoundManager.Instance;
            var elevator = manager != null ? manager.currentMineshaftElevator : null;
            return elevator != null && elevator.elevatorBounds != null && elevator.elevatorBounds.bounds.Contains(point);
        }

        private bool WatcherNarrowAt(Vector3 point)
        {
            // Each probe reaches at most 3 m along the navmesh. Example: walls 0.9 m to either
            // side give 1.8 across, an open 6 along, and 1.8 < 2.0955 with 6 > 4.5, so the spot is
            // narrow.
            float across = WatcherPassage(point, Vector3.right) + WatcherPassage(point, Vector3.left);
            float along = WatcherPassage(point, Vector3.forward) + WatcherPassage(point, Vector3.back);
            float narrow = Mathf.Min(across, along);
            float wide = Mathf.Max(across, along);
            return narrow < 2.0955f && wide > 2.5f * narrow;
        }

        private float WatcherPassage(Vector3 point, Vector3 direction)
        {
            if (!NavMesh.Raycast(point, point + direction * WatcherPassageProbe, out var hit, agent.areaMask))
            {
                // No hit means the passage is at least the probe length.
                return WatcherPassageProbe;
            }
            return hit.distance;
        }

        private void WatcherBeginTeleport(float now, AnklagerTeleportMode mode, Vector3 destination, AnklagerActor face, Vector3 lead)
        {
            _watcherTeleportLast = now;
            // The next teleport waits a cooldown that depends on the target's stage.
            _watcherTeleportNext = now + AnklagerWatcherTeleport.Cooldown(
                AnklagerSeams.Ledger.Stage(this, _watcherChoice.Target), Plugin.ModConfig.TeleportCooldownSeconds.Value);
            HostPlaySound(AnklagerSound.TeleportOut, 1f, 1f);
            HostBurst(AnklagerBurst.TeleportOut, WatcherHead(), 1f);
            // Fades out and stops; the Out phase lasts 0.45 s.
            HostSetFade(0f);
            HostStop();
            _watcherTeleportPhase = WatcherTeleportPhase.Out;
            _watcherTeleportPhaseEnds = now + 0.45f;
            _watcherTeleportTo = destination;
            // The landing side comes from the face actor, or stays the creature's own when that
            // cannot be read.
            _watcherTeleportOutside = WatcherActorOutside(face, out bool outside) ? outside : isOutside;
            _watcherTeleportFace = face;
            _watcherTeleportMode = mode;
            // Marks the face actor as blind-teleported toward, with the landing as lead.
            WatcherNoteLead(face, lead, now);
        }

        private void WatcherTeleportStep(float now)
        {
            if (!WatcherTeleporting)
            {
                return;
            }
            // Movement stays stopped during every phase.
            HostStop();
            if (now < _watcherTeleportPhaseEnds)
            {
                return;
            }
            switch (_watcherTeleportPhase)
            {
                case WatcherTeleportPhase.Out:
                    // Out ends with the landing and the in-effects; In lasts 0.1 s, then fade
                    // returns and Settle lasts 0.3 s, 0.85 s in all.
                    WatcherLand();
                    HostPlaySound(AnklagerSound.TeleportIn, 1f, 1f);
                    HostBurst(AnklagerBurst.TeleportIn, WatcherHead(), 1f);
                    _watcherTeleportPhase = WatcherTeleportPhase.In;
                    _watcherTeleportPhaseEnds = now + 0.1f;
                    break;
                case WatcherTeleportPhase.In:
                    HostSetFade(1f);
                    _watcherTeleportPhase = WatcherTeleportPhase.Settle;
                    _watcherTeleportPhaseEnds = now + 0.3f;
                    break;
                default:
                    _watcherTeleportPhase = WatcherTeleportPhase.None;
                    break;
            }
        }

        private void WatcherLand()
        {
            var from = transform.position;
            var to = _watcherTeleportTo;
            // The creature stays where it is when the face actor has gone or the spot has filled
            // since the search; the in-sound and burst still play.
            if (!AnklagerActors.IsPresent(_watcherTeleportFace))
            {
                if (Plugin.ModConfig.DebugLogs.Value)
                {
                    Plugin.Log.LogInfo($"[Anklager] Teleport {_watcherTeleportMode}: {_watcherTeleportFace} is gone; it stays at {from}.");
                }
                return;
            }
            if (!WatcherRoomAt(to))
            {
                if (Plugin.ModConfig.DebugLogs.Value)
                {
                    Plugin.Log.LogInfo($"[Anklager] Teleport {_watcherTeleportMode}: no room at {to} any more; it stays at {from}.");
                }
                return;
            }
            WatcherRelocate(to);
            if (AnklagerActors.TryGetPoints(_watcherTeleportFace, out _, out _, out var feet))
            {
                // Faces the actor's feet on arrival.
                transform.rotation = Quaternion.Euler(0f, WatcherYawTo(to, feet), 0f);
            }
            bool crossed = _watcherTeleportOutside != isOutside;
            if (crossed)
            {
                SetEnemyOutside(_watcherTeleportOutside);
                // A crossed side updates the base flag and the network mirror, which clients apply
                // in WatcherUpdate.
                _watcherOutside.Value = _watcherTeleportOutside;
            }
            if (Plugin.ModConfig.DebugLogs.Value)
            {
                string side = crossed ? (_watcherTeleportOutside ? ", now outside" : ", now inside") : string.Empty;
                Plugin.Log.LogInfo($"[Anklager] Teleport {_watcherTeleportMode} toward {_watcherTeleportFace}: {from} -> {to}{side}.");
            }
        }

        private void WatcherRelocate(Vector3 position)
        {
            if (agent != null)
            {
                // The agent is off while the transform moves and on again at the new spot.
                agent.enabled = false;
            }
            transform.position = position;
            if (agent != null)
            {
                agent.enabled = true;
            }
            serverPosition = position;
            // Clients get the new position by RPC; the destination is reset to the spot, and the
            // stuck timer clears.
            WatcherTeleportClientRpc(position);
            SetDestinationToPosition(position, checkForPath: false);
            _watcherDestinationWaiting = true;
            _watcherStuck = default(AnklagerWatcherStuck);
        }

        [ClientRpc]
        private void WatcherTeleportClientRpc(Vector3 position)
        {
            if (IsServer)
            {
                // The host already moved itself in WatcherRelocate.
                return;
            }
            transform.position = position;
            serverPosition = position;
        }

        /// <summary>
        /// A player was hurt or killed: the report goes to the host's witness service.
        /// </summary>
        internal static void WitnessReport(PlayerControllerB victim, AnklagerActor attacker, int damage, bool killed, Vector3 scene)
        {
            if (victim == null)
            {
                return;
            }
            // The first spawned shell carries the report; with none, the report is logged as not
            // sent and dropped.
            var shell = FirstSpawned();
            if (shell == null)
            {
                LogNotSent(victim, attacker, killed, "no Anklager is spawned on this machine");
                return;
            }
            if (shell.IsServer || shell.IsHost)
            {
                // The host hands the report straight to its witness service.
                HostReceiveHarm(victim, attacker, damage, killed, scene);
                return;
            }
            // Client: the victim's owner tells the host.
            shell.WitnessHarmServerRpc((int)victim.playerClientId, (byte)attacker.Kind, attacker.Id,
                damage, killed, scene);
        }

        /// <summary>
        /// Logs a dropped report and the reason it was not sent.
        /// </summary>
        internal static void LogNotSent(PlayerControllerB victim, AnklagerActor attacker, bool killed, string reason)
        {
            // Logged only with debug logs on.
            if (Plugin.ModConfig.DebugLogs.Value)
            {
                Plugin.Log.LogInfo(
                    $"[Anklager] {(killed ? "Death" : "Injury")} of {AnklagerActors.From(victim)} by {attacker} is not sent to the host: {reason}.");
            }
        }

        /// <summary>A client's report of harm to its own player.</summary>
        [ServerRpc(RequireOwnership = false)]
        private void WitnessHarmServerRpc(int victimSlot, byte attackerKind, ulong attackerId,
            int damage, bool killed, Vector3 scene, ServerRpcParams rpcParams = default)
        {
            // The victim's slot is the server's own fact; the attacker is what the sender says.
            var victim = ObnoTec.Shared.VictimRpc.FromSlot(victimSlot);
            var attacker = AnklagerActor.FromWire(attackerKind, attackerId);
            // The report counts only when the sender owns the victim's slot; otherwise the refusal
            // is logged with its reason.
            if (ObnoTec.Shared.VictimRpc.SenderOwnsSlot(rpcParams.Receive.SenderClientId, victim))
            {
                HostReceiveHarm(victim, attacker, damage, killed, scene);
            }
            else
            {
                AnklagerWitnessService.LogNoCrime(attacker, AnklagerActor.Player(victimSlot), killed,
                    victim == null ? AnklagerHarmVerdict.UnknownVictim : AnklagerHarmVerdict.SenderNotOwner);
            }
        }

        private static void HostReceiveHarm(PlayerControllerB victim, AnklagerActor attacker,
            int damage, bool killed, Vector3 scene)
        {
            try
            {
                // Negative damage is raised to 0 before the report.
                AnklagerSeams.WitnessService?.HostReport(
                    attacker,
                    AnklagerActors.From(victim),
                    false,
                    Math.Max(damage, 0),
                    killed,
                    AnklagerWitnessService.PlayerFullHealth,
                    scene);
            }
            catch (Exception error)
            {
                Fault(nameof(WitnessReport), error);
            }
        }

        internal static void WitnessNameKiller(EnemyAI enemy, AnklagerActor killer)
        {
            var shell = FirstSpawned();
            // Only player killers are named.
            if (shell == null || !killer.IsPlayer)
            {
                return;
            }
            if (shell.IsServer || shell.IsHost)
            {
                AnklagerSeams.WitnessService?.HostNoteKiller(AnklagerActors.From(enemy), killer);
                return;
            }
            // Clients send the creature id and the killer's id as a slot.
            shell.WitnessKillerServerRpc(enemy.NetworkObjectId, (int)killer.Id);
        }

        /// <summary>
        /// A client names the player who killed a creature.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void WitnessKillerServerRpc(ulong enemyId, int killerSlot, ServerRpcParams rpcParams = default)
        {
            var enemy = AnklagerActors.Enemy(AnklagerActor.Enemy(enemyId));
            var killer = ObnoTec.Shared.VictimRpc.FromSlot(killerSlot);
            // Unknown creatures or slots end the call.
            if (enemy == null || killer == null)
            {
                return;
            }
            try
            {
                ulong sender = rpcParams.Receive.SenderClientId;
                // Both ownership facts, killer slot and creature owner, go to the service, which
                // makes the decision.
                AnklagerSeams.WitnessService?.HostReceiveKiller(
                    AnklagerActors.From(enemy),
                    AnklagerActors.From(killer),
                    ObnoTec.Shared.VictimRpc.SenderOwnsSlot(sender, killer),
                    enemy.OwnerClientId == sender);
            }
            catch (Exception error)
            {
                Fault("WitnessKiller", error);
            }
        }

        private static AnklagerAI FirstSpawned()
        {
            // Returns the first spawned shell in list order, or null.
            for (int index = 0; index < LiveList.Count; index++)
            {
                if (LiveList[index] != null && LiveList[index].IsSpawned)
                {
                    return LiveList[index];
                }
            }
            return null;
        }

        /// <summary>
        /// One creature's first-pass measurements from a blast, reused in the second pass.
        /// </summary>
        private readonly struct JudgementEnemyHit
        {
            internal readonly EnemyAI Enemy;
            internal readonly AnklagerActor Actor;
            internal readonly float Distance;
            internal readonly float Exposure;
            internal readonly Vector3 Centre;

            internal JudgementEnemyHit(EnemyAI enemy, AnklagerActor actor, float distance, float exposure, Vector3 centre)
            {
                Enemy = enemy;
                Actor = actor;
                Distance = distance;
                Exposure = exposure;
                Centre = centre;
            }
        }

        /// <summary>
        /// Teleport phases in order; None means no teleport is running.
        /// </summary>
        private enum WatcherTeleportPhase : byte
        {
            None = 0,
            Out = 1,
            In = 2,
            Settle = 3,
        }

        /// <summary>
        /// Per-actor memory, last seen position and teleport lead; it is a struct, so each change
        /// is written back into the dictionary.
        /// </summary>
        private struct WatcherTrack
        {
            internal AnklagerWatcherMemory Memory;
            internal Vector3 LastPos;
            internal Vector3 Lead;
        }
    }
}
