using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace RalraTec
{
    /// <summary>
    /// Host-owned state machine that stages the haunt before committing to a
    /// kill: horn and a dimmed look, voice lines, a sighting, a room-confined
    /// nightmare flash, and finally a telegraphed reckoning that leads to the
    /// kill. Clients only play the effects meant for the haunted player.
    /// </summary>
    public sealed class BoiledOneExhaustion : NetworkBehaviour
    {
        IBoiledOneHaunt _haunt;
        BoiledOneAI _ai;
        BoiledOneDoors _doors;
        BoiledOneScreen _screen;
        BoiledOneExhaustionModel _model;

        void Awake()
        {
            _haunt = GetComponent<IBoiledOneHaunt>();
            _ai = GetComponent<BoiledOneAI>();
            _doors = GetComponent<BoiledOneDoors>();
            _screen = GetComponent<BoiledOneScreen>();
        }

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            if (IsServer)
            {
                _model = new BoiledOneExhaustionModel();
            }
        }

        public override void OnNetworkDespawn()
        {
            _model = null;
            base.OnNetworkDespawn();
        }

        void Update()
        {
            if (_haunt == null || !IsSpawned)
            {
                return;
            }

            if (IsServer && _model != null)
            {
                AdvanceHost();
            }
        }

        /// <summary>Server only: sends the vanish blink to the haunted player.</summary>
        internal void NotifyVanishBlink(PlayerControllerB target)
        {
            if (!IsServer || !IsSpawned || _haunt == null || target == null)
            {
                return;
            }

            if (_haunt.Phase != BoiledOnePhase.Haunting ||
                _haunt.TargetInShip ||
                target.isInHangarShipRoom ||
                target.isPlayerDead ||
                !target.isPlayerControlled)
            {
                return;
            }

            PlayEffectsClientRpc((byte)BoiledOneExhaustionEvents.VanishBlink, target.actualClientId, ObnoTec.Shared.VictimRpc.TargetOnly(target));
        }

        /// <summary>
        /// Server tick. The room scan must run before Advance: ScareFlash is only emitted on the
        /// tick that leaves VoiceSighting, so this tick's roomTileIndex is the one the door lock
        /// uses.
        /// </summary>
        void AdvanceHost()
        {
            PlayerControllerB target = _haunt.Target;
            bool haunting = _haunt.Phase == BoiledOnePhase.Haunting;
            if (haunting && !_haunt.TargetInShip && target != null)
            {
                // The model is not advanced on this tick, so the stage timers freeze while the
                // target is in the hangar, dead or uncontrolled. If the haunt itself reports
                // TargetInShip, the tick instead goes through Advance, which can step back from
                // ExecutionPending.
                if (target.isInHangarShipRoom || target.isPlayerDead || !target.isPlayerControlled)
                {
                    return;
                }
            }

            bool stageable = haunting &&
                             target != null &&
                             !_haunt.TargetInShip &&
                             target.isPlayerControlled &&
                             !target.isPlayerDead &&
                             !target.isInHangarShipRoom;

            // While the execution beat runs, keep trying to place the body;
            // the attempt becomes urgent once the beat is about to end.
            if (stageable && _model.Stage == BoiledOneEscalationStage.ExecutionPending &&
                !_haunt.IsPresent && _ai != null)
            {
                // Uses the same deltaTime the model is about to add. For example, 0.60 s elapsed
                // plus a 0.06 s frame reaches the 0.65 s beat, so this is the last placement try
                // before the kill attempt.
                bool urgent = _model.ReckoningElapsed + Time.deltaTime >=
                              BoiledOneExhaustionModel.ExecutionBeatSeconds;
                _ai.TryStage4ReckoningPlacement(target, urgent);
            }

            // Scan the player's room during the sighting so the door lock can
            // be confined to a real, lockable interior.
            int roomTileIndex = -1;
            bool inLockableRoom = false;
            // Outside VoiceSighting the index stays -1 and inLockableRoom stays false, so
            // TriggerStage3Nightmare then locks no doors.
            if (stageable && _model.Stage == BoiledOneEscalationStage.VoiceSighting)
            {
                BoiledOneRoomMap.EnsureBuilt(RoundManager.Instance);
                inLockableRoom = BoiledOneRoomMap.TryGetQualifyingRoom(
                    target.transform.position,
                    out roomTileIndex);
            }

            // With a teammate nearby, the victim's staging is paced slower by
            // the configured multiplier.
            BoiledOneExhaustionSettings settings = Plugin.ModConfig.ReadExhaustionSettings();
            // Settings are read on every tick, so config changes take effect mid-haunt.
            BoiledOneExhaustionEvents events = _model.Advance(
                Time.deltaTime,
                _haunt,
                in settings,
                TeammatePaceMultiplier(target),
                inLockableRoom);

            if (events == BoiledOneExhaustionEvents.None)
            {
                return;
            }

            // Advance may have reset on a target change, so the target is read again before
            // sending anything.
            target = _haunt.Target;
            if (target == null)
            {
                return;
            }

            // The model emits at most one world event per tick (sighting, scare, reckoning or
            // dismiss), so this else-if chain handles each one.
            if ((events & BoiledOneExhaustionEvents.ScareFlash) != 0)
            {
                // Judge by whether the stage can be held, not by the last tick's IsPresent.
                if (!stageable || _haunt.Phase != BoiledOnePhase.Haunting || _haunt.TargetInShip)
                {
                    // Keeps every listed flag but ScareFlash, so clients are not told about a
                    // flash the host did not stage. The model has still moved on to NightmareRoom.
                    events &= BoiledOneExhaustionEvents.HornAndDim |
                              BoiledOneExhaustionEvents.Whisper |
                              BoiledOneExhaustionEvents.VanishBlink |
                              BoiledOneExhaustionEvents.ReckoningFlash |
                              BoiledOneExhaustionEvents.SightingManifest |
                              BoiledOneExhaustionEvents.ReckoningManifest |
                              BoiledOneExhaustionEvents.DismissManifest;
                }
                else
                {
                    TriggerStage3Nightmare(target, roomTileIndex);
                }
            }
            else if ((events & BoiledOneExhaustionEvents.SightingManifest) != 0)
            {
                if (stageable && _ai != null)
                {
                    _ai.TriggerStage2Sighting(target, Plugin.ModConfig.ApparitionDwellSeconds.Value);
                }
            }
            else if ((events & BoiledOneExhaustionEvents.ReckoningManifest) != 0)
            {
                if (stageable && _ai != null && !_ai.TryStage4ReckoningPlacement(target, false))
                {
                    // The manifestation is dropped, but the ExecutionPending block above keeps
                    // retrying placement on each tick until the beat ends.
                    _ai.DismissManifestation();
                }
            }
            else if ((events & BoiledOneExhaustionEvents.DismissManifest) != 0)
            {
                if (_ai != null)
                {
                    _ai.DismissManifestation();
                }
            }

            // Manifest and dismiss flags are server-only. If nothing client-facing is left, no RPC
            // is sent.
            BoiledOneExhaustionEvents clientEvents = events & BoiledOneExhaustionModel.ClientEffectMask;
            if (clientEvents == BoiledOneExhaustionEvents.None)
            {
                return;
            }

            PlayEffectsClientRpc((byte)clientEvents, target.actualClientId, ObnoTec.Shared.VictimRpc.TargetOnly(target));
        }

        // Server only. Places the nightmare flash and locks the player's room.
        void TriggerStage3Nightmare(PlayerControllerB target, int roomTileIndex)
        {
            double now = NetworkManager.ServerTime.Time;
            float lockSeconds = Plugin.ModConfig.DoorHoldSeconds.Value;
            // The dwell is never shorter than 2 s; a setting of 0.5 gives 2.
            float dwellSeconds = System.Math.Max(Plugin.ModConfig.ApparitionDwellSeconds.Value, 2f);

            // Flash placement and the door lock are independent. The doors lock whenever a
            // qualifying room was found, even if the flash could not be placed.
            if (_ai != null && _ai.TryNightmareFlashPlacement(target, roomTileIndex))
            {
                _ai.CommitStage3Nightmare(now, dwellSeconds);
            }

            if (roomTileIndex >= 0 && _doors != null)
            {
                _doors.LockRoomDoors(roomTileIndex, now, lockSeconds);
            }
        }

        // 1.0 when alone or the multiplier is 1.
        static float TeammatePaceMultiplier(PlayerControllerB target)
        {
            float multiplier = Plugin.ModConfig.TeammateExhaustionMultiplier.Value;
            StartOfRound round = StartOfRound.Instance;
            // Values of 1 or more never speed the pace up; they return 1 without scanning. A value
            // of 0 or less is clamped to 0 in Advance, which stalls the scaled stages while a
            // teammate is near.
            if (multiplier >= 1f || target == null || round == null)
            {
                return 1f;
            }

            PlayerControllerB[] roster = round.allPlayerScripts;
            Vector3 targetPos = target.transform.position;
            // The first qualifying teammate decides; more teammates do not slow the pace further.
            for (int i = 0; i < roster.Length; i++)
            {
                PlayerControllerB player = roster[i];
                if (player != null &&
                    BoiledOneExhaustionRules.CountsAsTeammate(
                        player == target,
                        player.isPlayerControlled,
                        player.isPlayerDead,
                        (targetPos - player.transform.position).sqrMagnitude))
                {
                    return multiplier;
                }
            }

            return 1f;
        }

        [ClientRpc]
        void PlayEffectsClientRpc(byte events, ulong targetClientId, ClientRpcParams clientRpcParams = default)
        {
            // The RPC is already addressed to the victim, but the host also runs client RPCs, so
            // the local player is checked here as well.
            if (_haunt == null || !ObnoTec.Shared.VictimRpc.IsLocalVictim(targetClientId) || !_haunt.IsLocalTarget)
            {
                return;
            }

            _screen.Play((BoiledOneExhaustionEvents)events);
        }
    }

    /// <summary>
    /// Pure stage machine: elapsed time, config, and the haunt snapshot go in;
    /// which effect requests to make come out. No networking involved, so the
    /// escalation rules can be tested on their own.
    /// </summary>
    internal sealed class BoiledOneExhaustionModel
    {
        /// <summary>Events that the client effect RPC carries.</summary>
        public const BoiledOneExhaustionEvents ClientEffectMask =
            BoiledOneExhaustionEvents.HornAndDim | BoiledOneExhaustionEvents.Whisper |
            BoiledOneExhaustionEvents.ScareFlash | BoiledOneExhaustionEvents.VanishBlink |
            BoiledOneExhaustionEvents.ReckoningFlash;

        /// <summary>Real-time length of the execution beat before the kill is attempted.</summary>
        internal const float ExecutionBeatSeconds = 0.65f;

        /// <summary>
        /// The budget is per haunt: only ResetForNewHaunt refills it, so looping cycles with the
        /// kill disabled stop whispering after two lines.
        /// </summary>
        const int MaxVoiceLines = 2;

        BoiledOneEscalationStage _stage;
        float _stageElapsed;
        float _roomWaitElapsed;
        float _reckoningElapsed;
        int _voiceLinesUsed;
        BoiledOnePhase _seenPhase;
        PlayerControllerB _seenTarget;

        public BoiledOneEscalationStage Stage => _stage;

        /// <summary>Seconds spent in the current stage (scaled by the pace multiplier).</summary>
        public float StageElapsed => _stageElapsed;

        /// <summary>Raw seconds spent waiting for a qualifying room during a sighting.</summary>
        public float ScareFlashRoomWaitElapsed => _roomWaitElapsed;

        public float ReckoningElapsed => _reckoningElapsed;

        public int VoiceLinesUsed => _voiceLinesUsed;

        /// <summary>
        /// How long a stage lasts before escalating again. The stage interval
        /// setting sets the base pace; the buildup ends sooner.
        /// </summary>
        public static float StageDurationSeconds(
            BoiledOneEscalationStage stage,
            float stageIntervalSeconds)
        {
            // The interval is floored at 1 s. With 10 s: Buildup 8, Omen 10, VoiceSighting 10,
            // NightmareRoom 9, while ExecutionPending is always 0.65. With 0.4 s: Buildup 0.8.
            float interval = System.Math.Max(1f, stageIntervalSeconds);

            switch (stage)
            {
                case BoiledOneEscalationStage.Buildup:
                    return interval * 0.8f;
                case BoiledOneEscalationStage.Omen:
                    return interval * 1f;
                case BoiledOneEscalationStage.VoiceSighting:
                    return interval * 1f;
                case BoiledOneEscalationStage.NightmareRoom:
                    return interval * 0.9f;
                case BoiledOneEscalationStage.ExecutionPending:
                default:
                    return ExecutionBeatSeconds;
            }
        }

        /// <summary>
        /// Advances the escalation and returns what to request this tick.
        /// Resets to Buildup whenever a kill finishes, the target changes, or
        /// the haunt goes idle or rests.
        /// </summary>
        /// <param name="paceMultiplier">
        /// Multiplier in (0, 1] from the teammate multiplier — fewer seconds of
        /// escalation per tick when other players are near.
        /// </param>
        /// <param name="inLockableRoom">
        /// True while the target is inside a real lockable room; the
        /// room-confined flash stalls (up to the configured wait) over open areas.
        /// </param>
        public BoiledOneExhaustionEvents Advance(
            float deltaSeconds,
            IBoiledOneHaunt haunt,
            in BoiledOneExhaustionSettings settings,
            float paceMultiplier = 1f,
            bool inLockableRoom = false)
        {
            BoiledOnePhase phase = haunt.Phase;
            PlayerControllerB target = haunt.Target;
            // Observed before the phase check, so resets happen even on ticks that return None.
            ObserveHaunt(phase, target);

            if (phase != BoiledOnePhase.Haunting || target == null)
            {
                return BoiledOneExhaustionEvents.None;
            }

            if (haunt.TargetInShip)
            {
                // The player reached the ship mid-execution; step back to the nightmare stage.
                if (_stage == BoiledOneEscalationStage.ExecutionPending)
                {
                    // The full nightmare dwell must pass again, and it emits a fresh
                    // ReckoningFlash and ReckoningManifest. The dwell stages simply freeze while
                    // the target is in the ship.
                    _stage = BoiledOneEscalationStage.NightmareRoom;
                    _stageElapsed = 0f;
                    _reckoningElapsed = 0f;
                }

                return BoiledOneExhaustionEvents.None;
            }

            // scaledDt drives the dwell stages; raw time drives the execution
            // beat. Negative time can never rewind the machine.
            float rawDt = deltaSeconds > 0f ? System.Math.Min(deltaSeconds, 0.5f) : 0f;
            // Only the scaled stages use this. The room wait and the execution beat run on raw
            // time regardless of teammates.
            float multiplier = paceMultiplier > 0f ? paceMultiplier : 0f;
            float scaledDt = rawDt * multiplier;

            switch (_stage)
            {
                case BoiledOneEscalationStage.Buildup:
                    return AdvanceBuildup(scaledDt, in settings);

                case BoiledOneEscalationStage.Omen:
                    return AdvanceOmen(scaledDt, in settings);

                case BoiledOneEscalationStage.VoiceSighting:
                    return AdvanceVoiceSighting(rawDt, scaledDt, inLockableRoom, in settings);

                case BoiledOneEscalationStage.NightmareRoom:
                    return AdvanceNightmareRoom(scaledDt, in settings);

                case BoiledOneEscalationStage.ExecutionPending:
                    return AdvanceExecutionPending(rawDt, haunt, in settings);

                default:
                    return BoiledOneExhaustionEvents.None;
            }
        }

        BoiledOneExhaustionEvents AdvanceBuildup(
            float scaledDt,
            in BoiledOneExhaustionSettings settings)
        {
            _stageElapsed += scaledDt;
            if (_stageElapsed < StageDurationSeconds(
                    BoiledOneEscalationStage.Buildup,
                    settings.StageIntervalSeconds))
            {
                return BoiledOneExhaustionEvents.None;
            }

            _stage = BoiledOneEscalationStage.Omen;
            // Any overshoot past the stage duration is dropped, not carried into the next stage.
            _stageElapsed = 0f;

            return settings.HornAndDim
                ? BoiledOneExhaustionEvents.HornAndDim
                : BoiledOneExhaustionEvents.None;
        }

        BoiledOneExhaustionEvents AdvanceOmen(
            float scaledDt,
            in BoiledOneExhaustionSettings settings)
        {
            _stageElapsed += scaledDt;
            if (_stageElapsed < StageDurationSeconds(
                    BoiledOneEscalationStage.Omen,
                    settings.StageIntervalSeconds))
            {
                return BoiledOneExhaustionEvents.None;
            }

            _stage = BoiledOneEscalationStage.VoiceSighting;
            _stageElapsed = 0f;

            // The sighting always manifests; horn and voice follow their settings.
            BoiledOneExhaustionEvents events = BoiledOneExhaustionEvents.SightingManifest;
            if (settings.HornAndDim)
            {
                events |= BoiledOneExhaustionEvents.HornAndDim;
            }

            if (TryConsumeVoiceLine(in settings))
            {
                events |= BoiledOneExhaustionEvents.Whisper;
            }

            return events;
        }

        BoiledOneExhaustionEvents AdvanceVoiceSighting(
            float rawDt,
            float scaledDt,
            bool inLockableRoom,
            in BoiledOneExhaustionSettings settings)
        {
            float stageDuration = StageDurationSeconds(
                BoiledOneEscalationStage.VoiceSighting,
                settings.StageIntervalSeconds);

            // The held dwell scales; the wait for a room does not, so a looping
            // player in the open gets at most the capped wait before escalation.
            if (_stageElapsed < stageDuration)
            {
                _stageElapsed += scaledDt;
                if (_stageElapsed < stageDuration)
                {
                    return BoiledOneExhaustionEvents.None;
                }
            }

            // With ScareFlash or PreferLockableRoom off, there is no room wait and the stage
            // escalates as soon as the dwell ends.
            if (settings.ScareFlash && settings.PreferLockableRoom && !inLockableRoom)
            {
                // A negative wait counts as 0. A 5 s wait allows at most 5 real seconds in the
                // open after the dwell, whatever the teammate pace.
                float waitLimit = System.Math.Max(0f, settings.ScareFlashRoomWaitSeconds);
                if (_roomWaitElapsed < waitLimit)
                {
                    _roomWaitElapsed += rawDt;
                    if (_roomWaitElapsed < waitLimit)
                    {
                        return BoiledOneExhaustionEvents.None;
                    }
                }
            }

            _stage = BoiledOneEscalationStage.NightmareRoom;
            _stageElapsed = 0f;
            _roomWaitElapsed = 0f;

            BoiledOneExhaustionEvents events = BoiledOneExhaustionEvents.None;
            if (settings.ScareFlash)
            {
                events |= BoiledOneExhaustionEvents.ScareFlash;
            }

            if (settings.HornAndDim)
            {
                events |= BoiledOneExhaustionEvents.HornAndDim;
            }

            if (TryConsumeVoiceLine(in settings))
            {
                events |= BoiledOneExhaustionEvents.Whisper;
            }

            return events;
        }

        BoiledOneExhaustionEvents AdvanceNightmareRoom(
            float scaledDt,
            in BoiledOneExhaustionSettings settings)
        {
            _stageElapsed += scaledDt;
            if (_stageElapsed < StageDurationSeconds(
                    BoiledOneEscalationStage.NightmareRoom,
                    settings.StageIntervalSeconds))
            {
                return BoiledOneExhaustionEvents.None;
            }

            _stageElapsed = 0f;
            if (!settings.KillEnabled)
            {
                // With the kill disabled the sighting is the climax; the cycle
                // starts over and the sighting is held again.
                _stage = BoiledOneEscalationStage.Buildup;
                BoiledOneExhaustionEvents events = BoiledOneExhaustionEvents.SightingManifest;
                if (settings.HornAndDim)
                {
                    events |= BoiledOneExhaustionEvents.HornAndDim;
                }

                return events;
            }

            _stage = BoiledOneEscalationStage.ExecutionPending;
            _reckoningElapsed = 0f;

            BoiledOneExhaustionEvents reckoningEvents =
                BoiledOneExhaustionEvents.ReckoningFlash |
                BoiledOneExhaustionEvents.ReckoningManifest;
            if (settings.HornAndDim)
            {
                reckoningEvents |= BoiledOneExhaustionEvents.HornAndDim;
            }

            return reckoningEvents;
        }

        BoiledOneExhaustionEvents AdvanceExecutionPending(
            float rawDt,
            IBoiledOneHaunt haunt,
            in BoiledOneExhaustionSettings settings)
        {
            if (!settings.KillEnabled)
            {
                // Handles the kill being switched off mid-beat: the manifestation is dismissed and
                // the cycle restarts.
                _stage = BoiledOneEscalationStage.Buildup;
                _stageElapsed = 0f;
                _reckoningElapsed = 0f;

                return BoiledOneExhaustionEvents.DismissManifest;
            }

            _reckoningElapsed += rawDt;

            // If TryBeginKill refuses, the elapsed time stays past the beat and the attempt
            // repeats on every tick. Meanwhile the host's placement retries run as urgent.
            if (_reckoningElapsed >= ExecutionBeatSeconds &&
                haunt.TryBeginKill(BoiledOneKillTrigger.Exhaustion))
            {
                ResetForNewHaunt();
            }

            return BoiledOneExhaustionEvents.None;
        }

        /// <summary>Returns true when the per-hunt voice line budget allows another line.</summary>
        bool TryConsumeVoiceLine(in BoiledOneExhaustionSettings settings)
        {
            if (!settings.Whisper || _voiceLinesUsed >= MaxVoiceLines)
            {
                return false;
            }

            _voiceLinesUsed++;
            return true;
        }

        void ObserveHaunt(BoiledOnePhase phase, PlayerControllerB target)
        {
            bool finishedKilling =
                _seenPhase == BoiledOnePhase.Killing &&
                phase != BoiledOnePhase.Killing;

            // The object cast compares the raw reference and skips Unity's null override, so a
            // destroyed previous target still counts as seen. A first sighting after null is never
            // a change.
            bool targetChanged =
                (object)_seenTarget != null &&
                !ReferenceEquals(_seenTarget, target);

            bool hauntEnded =
                phase == BoiledOnePhase.Dormant ||
                phase == BoiledOnePhase.Resting;

            // Recorded before any reset so that the next tick compares against this one.
            _seenPhase = phase;
            _seenTarget = target;

            if (finishedKilling || targetChanged || hauntEnded)
            {
                ResetForNewHaunt();
            }
        }

        void ResetForNewHaunt()
        {
            _stage = BoiledOneEscalationStage.Buildup;
            _stageElapsed = 0f;
            _roomWaitElapsed = 0f;
            _reckoningElapsed = 0f;
            _voiceLinesUsed = 0;
        }
    }

    /// <summary>Pure rules for exhaustion pacing (unit-testable without a world).</summary>
    internal static class BoiledOneExhaustionRules
    {
        /// <summary>
        /// Compared squared: 17 m gives 289, and a player at exactly 17 m does not count.
        /// </summary>
        const float TeammateRadiusMetres = 17f;

        /// <summary>
        /// Any controlled, living player who is not the target counts as a
        /// teammate within 17 metres, which slows the escalation
        /// (see the teammate exhaustion multiplier setting).
        /// </summary>
        public static bool CountsAsTeammate(
            bool isTarget,
            bool isControlled,
            bool isDead,
            float distanceSquared)
        {
            if (isTarget || !isControlled || isDead)
            {
                return false;
            }

            float radiusSquared = TeammateRadiusMetres * TeammateRadiusMetres;
            return distanceSquared < radiusSquared;
        }

        /// <summary>
        /// Fear level implied by a set of exhaustion effects; the strongest effect wins.
        /// </summary>
        public static float FearLevel(BoiledOneExhaustionEvents events)
        {
            // None gives 0. ScareFlash, at 0.9, outranks ReckoningFlash at 0.85.
            float fear = 0f;

            if ((events & BoiledOneExhaustionEvents.HornAndDim) != 0)
            {
                fear = System.Math.Max(fear, 0.3f);
            }
            if ((events & BoiledOneExhaustionEvents.Whisper) != 0)
            {
                fear = System.Math.Max(fear, 0.6f);
            }
            if ((events & BoiledOneExhaustionEvents.ReckoningFlash) != 0)
            {
                fear = System.Math.Max(fear, 0.85f);
            }
            if ((events & BoiledOneExhaustionEvents.ScareFlash) != 0)
            {
                fear = System.Math.Max(fear, 0.9f);
            }

            return fear;
        }
    }
}
