/*
 * Runs a networked enemy in three linked parts. In the broadcast, the server places a set of TVs,
 * samples which of them living players watch and advances a replicated BroadcastSnapshot. In the
 * emergence, the body climbs out of a facility TV or the ship screen on a shared clock. In the
 * hunt, a server brain roams, chases and attacks while every machine presents a replicated
 * HuntSnapshot. The overrides fan each frame out to the broadcast, ship door, emergence and hunt
 * steps in that order. Only the server makes decisions and writes the NetworkVariables; clients
 * read them and rebuild visuals, audio and animation from their differences, with sequence
 * counters marking one-off events. A broadcast that reaches Ready, or a committed ship door
 * sequence, calls BeginEmergence; its finish calls BeginHunt; and a static instance list lets
 * round and session resets clear attacks and impaled bodies on every live instance.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using SydeRio.Broadcast;
using SydeRio.Emergence;
using SydeRio.ShipDoor;
using ObnoTec.Shared;
using Random = UnityEngine.Random;

namespace SydeRio;

/// <summary>Locust main enemy: AI, net sync, attacks, presentation, and impale/fling handling.</summary>
public sealed class LocustAI : EnemyAI
{
    /// <summary>
    /// Hash of the Animator bool that HuntAnimate sets from the applied snapshot's crouch flag on
    /// every presentation step.
    /// </summary>
    private static readonly int CrouchedHash = Animator.StringToHash(AnimCrouched);
    private static readonly string[] SpeakStates    = { "Speak1", "Speak2", "Speak3", "Speak4", "Speak5", "Speak6", "Speak7" };
    private static readonly int TvExitHash = Animator.StringToHash("TvExit");

    /// <summary>
    /// Server-side attack sequencer. Begin starts one attack, Step advances it and reports release,
    /// finish or abort events, and ForceAbort ends it early. HuntServerTryBeginAttack refuses while
    /// it is Active or before NextAllowedAttackTime, so only one attack runs at a time.
    /// </summary>
    private readonly HuntAttackStateMachine _huntAttack = new HuntAttackStateMachine();
    /// <summary>
    /// Passed as a method group to Begin, so the attack machine draws its random choices from this
    /// generator.
    /// </summary>
    private readonly System.Random _huntAttackRng = new System.Random();
    private readonly HuntStepTimer _huntSteps = new HuntStepTimer();
    /// <summary>
    /// Snapshot last applied on this machine. HuntApplyLatest compares the replicated value against
    /// it, so each change is applied once, and HuntApply hands it to HuntPresentImpale as the
    /// previous value for spotting new sequence numbers.
    /// </summary>
    private HuntSnapshot _huntApplied = HuntSnapshot.Initial;
    /// <summary>
    /// Index of the Speak animator layer, found in HuntStart. It stays -1 when the layer is absent,
    /// and every Speak crossfade is then skipped.
    /// </summary>
    private int _huntSpeakLayer = -1;

    /// <summary>
    /// Replicated broadcast state. Only the server writes it, through PublishBroadcast,
    /// SetManifested and PlaceTvs; every machine builds TV views and body visibility from it
    /// through OnBroadcastChanged.
    /// </summary>
    private readonly NetworkVariable<BroadcastSnapshot> _broadcast = new NetworkVariable<BroadcastSnapshot>();
    /// <summary>
    /// One view per TV slot. EnsureTvs creates each view on first need on every machine, and
    /// ReleaseBroadcast disposes them; slots past the placed count stay null.
    /// </summary>
    private readonly LocustTvView[] _tvs = new LocustTvView[BroadcastSettings.MaxTvSlots];
    /// <summary>Cached per TV on the server: where a watcher can look, and which way that TV faces.</summary>
    private readonly Vector3[] _tvWatchPoints = new Vector3[BroadcastSettings.MaxTvSlots];
    /// <summary>
    /// Filled only in PlaceTvs on the server, index for index with _tvWatchPoints.
    /// SampleWatchedMask needs an eye in front of the screen (a positive dot with this forward)
    /// before it tests sight.
    /// </summary>
    private readonly Vector3[] _tvForwards = new Vector3[BroadcastSettings.MaxTvSlots];

    /// <summary>
    /// Called at the top of every Update, before any other step.
    /// </summary>
    private readonly ServerOwnershipGuard _ownership = new ServerOwnershipGuard();
    /// <summary>
    /// Replicated emergence stage, start time and pose. BeginEmergence and EmergenceServerFinish
    /// are its only writers, and EmergenceUpdate presents it on every machine.
    /// </summary>
    private readonly NetworkVariable<EmergenceSnapshot> _emergence = new NetworkVariable<EmergenceSnapshot>();
    /// <summary>
    /// Starts at HuntSnapshot.Initial, the same value as _huntApplied. The first HuntApply still
    /// runs, because _huntHasApplied starts false.
    /// </summary>
    private readonly NetworkVariable<HuntSnapshot> _huntSnapshot = new NetworkVariable<HuntSnapshot>(HuntSnapshot.Initial);
    private readonly HuntBrain _huntBrain = new HuntBrain();
    private readonly HuntPosture _huntPosture = new HuntPosture();
    /// <summary>
    /// Picks speech lines and their timing. HuntServerTick asks it every frame and bumps SpeechSeq
    /// whenever it returns a line above zero.
    /// </summary>
    private readonly HuntSpeech _huntSpeech = new HuntSpeech(new System.Random());
    private readonly AISearchRoutine _huntSearch = new AISearchRoutine();
    /// <summary>
    /// Scale 1 until HuntStart replaces it with a body sized from the capsule collider. Sizes,
    /// playback speeds, reach checks and probe distances all read from it.
    /// </summary>
    private HuntBody _huntBody = new HuntBody(1f);
    /// <summary>
    /// Reused sightings buffer, grown to the player array length when needed and never shrunk. Only
    /// the first count entries returned by HuntCollectSightings are valid.
    /// </summary>
    private HuntSighting[] _huntSightings = Array.Empty<HuntSighting>();
    /// <summary>
    /// Server working copy of the hunt snapshot. Server code edits its fields freely, and
    /// HuntPublish pushes it to _huntSnapshot only when it differs, so several edits in one frame
    /// replicate as one write.
    /// </summary>
    private HuntSnapshot _huntServerSnapshot = HuntSnapshot.Initial;
    /// <summary>
    /// Scratch buffers for the headroom probe, each ProbeHitCapacity long. A physics query that
    /// fills its whole buffer counts as a block, so an overfull spot makes the Locust crouch.
    /// </summary>
    private readonly Collider[] _huntProbeColliders = new Collider[ProbeHitCapacity];
    private readonly RaycastHit[] _huntProbeHits = new RaycastHit[ProbeHitCapacity];
    /// <summary>
    /// Bottom and top heights of each collected span, with the matching collider at the same index
    /// in _huntProbeSpanColliders.
    /// </summary>
    private readonly float[] _huntProbeBottoms = new float[ProbeHitCapacity];
    private readonly float[] _huntProbeTops = new float[ProbeHitCapacity];
    private readonly Collider[] _huntProbeSpanColliders = new Collider[ProbeHitCapacity];

    /// <summary>
    /// Interpolated blade samples per frame between last frame's pose and this frame's. The first
    /// frame of a hit window has no previous pose and tests only once.
    /// </summary>
    private const int BladeSweepSubsteps = 3;
    /// <summary>
    /// Used twice: as the entry splatter's scale, and as the fraction of crouch height where the
    /// blade test's line-of-sight origin sits.
    /// </summary>
    private const float EntryBloodSplatterScale = 0.65f;
    /// <summary>
    /// Lower bound written into the local victim's isInGameOverAnimation after an impale kill;
    /// Mathf.Max keeps any longer value already set.
    /// </summary>
    private const float VictimDeathCameraInitialSeconds = 2.2f;

    /// <summary>
    /// Time.time of the last registered contact. The age since then is passed to
    /// IsPinnedBodyLostOnServer.
    /// </summary>
    private float _huntContactTime;
    /// <summary>
    /// Marks continuity of the blade sweep: _huntPrevBladeBase and _huntPrevBladeTip are meaningful
    /// only while this is true. Every attack start, contact, abort, stun or closed window clears
    /// it, so a sweep never spans a jump between unrelated poses.
    /// </summary>
    private bool _huntHasPrevBladePose;
    private Vector3 _huntPrevBladeBase;
    private Vector3 _huntPrevBladeTip;
    private LocustRagdollImpale _huntImpale;
    /// <summary>
    /// De-duplicates the kill RPC: a repeat of the same attack and impale sequence pair is ignored.
    /// Round reset and drop clear the flag, so the next round starts fresh.
    /// </summary>
    private bool _huntHasHandledKillRpc;
    private byte _huntHandledKillAttackSeq;
    private byte _huntHandledKillImpaleSeq;

    /// <summary>
    /// Crossfade durations in seconds. Gaits blend over 0.2, attacks over 0.08 so a swing starts
    /// almost at once, and speech over 0.1 on its own layer.
    /// </summary>
    private const float GaitCrossFade   = 0.2f;
    private const float AttackCrossFade = 0.08f;
    private const float SpeakCrossFade  = 0.1f;
    /// <summary>
    /// Arguments of the local player's HasLineOfSightToPosition test for fear: 80 width, 25 m range
    /// and 5 proximity.
    /// </summary>
    private const float FearSightWidth = 80f;
    private const int FearSightRange = 25;
    private const float FearProximity = 5f;
    /// <summary>
    /// Fear rises at 0.8 toward 1 in Chase and Catch, but toward at most 0.5 while roaming.
    /// </summary>
    private const float FearRate = 0.8f;
    private const float RoamFearCap = 0.5f;
    private const string SpeakLayerName = "Speak";
    private const string SpeakEmptyState = "Empty";

    /// <summary>
    /// Presentation flags, kept on every machine. _huntHasApplied marks that one snapshot was
    /// applied. _huntPresenting marks that the hunt took over the animator. _huntPresentStunned is
    /// the stun-edge tracker. _huntClip is the base-layer clip last crossfaded. _huntSpeaking marks
    /// a speech line in progress.
    /// </summary>
    private bool _huntHasApplied;
    private bool _huntPresenting;
    private bool _huntPresentStunned;
    private HuntClip _huntClip;
    private bool _huntSpeaking;

    // ---- local broadcast state ----
    private const float WatchIntervalSeconds = 0.2f;
    /// <summary>
    /// A watched TV's watch point must lie within 20 m of a player's sight. Switch-off requests
    /// must come from an eye within 6 m of the TV's screen point.
    /// </summary>
    private const int WatchRangeMeters = 20;
    private const float WatchPointDepth = 0.05f;
    private const float SwitchOffReachMeters = 6f;
    /// <summary>Smallest charge change worth publishing.</summary>
    private const float ChargePublishStep = 0.01f;

    /// <summary>
    /// Captured once at network spawn, including inactive children. _bodyCollidersEnabled keeps
    /// each collider's starting enabled flag, so ApplyManifested(true) turns back on only the
    /// colliders that were on and never enables one that began off.
    /// </summary>
    private Renderer[] _bodyRenderers;
    private Collider[] _bodyColliders;
    private bool[] _bodyCollidersEnabled;
    /// <summary>
    /// Limits the client-side SetManifested warning to one log line.
    /// </summary>
    private bool _warnedClientManifest;

    /// <summary>
    /// Server-only broadcast state. The settings and the placement job exist only when the server
    /// spawned unplaced with a TV prefab loaded; a null _placement at the Unplaced tick removes the
    /// Locust.
    /// </summary>
    private BroadcastSettings _broadcastSettings;
    private TvPlacementJob _placement;
    private BroadcastState _broadcastState;
    /// <summary>
    /// _publishedCharge is the charge last written to _broadcast, compared so small drifts are not
    /// replicated. _watchTimer counts down to the next watcher sample. Bit i of _watchedMask is set
    /// when TV i was watched at the last sample.
    /// </summary>
    private float _publishedCharge;
    private float _watchTimer;
    private int _watchedMask;

    // ---- emergence ----
    internal const string AnimCrouched = "Crouched";

    /// <summary>Parent of the model; the fallback when the rig does not match the expected layout.</summary>
    private const string EmergenceVisualPath = "VisualRoot";

    /// <summary>
    /// Limits the client-side BeginEmergence warning to one log line.
    /// </summary>
    private bool _warnedClientEmergence;

    /// <summary>
    /// Recorded by BeginEmergence on the server, for the finish log and the hunt decision in
    /// EmergenceServerFinish.
    /// </summary>
    private Vector3 _emergenceStandPoint;
    private StandResult _emergenceStand;

    /// <summary>
    /// Rig binding is tried only once. A missing VisualRoot or SkinnedMeshRenderer leaves these
    /// fields null, and every later step checks for null.
    /// </summary>
    private bool _emergenceBound;
    private Transform _emergenceVisual;
    private SkinnedMeshRenderer _emergenceBody;
    private Transform[] _emergenceBones;
    /// <summary>Reveal group of each original bone, same order as <see cref="_emergenceBones"/>.</summary>
    private int[] _emergenceGroup;
    /// <summary>Stand-ins the back swaps in before their group's reveal.</summary>
    private Transform[] _emergenceStandIns;
    /// <summary>The array last pushed to the renderer; compared so it is written once per reveal step.</summary>
    private Transform[] _emergenceWorking;

    /// <summary>
    /// Local pose of the visual before pinning; EmergenceEndPresentation restores it.
    /// </summary>
    private Vector3 _emergenceVisualLocalPosition;
    private Quaternion _emergenceVisualLocalRotation;
    /// <summary>
    /// World position of the pinned visual at clock zero: the snapshot start position plus the
    /// visual's local offset turned by the snapshot yaw. EmergencePresent adds the drop on top.
    /// </summary>
    private Vector3 _emergencePinStart;
    /// <summary>Where the pinned <see cref="_emergenceVisual"/> is placed in LateUpdate.</summary>
    private Vector3 _emergencePinPosition;
    private Quaternion _emergencePinRotation;
    /// <summary>
    /// Set while an emergence presents on this machine; LateUpdate pinning and teardown both check
    /// it.
    /// </summary>
    private bool _emergencePresenting;
    /// <summary>
    /// Seconds into the clip. It advances by frame time and is pulled forward on clients that fall
    /// behind the snapshot's age.
    /// </summary>
    private float _emergenceClock;
    /// <summary>
    /// Footsteps already played, compared with the timeline's due count so each step sounds once.
    /// </summary>
    private int _emergenceSteps;
    /// <summary>
    /// Reveal-group value last applied to the bone array. A value of -1 forces the next frame to
    /// rebuild it.
    /// </summary>
    private int _emergenceShown;
    /// <summary>
    /// While held, creatureSFX is pinned each LateUpdate to _emergenceSoundPoint, which is its
    /// local offset carried to the stand point. Its original local position is restored at the end.
    /// </summary>
    private bool _emergenceSoundHeld;
    private Vector3 _emergenceSoundLocalPosition;
    private Vector3 _emergenceSoundPoint;

    // ---- server hunt ----
    private const float ProximityAwarenessPerScale = 4f;

    /// <summary>Acceleration and angular speed during a hunt.</summary>
    private const float AgentAcceleration = 35f;
    /// <summary>
    /// Also the turn rate in degrees per second for HuntTurnToward, so facing during an attack
    /// turns as fast as the agent would.
    /// </summary>
    private const float AgentAngularSpeed = 600f;

    /// <summary>How often the low-headroom probe runs, in seconds.</summary>
    private const float ProbeInterval = 0.1f;

    /// <summary>Radius of each probe deposited along the ground footprint, as a fraction of the stand radius.</summary>
    private const float ProbeRadiusScale = 0.75f;

    /// <summary>Probes are spaced at most this many probe radii apart.</summary>
    private const float ProbeSpacingRadii = 1.5f;

    /// <summary>
    /// Cap on probe points per check. The lower clamp of 2 always tests both the footprint's start
    /// and its end.
    /// </summary>
    private const int MaxProbeSamples = 12;

    /// <summary>Largest vertical slope the probe heading follows along the path.</summary>
    private const float MaxProbeSlope = 1f;

    /// <summary>MiscLevelGeometry layer, added to the probe mask.</summary>
    private const int MiscLevelGeometryLayer = 24;

    /// <summary>Layers the headroom probe leaves out.</summary>
    private const int ProbeIgnoredLayers = (1 << 3) | (1 << 19) | (1 << 20);

    /// <summary>Size of the probe buffers.</summary>
    private const int ProbeHitCapacity = 16;

    /// <summary>Bound for one frame's state edges, so catching up after a stall cannot run away.</summary>
    private const int MaxStateEdgesPerFrame = 3;

    /// <summary>True once the round reset callbacks are registered.</summary>
    private static bool _huntRoundResetRegistered;

    /// <summary>Every spawned Locust instance the round reset must put back to Roam; cleared by <see cref="HuntClearAllInstancesForSession"/> between sessions.</summary>
    private static readonly List<LocustAI> LiveHuntInstances = new List<LocustAI>(4);

    /// <summary>
    /// Set once both audio sources are configured; until then, HuntUpdate retries the configuration
    /// every frame.
    /// </summary>
    private bool _huntAudioReady;
    /// <summary>
    /// The behaviour state the server hunt last entered. It lags currentBehaviourStateIndex until
    /// HuntServerFollowState runs the entry logic for the change.
    /// </summary>
    private LocustState _huntServerState;
    private bool _huntServerStunned;
    private bool _huntMoving;
    /// <summary>
    /// Time since the last headroom probe. It is reset to zero when a probe runs and when a hunt
    /// begins.
    /// </summary>
    private float _huntProbeElapsed;
    /// <summary>
    /// Details of the last blocking probe sample: its index, the sample count, the floor point, the
    /// kind, the collider and the span. They are kept only for the crouch log line.
    /// </summary>
    private int _huntLowSample;
    private int _huntLowSamples;
    private Vector3 _huntLowFloor;
    private string _huntLowKind;
    private Collider _huntLowCollider;
    private float _huntLowBottom;
    private float _huntLowTop;

    /// <summary>
    /// Head transform cache. _huntHeadSearched avoids searching on every call, and _huntHeadWarned
    /// limits the missing-head warning to one.
    /// </summary>
    private Transform _huntHead;
    private bool _huntHeadSearched;
    private bool _huntHeadWarned;

    /// <summary>
    /// Server only: picks a victim and starts an attack, returning true only when one began. A
    /// player qualifies when alive, targetable, accepted by CanInitiate for the current posture and
    /// distances, and in clear line from the probe origin to an aim point. The brain's current
    /// target wins outright when it qualifies; otherwise the nearest qualifying player by
    /// horizontal distance wins.
    /// </summary>
    private bool HuntServerTryBeginAttack(LocustState state)
    {
        StartOfRound round = StartOfRound.Instance;
        // No new attack while one runs, or before the machine's cooldown time.
        if (round == null || _huntAttack.Active || Time.time < _huntAttack.NextAllowedAttackTime) return false;
        PlayerControllerB[] players = round.allPlayerScripts;
        if (players == null || players.Length == 0) return false;
        bool crouched = _huntPosture.Crouched;
        Vector3 basePos = transform.position;
        // Line-of-sight origin at half the crouch height, so the test starts from the same point
        // standing or crouched.
        Vector3 probeOrigin = basePos + Vector3.up * (_huntBody.CrouchHeight * 0.5f);
        int los = round.collidersAndRoomMask;
        int aimIdx = _huntBrain.TargetSlot;
        int bestIdx = -1;
        float bestSqr = float.PositiveInfinity;
        for (int i = 0; i < players.Length; i++)
        {
            PlayerControllerB player = players[i];
            if (player == null) continue;
            bool alive = player.isPlayerControlled && !player.isPlayerDead;
            bool targetable = alive && PlayerIsTargetable(player, false, false, true);
            if (!targetable) continue;
            Vector3 offset = player.transform.position - basePos;
            // CanInitiate judges vertical and horizontal distance separately; the squared
            // horizontal distance ranks the candidates.
            float vertical = Mathf.Abs(offset.y), sqr = offset.x*offset.x + offset.z*offset.z, horizontal = Mathf.Sqrt(sqr);
            if (!_huntAttack.CanInitiate(state, false, Time.time, crouched, alive, targetable, horizontal, vertical, _huntBody)) continue;
            // Aim point for the sight test: the upper spine, else the gameplay camera, else 1.3 m
            // above the feet.
            Vector3 head = player.upperSpine != null ? player.upperSpine.position : (player.gameplayCamera != null ? player.gameplayCamera.transform.position : player.transform.position + Vector3.up * 1.3f);
            if (Physics.Linecast(probeOrigin, head, los, QueryTriggerInteraction.Ignore)) continue;
            // Example: the target is slot 2. Slot 0 at 1 m qualifies first and is recorded, then
            // slot 2 at 3 m replaces it and ends the loop.
            if (i == aimIdx) { bestIdx = i; break; }
            if (sqr < bestSqr) { bestSqr = sqr; bestIdx = i; }
        }
        if (bestIdx < 0) return false;

        // Begin picks the attack for the posture and victim; the rng's Next is passed as a
        // delegate.
        HuntAttackSpec spec = _huntAttack.Begin(crouched, bestIdx, _huntAttackRng.Next);
        // A fresh attack must not sweep from the previous attack's last blade pose, and the socket
        // velocity sample restarts for this attack's release.
        _huntHasPrevBladePose = false;
        EnsureHuntImpale().ResetSocketVelocitySample();
        HuntServerStopMoving();
        EnemyStun.HoldAgent(this);
        _huntMoving = false;
        // The snapshot is rewritten for Catch before the state switch, and the impale fields are
        // cleared for the new attack. CatchSeq grows so clients start the attack presentation even
        // if the previous snapshot was already Catch.
        _huntServerSnapshot.State = (byte)LocustState.Catch;
        _huntServerSnapshot.Crouched = crouched;
        _huntServerSnapshot.Moving = false;
        _huntServerSnapshot.VictimSlot = (short)bestIdx;
        _huntServerSnapshot.AttackKind = (byte)spec.Kind;
        _huntServerSnapshot.CatchSeq++;
        _huntServerSnapshot.ImpaledSlot = -1;
        _huntServerSnapshot.ImpaleState = HuntSnapshot.ImpaleStateNone;
        // Switching first and publishing after sends one snapshot. On the next tick
        // HuntServerFollowState sees Catch, and HuntServerEnter keeps it because the attack is
        // active.
        SwitchToBehaviourState((int)LocustState.Catch);
        HuntPublish();
        Plugin.Log.LogInfo($"[Locust] attack {spec.StateName} started (crouched={crouched}, aim slot {bestIdx})");
        return true;
    }

    /// <summary>Standing/crouching state cadence + windup/off-window aim + exactly-one Finish(); stun pauses it.</summary>
    private void HuntServerCatchTick(bool stunned)
    {
        // Catch tick: the agent is held every tick, and with no active attack the state falls back
        // to Roam. Otherwise Step advances the attack once, and its event decides what happens.
        // Possible outcomes: a release fling, a finish after a kill (back to Roam), a finish after
        // a whiff (Chase if the brain's target is still valid), or an abort that may drop a pinned
        // body.
        EnemyStun.HoldAgent(this);
        if (!_huntAttack.Active)
        {
            if (currentBehaviourStateIndex == (int)LocustState.Catch)
            {
                SwitchToBehaviourState((int)LocustState.Roam);
                _huntServerSnapshot.State = (byte)LocustState.Roam;
                HuntPublish();
            }
            return;
        }
        PlayerControllerB aim = VictimRpc.FromSlot(_huntAttack.AimSlot);
        // A lost aim aborts only during windup. Once the swing is past windup it plays out even if
        // the player dies or leaves.
        bool aimGone = _huntAttack.Phase == HuntAttackPhase.Windup && (aim == null || !aim.isPlayerControlled || aim.isPlayerDead || !PlayerIsTargetable(aim, false, false, true));
        // Checked only with a pinned victim: the impale helper judges, from the slot and the
        // seconds since contact, whether the held body is gone.
        bool corpseLost = _huntAttack.HasPinnedVictim && EnsureHuntImpale().IsPinnedBodyLostOnServer(_huntAttack.ImpaledSlot, Time.time - _huntContactTime);
        // Read before Step, because the release event needs the slot and attack that were current
        // when the fling began.
        int slotBeforeStep = _huntAttack.ImpaledSlot;
        HuntAttackSpec specBeforeStep = _huntAttack.Attack;
        switch (_huntAttack.Step(Time.deltaTime, Time.time, stunned, aimGone, corpseLost))
        {
            case HuntAttackEvent.ReleaseFling: HuntServerReleaseFling(slotBeforeStep, specBeforeStep); break;
            case HuntAttackEvent.FinishKill: HuntFinishAttack("finished (kill)", false); break;
            case HuntAttackEvent.FinishWhiff: HuntFinishAttack("finished (whiff)", true); break;
            // stunned only changes the log text; both aborts go back to Roam and publish.
            case HuntAttackEvent.AbortDrop: HuntAbortAttack(stunned ? "aborted (stunned during lift), corpse dropped" : "aborted (corpse lost), dropped", true); break;
            case HuntAttackEvent.AbortClean: HuntAbortAttack(stunned ? "aborted (stunned)" : "aborted (target lost in windup)", true); break;
            default:
                // No event: while the attack tracks facing, the body turns toward the aimed player
                // at the agent's angular speed.
                if (_huntAttack.IsTrackingFacing && aim != null) HuntTurnToward(aim.transform.position);
                break;
        }
    }

    /// <summary>Sweep-prime + server swing test during the hit window.</summary>
    private void HuntServerTestBladeHit()
    {
        // Server blade test, called from HuntLateUpdate after animation has posed the blade. It
        // sweeps the blade segment from last frame's pose to this frame's and tests it against
        // each living, targetable player's capsule. The nearest hit with a clear line both from a
        // point at 0.65 of crouch height and from the blade base becomes the contact. Stunned or
        // outside the window, the previous pose is forgotten so the next window starts fresh.
        if (EnemyStun.IsStunned(this) || !_huntAttack.IsHitWindowOpen)
        {
            _huntHasPrevBladePose = false;
            return;
        }
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null) return;
        LocustRagdollImpale impale = EnsureHuntImpale();
        HuntAttackSpec spec = _huntAttack.Attack;
        // No blade segment for this attack: nothing is tested, and the previous pose is kept.
        if (!impale.TryGetBladeSegment(in spec, out Vector3 curBase, out Vector3 curTip)) return;
        // Example: with a previous pose there are 3 samples between the two poses, at t = 1/3, 2/3
        // and 1. On the first frame the sweep collapses onto the current pose, and one sample at t
        // = 1 is tested.
        Vector3 sweepBase = _huntHasPrevBladePose ? _huntPrevBladeBase : curBase;
        Vector3 sweepTip = _huntHasPrevBladePose ? _huntPrevBladeTip : curTip;
        int sub = _huntHasPrevBladePose ? BladeSweepSubsteps : 1;
        // The current pose becomes the previous one before testing, so a frame without a hit still
        // continues the sweep next frame.
        _huntPrevBladeBase = curBase; _huntPrevBladeTip = curTip; _huntHasPrevBladePose = true;
        Vector3 pos = transform.position, fwd = transform.forward;
        Vector3 bloodOrigin = pos + Vector3.up * (_huntBody.CrouchHeight * EntryBloodSplatterScale);
        int losMask = round.collidersAndRoomMask;
        HuntVec3 locustPos = new HuntVec3(pos.x, pos.y, pos.z);
        HuntVec3 locustForward = new HuntVec3(fwd.x, fwd.y, fwd.z);
        int bestSlot = -1; PlayerControllerB bestPlayer = null; float bestDist = float.PositiveInfinity;
        PlayerControllerB[] players = round.allPlayerScripts;
        for (int i = 0; i < players.Length; i++)
        {
            PlayerControllerB player = players[i];
            if (player == null || !player.isPlayerControlled || player.isPlayerDead) continue;
            if (!PlayerIsTargetable(player, false, false, true)) continue; // reuse game rule: not grabbable by a monster => cannot be impaled
            Vector3 cap = player.transform.position;
            // Capsule top height above the feet: the camera height clamped to 0.9 to 1.75 m, else
            // 1.55 m. A camera 2.1 m up gives 1.75. The capsule bottom sits 0.35 m up; the capsule
            // radius is 0.32 and the blade radius 0.24.
            float headY = player.gameplayCamera != null ? Mathf.Clamp(player.gameplayCamera.transform.position.y - cap.y, 0.9f, 1.75f) : 1.55f;
            HuntVec3 capA = new HuntVec3(cap.x, cap.y + 0.35f, cap.z), capB = new HuntVec3(cap.x, cap.y + headY, cap.z);
            for (int k = 1; k <= sub; k++) // swing samples along the sweep
            {
                float t = (float)k / sub;
                Vector3 segBase = Vector3.Lerp(sweepBase, curBase, t), segTip = Vector3.Lerp(sweepTip, curTip, t);
                if (!HuntImpalePhysics.TestBladeHit(locustPos, locustForward, new HuntVec3(segBase.x, segBase.y, segBase.z), new HuntVec3(segTip.x, segTip.y, segTip.z), 0.24f, capA, capB, 0.32f, out HuntVec3 hitPoint, out float dist)) continue;
                // A hit no nearer than the best so far is discarded. Distances compare across
                // players, so the nearest player wins.
                if (dist >= bestDist) continue;
                Vector3 hitPointWorld = new Vector3(hitPoint.X, hitPoint.Y, hitPoint.Z);
                // Both lines must be clear, from the body to the hit point and along the blade
                // from its base, so no hit lands through level geometry.
                if (Physics.Linecast(bloodOrigin, hitPointWorld, losMask, QueryTriggerInteraction.Ignore)) continue;
                if (Physics.Linecast(segBase, hitPointWorld, losMask, QueryTriggerInteraction.Ignore)) continue;
                bestDist = dist; bestSlot = i; bestPlayer = player;
                // The first accepted sample for a player ends that player's substeps.
                break;
            }
        }
        // TryRegisterContact can refuse. Nothing then changes, and the sweep continues next frame.
        if (bestSlot < 0 || bestPlayer == null || !_huntAttack.TryRegisterContact(bestSlot)) return;
        _huntContactTime = Time.time;
        _huntHasPrevBladePose = false;
        _huntServerSnapshot.ImpaledSlot = (short)bestSlot;
        // ImpaleSeq grows so every machine treats this pin as new. Publishing and applying at once
        // lets the host pin the body before the RPC arrives. TargetOwner addresses the RPC to the
        // victim's owner.
        _huntServerSnapshot.ImpaleSeq++;
        _huntServerSnapshot.ImpaleState = HuntSnapshot.ImpaleStatePinned;
        HuntPublish();
        HuntApplyLatest();
        HuntImpaleKillClientRpc((ulong)bestSlot, _huntServerSnapshot.CatchSeq, _huntServerSnapshot.ImpaleSeq, VictimRpc.TargetOwner(bestPlayer));
        Plugin.Log.LogInfo($"[Locust] {spec.StateName} impaled slot {bestSlot} at t={_huntAttack.Elapsed:F3}s");
    }

    /// <summary>Computes the release velocity from the socket and publishes the fling to every client.</summary>
    private void HuntServerReleaseFling(int victimSlot, in HuntAttackSpec spec)
    {
        // Called with the slot and attack captured before Step. The release velocity comes from
        // ComputeReleaseVelocity, given the attack's local release tangent turned into world
        // space, its release speed, and the sampled socket velocity when one exists. The release
        // position is the socket, or 1.5 m above the root when the attack has none. The snapshot
        // moves to Released and is published before the RPC.
        LocustRagdollImpale impale = EnsureHuntImpale();
        Vector3 tangentWorld = transform.TransformDirection(new Vector3(spec.ReleaseTangentLocalX, spec.ReleaseTangentLocalY, spec.ReleaseTangentLocalZ));
        Vector3 socketVelocity = impale.SocketVelocity;
        bool hasVelocity = impale.HasSocketVelocity;
        HuntVec3 releaseVelocity = HuntImpalePhysics.ComputeReleaseVelocity(new HuntVec3(tangentWorld.x, tangentWorld.y, tangentWorld.z), spec.ReleaseSpeedMps, new HuntVec3(socketVelocity.x, socketVelocity.y, socketVelocity.z), hasVelocity, false);
        Transform socket = impale.GetSocket(in spec);
        Vector3 releasePos = socket != null ? socket.position : transform.position + Vector3.up * 1.5f;
        Vector3 releaseVel = new Vector3(releaseVelocity.X, releaseVelocity.Y, releaseVelocity.Z);
        _huntServerSnapshot.ImpaledSlot = -1;
        _huntServerSnapshot.ImpaleState = HuntSnapshot.ImpaleStateReleased;
        HuntPublish();
        // A negative slot means no victim was held, so nothing is flung.
        if (victimSlot >= 0)
        {
            HuntRagdollFlingClientRpc((short)victimSlot, _huntServerSnapshot.CatchSeq, _huntServerSnapshot.ImpaleSeq, releasePos, releaseVel);
            Plugin.Log.LogInfo($"[Locust] {spec.StateName} flung slot {victimSlot} at {releaseVel.magnitude:F1} m/s");
        }
    }

    /// <summary>
    /// Clears the victim, attack kind and impale fields. Only a whiff passes preferChase; the
    /// Locust then goes to Chase when the brain's target is still alive and targetable. Otherwise,
    /// and after a kill, it goes to Roam. If the behaviour state already left Catch, only the
    /// cleared fields are published.
    /// </summary>
    private void HuntFinishAttack(string outcome, bool preferChase)
    {
        _huntHasPrevBladePose = false;
        _huntServerSnapshot.VictimSlot = HuntSnapshot.NoVictim;
        _huntServerSnapshot.AttackKind = HuntSnapshot.AttackNone;
        _huntServerSnapshot.ImpaledSlot = -1;
        _huntServerSnapshot.ImpaleState = HuntSnapshot.ImpaleStateNone;
        Plugin.Log.LogInfo($"[Locust] attack {outcome}");
        if (currentBehaviourStateIndex == (int)LocustState.Catch)
        {
            LocustState after = LocustState.Roam;
            if (preferChase)
            {
                PlayerControllerB chased = VictimRpc.FromSlot(_huntBrain.TargetSlot);
                if (chased != null && chased.isPlayerControlled && !chased.isPlayerDead && PlayerIsTargetable(chased, false, false, true)) after = LocustState.Chase;
            }
            SwitchToBehaviourState((int)after);
            _huntServerSnapshot.State = (byte)after;
        }
        HuntPublish();
    }

    /// <summary>
    /// ForceAbort ends the machine's attack. The body counts as dropped when the machine reports
    /// AbortDrop or the snapshot still shows it pinned; GentleDrop is then replicated and the host
    /// lets go locally. HuntServerEnter passes switchToRoam false, because the state is already
    /// changing. The IsSpawned checks keep a despawned object from switching state or writing the
    /// network variable.
    /// </summary>
    private void HuntAbortAttack(string outcome, bool switchToRoam)
    {
        HuntAttackEvent abortEvent = _huntAttack.ForceAbort(Time.time);
        _huntHasPrevBladePose = false;
        bool droppedVictim = abortEvent == HuntAttackEvent.AbortDrop || _huntServerSnapshot.ImpaleState == HuntSnapshot.ImpaleStatePinned;
        _huntServerSnapshot.VictimSlot = HuntSnapshot.NoVictim;
        _huntServerSnapshot.AttackKind = HuntSnapshot.AttackNone;
        _huntServerSnapshot.ImpaledSlot = -1;
        _huntServerSnapshot.ImpaleState = droppedVictim ? HuntSnapshot.ImpaleStateGentleDrop : HuntSnapshot.ImpaleStateNone;
        if (droppedVictim) _huntImpale?.ReleaseGentleDrop();
        Plugin.Log.LogInfo($"[Locust] attack {outcome}");
        if (switchToRoam && IsSpawned && currentBehaviourStateIndex == (int)LocustState.Catch)
        {
            SwitchToBehaviourState((int)LocustState.Roam);
            _huntServerSnapshot.State = (byte)LocustState.Roam;
        }
        if (IsSpawned) HuntPublish();
    }

    /// <summary>
    /// Turns only the yaw, by at most AgentAngularSpeed degrees per second: 10 degrees a frame at
    /// 60 frames per second. Targets within 1 cm horizontally are ignored, because such a small
    /// offset gives no stable heading.
    /// </summary>
    private void HuntTurnToward(Vector3 point)
    {
        Vector3 delta = point - transform.position;
        if (delta.x * delta.x + delta.z * delta.z < 0.0001f) return;
        Vector3 euler = transform.eulerAngles;
        float yaw = Mathf.MoveTowardsAngle(euler.y, Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg, AgentAngularSpeed * Time.deltaTime);
        transform.eulerAngles = new Vector3(euler.x, yaw, euler.z);
    }

    /// <summary>
    /// Runs on the clients named in clientRpcParams, which the server sets to the victim's owner. A
    /// repeat of the same sequence pair is ignored. The latest snapshot is applied first, so the
    /// pin is already presented. The victim must be alive, controlled and close to the Locust
    /// before being killed by stabbing. A local victim's death camera is held for at least 2.2 s.
    /// </summary>
    [ClientRpc]
    private void HuntImpaleKillClientRpc(ulong slot, byte attackSeq, byte impaleSeq, ClientRpcParams clientRpcParams = default)
    {
        if (!IsSpawned) return;
        if (_huntHasHandledKillRpc && _huntHandledKillAttackSeq == attackSeq && _huntHandledKillImpaleSeq == impaleSeq) return;
        LocustRagdollImpale impale = EnsureHuntImpale();
        HuntApplyLatest();
        PlayerControllerB victim = VictimRpc.LocalVictimFromSlot(slot);
        if (victim == null || victim.isPlayerDead || !victim.isPlayerControlled) return;
        Vector3 delta = victim.transform.position - transform.position;
        // A victim far from the Locust, for example after a teleport between the server's hit and
        // this RPC, is not killed.
        if (delta.sqrMagnitude > LocustRagdollImpale.MaxVictimVerifyDistanceSq)
        {
            Plugin.Log.LogInfo($"[Locust] impale kill skipped slot {slot}: player too far (teleported)");
            return;
        }
        // Marked handled only once the kill goes ahead, so an RPC skipped above leaves the pair
        // open.
        _huntHasHandledKillRpc = true; _huntHandledKillAttackSeq = attackSeq; _huntHandledKillImpaleSeq = impaleSeq;
        victim.KillPlayer(Vector3.zero, true, CauseOfDeath.Stabbing);
        GameNetworkManager gnm = GameNetworkManager.Instance;
        if (gnm != null && victim == gnm.localPlayerController && victim.isPlayerDead)
            victim.isInGameOverAnimation = Mathf.Max(victim.isInGameOverAnimation, VictimDeathCameraInitialSeconds);
        // A zero-delta impale tick on the same frame as the kill.
        impale.TickUpdate(0f, Time.time, IsServer);
        Plugin.Log.LogInfo($"[Locust] impale killed slot {slot} (seq {attackSeq}/{impaleSeq})");
    }

    /// <summary>
    /// Sent to every client. The latest snapshot is applied first, so a Released snapshot that has
    /// already arrived is presented before ApplyFling gets the sequence pair, position and
    /// velocity.
    /// </summary>
    [ClientRpc]
    private void HuntRagdollFlingClientRpc(short slot, byte attackSeq, byte impaleSeq, Vector3 releasePos, Vector3 flingVelocity)
    {
        if (!IsSpawned || slot < 0) return;
        LocustRagdollImpale impale = EnsureHuntImpale();
        HuntApplyLatest();
        impale.ApplyFling(slot, attackSeq, impaleSeq, releasePos, flingVelocity, Time.time, IsServer);
    }

    // ---- client hunt presentation ----
    private void HuntPresentImpale(in HuntSnapshot snapshot, in HuntSnapshot previous, bool first)
    {
        // Impale presentation for the Catch state on every machine, using the snapshot and the one
        // before it. A pinned snapshot starts a pin only when it is new: a first apply, a changed
        // impale or catch sequence, or a previous state that was not pinned. A released snapshot
        // marks the body as awaiting the fling RPC. Any other state drops a pinned or pending body
        // gently.
        LocustRagdollImpale impale = EnsureHuntImpale();
        if (snapshot.ImpaleState == HuntSnapshot.ImpaleStatePinned && snapshot.ImpaledSlot >= 0)
        {
            bool fresh = first || snapshot.ImpaleSeq != previous.ImpaleSeq || snapshot.CatchSeq != previous.CatchSeq || previous.ImpaleState != HuntSnapshot.ImpaleStatePinned;
            if (!fresh) return;
            HuntAttackSpec spec = HuntAttackCatalog.GetOrFallback((HuntAttackKind)snapshot.AttackKind, snapshot.Crouched);
            // A first apply, such as a late join, pins silently, with no kill sound or splatter
            // for an impale that happened earlier.
            if (!first)
            {
                CreatureAudioSetup.TransmitOneShot(creatureSFX, HuntAudio.Kill, 1f);
                HuntPlayEntrySplatter(in spec, snapshot.ImpaledSlot);
            }
            impale.BeginPin(snapshot.ImpaledSlot, in spec, snapshot.CatchSeq, snapshot.ImpaleSeq, Time.time, IsServer);
        }
        else if (snapshot.ImpaleState == HuntSnapshot.ImpaleStateReleased)
        {
            // A released snapshot with a new impale sequence, whose predecessor was not pinned,
            // means this machine never saw the pinned snapshot. The kill sound and splatter
            // therefore play now, at the impaled slot or else the victim slot.
            if (!first && snapshot.ImpaleSeq != previous.ImpaleSeq && previous.ImpaleState != HuntSnapshot.ImpaleStatePinned)
            {
                HuntAttackSpec spec = HuntAttackCatalog.GetOrFallback((HuntAttackKind)snapshot.AttackKind, snapshot.Crouched);
                CreatureAudioSetup.TransmitOneShot(creatureSFX, HuntAudio.Kill, 1f);
                HuntPlayEntrySplatter(in spec, snapshot.ImpaledSlot >= 0 ? snapshot.ImpaledSlot : snapshot.VictimSlot);
            }
            impale.MarkAwaitingFlingRpc(snapshot.CatchSeq, snapshot.ImpaleSeq, Time.time);
        }
        else if (impale.IsPinnedOrPending) impale.ReleaseGentleDrop();
    }

    /// <summary>
    /// The splatter seed mixes the instance id with the slot, so different slots of one Locust give
    /// different seeds. The origin is the attack's socket bone, or 1.4 m above the root. The
    /// direction is the socket's forward or the body's back, falling back to up when near zero.
    /// </summary>
    private void HuntPlayEntrySplatter(in HuntAttackSpec spec, int slot)
    {
        Transform socketBone = EnsureHuntImpale().GetSocket(in spec);
        Vector3 origin = socketBone != null ? socketBone.position : transform.position + Vector3.up * 1.4f;
        Vector3 forward = socketBone != null ? socketBone.forward : -transform.forward;
        if (forward.sqrMagnitude < 0.0001f) forward = Vector3.up; else forward.Normalize();
        LocustBloodFxBridge.PlayImpactSplatter(GetInstanceID() ^ ((slot + 1) * 397), origin, forward, -forward * 6f, EntryBloodSplatterScale);
    }

    /// <summary>Clears attack and impale state on a round or session reset; broadcast state is left alone.</summary>
    private void HuntOnRoundReset(bool canBroadcast)
    {
        // Only a spawned server with a live network and an active attack aborts through the normal
        // path, which publishes the drop. Everything else is reset locally, so a session teardown
        // makes no network writes.
        if (canBroadcast && IsServer && IsSpawned && _huntAttack.Active)
            HuntAbortAttack("aborted (round reset)", true);
        _huntAttack.Reset();
        _huntHasPrevBladePose = false;
        _huntHasHandledKillRpc = false;
        _huntImpale?.OnRoundReset();
    }

    /// <summary>
    /// Despawn and destroy path: resets the attack and kill-RPC state and drops every held body
    /// through DropAll(true), without publishing a snapshot.
    /// </summary>
    private void HuntDropCatch()
    {
        _huntAttack.Reset();
        _huntHasPrevBladePose = false;
        _huntHasHandledKillRpc = false;
        _huntImpale?.DropAll(true);
    }

    /// <summary>One presentation step on every machine: applies the latest snapshot, then animation, voice and fear.</summary>
    private void HuntPresent()
    {
        HuntApplyLatest();
        EnsureHuntImpale().TickUpdate(Time.deltaTime, Time.time, IsServer);
        LocustState state = (LocustState)_huntApplied.State;
        // Leaving the hunt states restores the animator, voice and body once; outside a hunt
        // nothing else is presented.
        if (!LocustStates.IsHunt(state))
        {
            if (_huntPresenting) HuntLeavePresentation();
            return;
        }
        _huntPresenting = true;
        bool stunned = EnemyStun.IsStunned(this);
        // A stun that begins cuts off any speech line; the idle loop is left playing.
        if (EnemyStun.TrackStun(this, ref _huntPresentStunned) == StunEdge.Started)
            HuntStopSpeech();
        HuntAnimate(state, stunned);
        HuntVoice(state);
        HuntFear(state);
    }

    /// <summary>
    /// Cheap to call several times a frame: HuntApply runs only on the first call, or when the
    /// replicated value differs from the last one applied.
    /// </summary>
    private void HuntApplyLatest()
    {
        HuntSnapshot latest = _huntSnapshot.Value;
        if (!_huntHasApplied || !latest.Equals(_huntApplied))
            HuntApply(in latest);
    }

    /// <summary>
    /// Clients mirror the snapshot's state into the behaviour state when it is a valid index. In
    /// Catch, a changed CatchSeq presents a new attack, then the impale. Other states release any
    /// pending pin and play a speech line when SpeechSeq changed in Roam or Chase. A first apply
    /// skips speech, so a late joiner does not replay an old line.
    /// </summary>
    private void HuntApply(in HuntSnapshot snapshot)
    {
        bool first = !_huntHasApplied;
        HuntSnapshot previous = _huntApplied;
        _huntApplied = snapshot;
        _huntHasApplied = true;
        if (!IsServer && snapshot.State != currentBehaviourStateIndex && snapshot.State < enemyBehaviourStates.Length)
            SwitchToBehaviourStateOnLocalClient(snapshot.State);
        LocustState state = (LocustState)snapshot.State;
        if (state == LocustState.Catch)
        {
            if (first || snapshot.CatchSeq != previous.CatchSeq) HuntPresentAttackStart();
            HuntPresentImpale(in snapshot, in previous, first);
            return;
        }
        if (_huntImpale != null && _huntImpale.IsPinnedOrPending) _huntImpale.ReleaseGentleDrop();
        if (!first && snapshot.SpeechSeq != previous.SpeechSeq && (state == LocustState.Roam || state == LocustState.Chase))
            HuntPresentSpeech(snapshot.SpeechLine);
    }

    /// <summary>
    /// A new attack takes over the base layer; the cleared clip forces the next crossfade. It also
    /// restarts the socket velocity sample and stops the voice and any speech animation.
    /// </summary>
    private void HuntPresentAttackStart()
    {
        _huntClip = HuntClip.None;
        EnsureHuntImpale().ResetSocketVelocitySample();
        if (creatureVoice != null) creatureVoice.Stop();
        HuntEndSpeak();
    }

    private void HuntPresentSpeech(byte line)
    {
        if (line < 1 || line > SpeakStates.Length) return;
        AudioClip clip = HuntAudio.Speech[line - 1];
        if (clip != null && creatureVoice != null)
        {
            creatureVoice.Stop();
            creatureVoice.clip = clip;
            creatureVoice.loop = false;
            creatureVoice.Play();
        }
        if (_huntSpeakLayer >= 0)
            creatureAnimator.CrossFadeInFixedTime(SpeakStates[line - 1], SpeakCrossFade, _huntSpeakLayer, 0f);
        _huntSpeaking = true;
        Plugin.Log.LogInfo($"[Locust] speaks line {line} (locust_speech{line})");
    }

    /// <summary>
    /// Stops the voice only while it plays a speech clip, so the idle loop keeps running.
    /// </summary>
    private void HuntStopSpeech()
    {
        if (!_huntSpeaking) return;
        AudioSource voice = creatureVoice;
        if (voice != null && voice.clip != HuntAudio.IdleLoop) voice.Stop();
        HuntEndSpeak();
    }

    /// <summary>
    /// Returns the Speak layer to its empty state when a line was in progress.
    /// </summary>
    private void HuntEndSpeak()
    {
        if (!_huntSpeaking) return;
        _huntSpeaking = false;
        if (_huntSpeakLayer >= 0 && creatureAnimator != null)
            creatureAnimator.CrossFadeInFixedTime(SpeakEmptyState, SpeakCrossFade, _huntSpeakLayer, 0f);
    }

    /// <summary>
    /// The base layer crossfades only when the chosen clip differs from the last, using the shorter
    /// fade for attacks. Playback speed follows the replicated move speed in metres, so a
    /// MoveSpeedCm of 350 becomes 3.5 m/s. When the step timer reports any due step, one random
    /// footstep plays, even if several were due.
    /// </summary>
    private void HuntAnimate(LocustState state, bool stunned)
    {
        Animator animator = creatureAnimator;
        if (animator == null) return;
        animator.SetBool(CrouchedHash, _huntApplied.Crouched);
        HuntClip attack = HuntAttackCatalog.ClipFor((HuntAttackKind)_huntApplied.AttackKind, _huntApplied.Crouched);
        HuntClip clip = HuntGait.Choose(state, _huntApplied.Crouched, _huntApplied.Moving, stunned, attack);
        if (clip != _huntClip)
        {
            _huntClip = clip;
            animator.CrossFadeInFixedTime(HuntGait.StateName(clip), HuntGait.IsAttack(clip) ? AttackCrossFade : GaitCrossFade, 0, 0f);
        }
        float playbackSpeed = HuntGait.PlaybackSpeed(clip, _huntApplied.MoveSpeedCm / 100f, in _huntBody);
        animator.speed = playbackSpeed;
        int stepsDue = _huntSteps.Advance(clip, Time.deltaTime, playbackSpeed);
        if (stepsDue > 0 && creatureSFX != null)
        {
            AudioClip step = HuntAudio.Steps[UnityEngine.Random.Range(0, HuntAudio.Steps.Length)];
            if (step != null) creatureSFX.PlayOneShot(step);
        }
    }

    /// <summary>
    /// Ends a speech line once the voice has stopped or gone back to the idle loop. In Catch the
    /// voice is silenced. Otherwise the idle loop starts whenever nothing plays, which also resumes
    /// it after a speech line ends.
    /// </summary>
    private void HuntVoice(LocustState state)
    {
        AudioSource voice = creatureVoice;
        if (_huntSpeaking && (voice == null || !voice.isPlaying || voice.clip == HuntAudio.IdleLoop)) HuntEndSpeak();
        if (voice == null) return;
        if (state == LocustState.Catch) { if (voice.isPlaying) voice.Stop(); return; }
        if (voice.isPlaying || HuntAudio.IdleLoop == null) return;
        voice.clip = HuntAudio.IdleLoop;
        voice.loop = true;
        voice.Play();
    }

    /// <summary>
    /// Local player only: no fear without a head bone, or when the head fails the player's sight
    /// test.
    /// </summary>
    private void HuntFear(LocustState state)
    {
        GameNetworkManager gnm = GameNetworkManager.Instance;
        PlayerControllerB local = gnm != null ? gnm.localPlayerController : null;
        if (local == null || local.isPlayerDead || !HuntTryHeadPoint(out Vector3 head)) return;
        if (!local.HasLineOfSightToPosition(head, FearSightWidth, FearSightRange, FearProximity)) return;
        if (state == LocustState.Chase || state == LocustState.Catch) local.IncreaseFearLevelOverTime(FearRate, 1f);
        else local.IncreaseFearLevelOverTime(FearRate, RoamFearCap);
    }

    /// <summary>
    /// Restores normal presentation. The animator returns to speed 1 with the current behaviour
    /// state's animation and an idle crossfade, crouched idle in the Crouched state. Voice and
    /// speech layer are silenced, and any held body drops gently.
    /// </summary>
    private void HuntLeavePresentation()
    {
        _huntPresenting = false;
        _huntPresentStunned = false;
        _huntClip = HuntClip.None;
        _huntSteps.Reset();
        if (creatureAnimator != null)
        {
            creatureAnimator.speed = 1f;
            PlayAnimationOfCurrentState();
            HuntClip clip = currentBehaviourStateIndex == (int)LocustState.Crouched ? HuntClip.CrouchIdle : HuntClip.Idle;
            creatureAnimator.CrossFadeInFixedTime(HuntGait.StateName(clip), GaitCrossFade, 0, 0f);
        }
        if (creatureVoice != null) creatureVoice.Stop();
        HuntEndSpeak();
        _huntImpale?.ReleaseGentleDrop();
    }

    /// <summary>Server clock once the object is spawned, the Unity clock before that and on clients.</summary>
    private double BroadcastNow
    {
        get { return NetworkManager != null ? NetworkManager.ServerTime.Time : Time.timeAsDouble; }
    }

    /// <summary>True while no TV room has been picked, so the object is removed instead of shown.</summary>
    internal bool BroadcastUnplaced
    {
        get { return _broadcast.Value.CurrentPhase == BroadcastPhase.Unplaced; }
    }

    /// <summary>Server only: writes the replicated manifested bool; presentation follows on every machine.</summary>
    internal void SetManifested(bool shown)
    {
        if (!IsServer)
        {
            if (!_warnedClientManifest)
            {
                _warnedClientManifest = true;
                Plugin.Log.LogWarning("Locust: SetManifested is server only; ignored on this client.");
            }
            return;
        }
        // Copies the snapshot, changes the one field and assigns the copy back. A struct held in a
        // NetworkVariable replicates only when a new value is assigned.
        BroadcastSnapshot snapshot = _broadcast.Value;
        snapshot.Manifested = shown;
        _broadcast.Value = snapshot;
    }

    /// <summary>
    /// Server step of the broadcast; it returns false only when the Locust was despawned, so the
    /// caller stops. While unplaced it only drives the placement job. Once TVs are placed, it
    /// samples watchers every 0.2 s in On and Off, then advances the rules. It then hands over to
    /// an emergence when the phase reaches Ready, or else lets the ship door decide. It publishes
    /// only when a TV changed or the charge moved enough.
    /// </summary>
    private bool TickBroadcastServer(double now)
    {
        if (_broadcastState.Phase == BroadcastPhase.Unplaced)
        {
            // A server without a TV prefab has no placement job and removes the Locust at once.
            if (_placement == null) { RemoveUnplaced("no usable TV prefab Assets/ZENRIRIX/Locust/Prefabs/LocustTV.prefab, removing The Locust"); return false; }
            TvPlacementStatus placementStatus = _placement.Tick(now);
            if (placementStatus == TvPlacementStatus.Placed) PlaceTvs(now);
            else if (placementStatus == TvPlacementStatus.GaveUp) { RemoveUnplaced("no valid room, removing The Locust: " + _placement.Summary); return false; }
            return true;
        }
        if (_broadcastState.Phase == BroadcastPhase.On || _broadcastState.Phase == BroadcastPhase.Off)
        {
            _watchTimer -= Time.deltaTime;
            if (_watchTimer <= 0f) { _watchTimer = WatchIntervalSeconds; _watchedMask = SampleWatchedMask(); }
        }
        // Random.Range with ints excludes the upper bound, so the roll lies in 0 to 95.
        int wakeRoll = Random.Range(0, 96);
        BroadcastState next = BroadcastRules.Advance(_broadcastState, now, Time.deltaTime, _watchedMask, _broadcastSettings, wakeRoll, NextReactivationDelay());
        if (BroadcastRules.AnyTvChanged(in _broadcastState, in next)) LogBroadcastChange(in _broadcastState, in next, null);
        if (next.Phase == BroadcastPhase.Ready)
        {
            ShipDoorCancelFlashingForFacilityEmerge();
            next = BroadcastHandOver(in next, now);
        }
        else
        {
            next = ShipDoorDecide(in next, now);
        }
        bool anyChanged = BroadcastRules.AnyTvChanged(in _broadcastState, in next);
        // Charge is replicated when it moves by at least 0.01 or crosses a flipbook bucket: going
        // from 0.500 to 0.505 is not sent unless the two values fall in different buckets.
        bool chargeChanged = Mathf.Abs(next.Charge - _publishedCharge) >= ChargePublishStep
                          || TvScreenFlipbook.ChargeBucket(next.Charge) != TvScreenFlipbook.ChargeBucket(_publishedCharge);
        bool beginningWatch = next.Phase == BroadcastPhase.On && _broadcastState.Phase != BroadcastPhase.On;
        _broadcastState = next;
        if (beginningWatch) _watchTimer = 0f; // sample on the next frame, not after up to 0.2 s
        if (anyChanged || chargeChanged) PublishBroadcast();
        return true;
    }

    /// <summary>
    /// Uses the rules' emerge TV when it is in range of the replicated slots, else the fallback
    /// pick, and starts an emergence at that TV's pose with no drop. The broadcast breaks even when
    /// no valid TV was found; no emergence starts then.
    /// </summary>
    private BroadcastState BroadcastHandOver(in BroadcastState ready, double now)
    {
        BroadcastSnapshot snapshot = _broadcast.Value;
        int emergeTv = ready.EmergeTvIndex >= 0 && ready.EmergeTvIndex < snapshot.TvCount ? ready.EmergeTvIndex : BroadcastRules.PickFallbackTv(in ready);
        if (emergeTv >= 0 && emergeTv < snapshot.TvCount)
        {
            TvPose pose = snapshot.GetSlot(emergeTv).Pose;
            BeginEmergence(pose.Position, pose.Yaw, Vector3.zero, false);
        }
        BroadcastState handedOver = BroadcastRules.Break(ready, emergeTv, now);
        LogBroadcastChange(in ready, in handedOver);
        return handedOver;
    }

    /// <summary>
    /// Runs once, when the placement job reports success. The first pose carries the body: it is
    /// warped on the NavMesh when the agent allows, else moved directly, then synced. The broadcast
    /// begins with the pose count and the poses are replicated. Each TV's watch point and facing
    /// are cached from its view, or from the pose geometry when no view exists yet.
    /// </summary>
    private void PlaceTvs(double now)
    {
        IReadOnlyList<TvPose> poses = _placement.Poses;
        // An empty pose list removes the Locust the same way a failed placement does.
        if (poses.Count == 0) { RemoveUnplaced("no valid room, removing The Locust: " + _placement.Summary); return; }
        TvPose body = poses[0];
        bool warped = agent != null && agent.enabled && agent.isOnNavMesh && agent.Warp(body.Position);
        if (!warped) transform.position = body.Position;
        transform.rotation = Quaternion.Euler(0f, body.Yaw, 0f);
        SyncPositionToClients();
        _watchTimer = 0f;
        _watchedMask = 0;
        BroadcastState placed = BroadcastRules.Begin(poses.Count, now, NextReactivationDelay(), _broadcastSettings);
        Plugin.Log.LogInfo("Locust TVs placed: " + _placement.Summary);
        LogBroadcastChange(in _broadcastState, in placed);
        _broadcastState = placed;
        _broadcast.Value = _broadcast.Value.WithPoses(poses, in _broadcastState);
        _publishedCharge = _broadcastState.Charge;
        for (int i = 0; i < poses.Count; i++)
        {
            LocustTvView view = _tvs[i];
            _tvWatchPoints[i] = view != null ? view.ScreenWorldPoint(WatchPointDepth) : LocustTvView.GeometryScreenPoint(poses[i], WatchPointDepth);
            _tvForwards[i] = view != null ? view.Forward : Quaternion.Euler(0f, poses[i].Yaw, 0f) * Vector3.forward;
        }
        ApplyManifested(_broadcast.Value.Manifested);
    }

    /// <summary>
    /// A fresh random delay within the configured range, or the default minimum when settings were
    /// never built, as on clients.
    /// </summary>
    private double NextReactivationDelay()
    {
        if (_broadcastSettings == null) return BroadcastSettings.DefaultReactivationMinSeconds;
        return Random.Range(_broadcastSettings.ReactivationMinSeconds, _broadcastSettings.ReactivationMaxSeconds);
    }

    /// <summary>
    /// Raises the type's spawned count to at least its maximum before despawning and destroying the
    /// object.
    /// </summary>
    private void RemoveUnplaced(string reason)
    {
        Plugin.Log.LogWarning("Locust TV: " + reason);
        enemyType.numberSpawned = Mathf.Max(enemyType.numberSpawned, enemyType.MaxCount);
        NetworkObject.Despawn(true);
    }

    /// <summary>The TVs that at least one living player could plausibly look at, as a start-slot mask.</summary>
    private int SampleWatchedMask()
    {
        // Bit i is set when a living player's eye is in front of TV i and that player has line of
        // sight to the TV's watch point within 45 width and 20 m. Example: TVs 0 and 2 watched
        // give mask 5. A TV already in the mask is not tested again for later players.
        StartOfRound round = StartOfRound.Instance;
        if (round == null || _broadcastState.TvCount <= 0) return 0;
        int mask = 0;
        int tvCount = Math.Min(_broadcastState.TvCount, _tvs.Length);
        PlayerControllerB[] players = round.allPlayerScripts;
        foreach (PlayerControllerB player in players)
        {
            if (player == null || !player.isPlayerControlled || player.isPlayerDead || player.playerEye == null) continue;
            Vector3 eye = player.playerEye.position;
            for (int i = 0; i < tvCount; i++)
            {
                if ((mask & (1 << i)) != 0) continue;
                if (Vector3.Dot(_tvForwards[i], eye - _tvWatchPoints[i]) <= 0f) continue;
                if (player.HasLineOfSightToPosition(_tvWatchPoints[i], 45f, WatchRangeMeters, -1f)) mask |= 1 << i;
            }
        }
        return mask;
    }

    /// <summary>A TV's world-space watch point; the Body entry's screen position as a fallback.</summary>
    private Vector3 TvScreenPoint(int tvIndex, float depthInFront)
    {
        // Order of the fallbacks: the view's screen point, then the replicated pose geometry, then
        // the Locust's own position for an unknown index.
        if (tvIndex >= 0 && tvIndex < _tvs.Length)
        {
            LocustTvView view = _tvs[tvIndex];
            if (view != null) return view.ScreenWorldPoint(depthInFront);
            BroadcastSnapshot snapshot = _broadcast.Value;
            if (tvIndex < snapshot.TvCount) return LocustTvView.GeometryScreenPoint(snapshot.GetSlot(tvIndex).Pose, depthInFront);
        }
        return transform.position;
    }

    /// <summary>
    /// Writes the whole state into the snapshot and records the charge sent; TickBroadcastServer
    /// measures the next change against it.
    /// </summary>
    private void PublishBroadcast()
    {
        _broadcast.Value = _broadcast.Value.With(in _broadcastState);
        _publishedCharge = _broadcastState.Charge;
    }

    /// <summary>Logs a broadcast transition with per-TV counts, charge and, if given, the player responsible.</summary>
    private void LogBroadcastChange(in BroadcastState from, in BroadcastState to, string byPlayer = null)
    {
        int on = to.CountInPhase(TvPhase.On), off = to.CountInPhase(TvPhase.Off);
        Plugin.Log.LogInfo($"Locust broadcast: {from.Phase} -> {to.Phase} (tvs {to.TvCount}: {on} on, {off} off; " +
                           $"switch-offs {to.SwitchOffs}, charge {to.Charge:0.00}" +
                           (to.EmergeTvIndex >= 0 ? $", emerge #{to.EmergeTvIndex + 1}" : string.Empty) +
                           ")" + (byPlayer != null ? " by " + byPlayer : string.Empty));
    }

    /// <summary>
    /// Runs on every machine. Visibility follows Manifested only when it changes, and views are
    /// created for any slot that has gained a phase.
    /// </summary>
    private void OnBroadcastChanged(BroadcastSnapshot previous, BroadcastSnapshot current)
    {
        if (previous.Manifested != current.Manifested) ApplyManifested(current.Manifested);
        EnsureTvs(in current);
    }

    /// <summary>
    /// Nothing exists before placement. RequestSwitchOff is handed to each new view as its
    /// interaction callback.
    /// </summary>
    private void EnsureTvs(in BroadcastSnapshot snapshot)
    {
        if (snapshot.CurrentPhase == BroadcastPhase.Unplaced) return;
        int tvCount = Math.Min(snapshot.TvCount, _tvs.Length);
        for (int i = 0; i < tvCount; i++)
        {
            TvSlotSnapshot slot = snapshot.GetSlot(i);
            // A view is created once per slot, and not while the slot has no phase (None).
            if (_tvs[i] == null && slot.CurrentPhase != TvPhase.None)
                _tvs[i] = LocustTvView.Create((byte)i, slot.Pose, RequestSwitchOff);
        }
    }

    /// <summary>Body MeshRenderer render flags and its colliders, not the parent object.</summary>
    private void ApplyManifested(bool shown)
    {
        if (_bodyRenderers == null) return;
        // forceRenderingOff leaves the flag enabled, so hiding never looks like a disabled component.
        for (int i = 0; i < _bodyRenderers.Length; i++)
            if (_bodyRenderers[i] != null) _bodyRenderers[i].forceRenderingOff = !shown;
        for (int i = 0; i < _bodyColliders.Length; i++)
            if (_bodyColliders[i] != null) _bodyColliders[i].enabled = shown && _bodyCollidersEnabled[i];
        // On the server, a hidden body also stops the agent, and showing the body lets the agent
        // move again.
        if (IsServer && agent != null && agent.enabled && agent.isOnNavMesh) agent.isStopped = !shown;
        // Hiding also silences both audio sources.
        if (!shown)
        {
            if (creatureSFX != null) creatureSFX.Stop();
            if (creatureVoice != null) creatureVoice.Stop();
        }
    }

    /// <summary>
    /// Sent only while spawned; the server decides whether the switch-off is allowed.
    /// </summary>
    private void RequestSwitchOff(byte tvIndex)
    {
        if (IsSpawned) BroadcastSwitchOffServerRpc(tvIndex);
    }

    /// <summary>
    /// Any client may call this. The first failing check is logged: a sender without a player, a
    /// dead Locust, a sender not alive, a Locust already out, an index beyond either TV count, a TV
    /// the rules will not switch off, or an eye more than 6 m from the screen. An accepted request
    /// runs the switch-off rule with a new reactivation delay, logs the player and publishes.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void BroadcastSwitchOffServerRpc(byte tvIndex, ServerRpcParams serverRpcParams = default)
    {
        ulong clientId = serverRpcParams.Receive.SenderClientId;
        PlayerControllerB player = SenderPlayer(clientId);
        BroadcastSnapshot snapshot = _broadcast.Value;
        // Each failing clause is named, so an invisible refusal is diagnosable from the log.
        string refusal =
            player == null ? "no player for this client"
            : isEnemyDead ? "dead"
            : !player.isPlayerControlled || player.isPlayerDead || player.playerEye == null ? "player not alive"
            : snapshot.Manifested ? "The Locust is out"
            : tvIndex >= _broadcastState.TvCount || tvIndex >= snapshot.TvCount ? $"invalid tv index {tvIndex} (count {_broadcastState.TvCount})"
            : !BroadcastRules.CanSwitchOff(in _broadcastState, tvIndex) ? $"phase {_broadcastState.Phase}, tv #{tvIndex + 1} phase {_broadcastState.GetTvPhase(tvIndex)}"
            : Vector3.Distance(player.playerEye.position, TvScreenPoint(tvIndex, 0f)) > SwitchOffReachMeters ? "out of reach"
            : null;
        if (refusal != null)
        {
            Plugin.Log.LogDebug($"Locust TV switch-off refused for client {clientId}: {refusal}.");
            return;
        }
        BroadcastState next = BroadcastRules.SwitchOff(_broadcastState, tvIndex, BroadcastNow, NextReactivationDelay(), _broadcastSettings);
        LogBroadcastChange(in _broadcastState, in next, $"{player.playerUsername} (TV #{tvIndex + 1})");
        _broadcastState = next;
        PublishBroadcast();
    }

    /// <summary>The player object of a client, looked up through <c>StartOfRound.ClientPlayerList</c>.</summary>
    private static PlayerControllerB SenderPlayer(ulong clientId)
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || !round.ClientPlayerList.TryGetValue(clientId, out int slot) || slot < 0 || slot >= round.allPlayerScripts.Length) return null;
        return round.allPlayerScripts[slot];
    }

    /// <summary>
    /// Called from both despawn and destroy. The nulled fields leave nothing for a second call to
    /// dispose, and removing a handler that is no longer subscribed does nothing.
    /// </summary>
    private void ReleaseBroadcast()
    {
        _broadcast.OnValueChanged -= OnBroadcastChanged;
        for (int i = 0; i < _tvs.Length; i++)
            if (_tvs[i] != null) { _tvs[i].Dispose(); _tvs[i] = null; }
        if (_placement != null) { _placement.Dispose(); _placement = null; }
    }

    // ---- life cycle, delegated from the overrides ----
    private void BroadcastStart()
    {
        ApplyManifested(_broadcast.Value.Manifested);
    }

    /// <summary>
    /// Every machine captures the body's renderers and colliders and subscribes to broadcast
    /// changes. Only a server that spawned unplaced with a loaded TV prefab builds the settings
    /// from config and a placement job around its spawn position and the intercepted spawn pick.
    /// </summary>
    private void BroadcastNetworkSpawn()
    {
        _bodyRenderers = GetComponentsInChildren<Renderer>(true);
        _bodyColliders = GetComponentsInChildren<Collider>(true);
        _bodyCollidersEnabled = new bool[_bodyColliders.Length];
        for (int i = 0; i < _bodyColliders.Length; i++) _bodyCollidersEnabled[i] = _bodyColliders[i].enabled;
        _broadcast.OnValueChanged += OnBroadcastChanged;
        if (IsServer)
        {
            BroadcastSnapshot initial = _broadcast.Value;
            if (initial.CurrentPhase == BroadcastPhase.Unplaced && Plugin.LocustTvPrefab != null)
            {
                LocustConfig config = Plugin.ModConfig;
                _broadcastSettings = BroadcastSettings.Create(config.FacilityTvCount.Value, config.EmergeSeconds.Value, config.WatchedMultiplier.Value, config.ReactivationMinSeconds.Value, config.ReactivationMaxSeconds.Value, config.OffChargeDecayPerSecond.Value);
                _placement = new TvPlacementJob(transform.position, LocustPickInterception.TakeSpawningPick(), _broadcastSettings.FacilityTvCount);
            }
        }
        ApplyManifested(_broadcast.Value.Manifested);
        BroadcastSnapshot current = _broadcast.Value;
        EnsureTvs(in current); // catches up if the first snapshot arrived before the network spawn
    }

    private void BroadcastNetworkDespawn()
    {
        ReleaseBroadcast();
    }

    /// <summary>
    /// The server advances the broadcast first, and stops if that removed the Locust. Every machine
    /// then ticks its TV views from the replicated snapshot. The TV being emerged from is flagged
    /// while the phase is Ready, or while the emergence is climbing out of it.
    /// </summary>
    private void BroadcastUpdate()
    {
        double now = BroadcastNow;
        if (IsServer && IsSpawned && !isEnemyDead && !TickBroadcastServer(now)) return;
        BroadcastSnapshot presented = _broadcast.Value;
        EmergenceSnapshot emergence = _emergence.Value;
        bool leavingForBreakRoom = presented.CurrentPhase == BroadcastPhase.Ready
                                || (emergence.CurrentStage == EmergenceStage.Climbing && presented.EmergeTvIndex != BroadcastSnapshot.NoTvIndex);
        int tvCount = Math.Min(presented.TvCount, _tvs.Length);
        for (int i = 0; i < tvCount; i++)
        {
            LocustTvView view = _tvs[i];
            if (view == null) continue;
            bool emerging = leavingForBreakRoom && presented.EmergeTvIndex == i;
            TvSlotSnapshot slot = presented.GetSlot(i);
            view.Tick(in slot, presented.Charge, emerging, presented.Manifested, now);
        }
    }

    private void BroadcastDestroy()
    {
        ReleaseBroadcast();
    }

    // ---- ship door life cycle ----
    private void ShipDoorNetworkSpawn()
    {
        // Server only: the ship door settings are built once from config at spawn.
        if (!IsServer) return;
        LocustConfig config = Plugin.ModConfig;
        _shipDoorSettings = ShipDoorSettings.Create(config.ShipDoorEnabled.Value, config.NobodyNearTvSeconds.Value, config.NobodyInsideSeconds.Value, config.AllTvsOffShipProbeSeconds.Value, config.ShipFlashingEmergeSeconds.Value, config.ShipOffClearSeconds.Value, config.ShipProbeCooldownSeconds.Value);
    }

    /// <summary>
    /// Server part first. A committed Sequence with no emergence yet ticks toward the crawl-out.
    /// Emerging becomes Done once the emergence is Out, which frees the shared door. Flashing is
    /// cleared if the Locust died, the ship left or an emergence began. Every machine then applies
    /// the outside move once and works out the monitor stage, then creates, ticks or releases the
    /// ship monitors.
    /// </summary>
    private void ShipDoorUpdate()
    {
        if (!IsSpawned) return;
        StartOfRound round = StartOfRound.Instance;
        bool landed = round != null && ShipDoorRules.Landed(round.shipHasLanded, round.shipIsLeaving, round.inShipPhase);
        double now = BroadcastNow;
        if (IsServer)
        {
            ShipDoorStage stage = _shipDoor.Value.CurrentStage;
            EmergenceStage emergenceStage = _emergence.Value.CurrentStage;
            // default(EmergenceStage) is the enum's zero value, the stage of an emergence snapshot
            // that was never written.
            if (stage == ShipDoorStage.Sequence && emergenceStage == default(EmergenceStage))
            {
                ShipDoorTickServer(round, landed, now);
            }
            else if (stage == ShipDoorStage.Emerging && emergenceStage == EmergenceStage.Out)
            {
                ShipDoorSnapshot done = _shipDoor.Value;
                done.Stage = (byte)ShipDoorStage.Done;
                _shipDoor.Value = done;
                if (s_shipDoorHolder == this) s_shipDoorHolder = null;
            }
            else if (stage == ShipDoorStage.Flashing)
            {
                if (isEnemyDead || !landed || emergenceStage != default(EmergenceStage))
                    ShipDoorClearFlashing(isEnemyDead ? "dead" : !landed ? "ship left" : "emerged");
            }
        }
        ShipDoorSnapshot snapshot = _shipDoor.Value;
        EmergenceSnapshot emergence = _emergence.Value;
        if (!_shipDoorOutsideApplied && ShipDoorRules.Outside(snapshot.CurrentStage, emergence.CurrentStage))
            ShipDoorApplyOutside(round, in emergence);
        // While flashing, the monitor counts as off if the replicated flag says so or this
        // machine's map screen is disabled.
        bool monitorOff = snapshot.CurrentStage == ShipDoorStage.Flashing && (snapshot.MonitorOff || LocalMapScreenDisabled(round));
        MonitorStage monitorStage = ShipDoorTimeline.Stage(snapshot.CurrentStage, landed, now - snapshot.Start, snapshot.FlashCharge, monitorOff, emergence.CurrentStage);
        if (monitorStage == default(MonitorStage))
        {
            ShipDoorReleaseMonitors();
            if (IsServer && !ShipDoorRules.HoldsShipDoor(snapshot.CurrentStage) && s_shipDoorHolder == this) s_shipDoorHolder = null;
            return;
        }
        // Monitors are created once. A refusal is logged and never retried on this machine.
        if (_shipMonitors == null && !_shipMonitorsRefused)
        {
            _shipMonitors = ShipMonitorView.TryCreate($"SydeRio.ShipDoor.{NetworkObjectId}", out string refusal);
            if (_shipMonitors == null)
            {
                _shipMonitorsRefused = true;
                Plugin.Log.LogInfo("Locust ship monitors: not shown on this machine, " + refusal);
            }
        }
        _shipMonitors?.Tick(monitorStage, snapshot.FlashCharge, snapshot.Start, now);
    }

    private void ShipDoorNetworkDespawn()
    {
        ShipDoorRelease();
    }

    private void ShipDoorDestroy()
    {
        ShipDoorRelease();
    }

    // ---- emergence life cycle ----
    private void EmergenceUpdate()
    {
        // Presents while the stage calls for it, and on the server finishes once the clock passes
        // the end. When the stage stops presenting early, the presentation is torn down, cut short
        // or not as the rules decide.
        if (!IsSpawned) return;
        EmergenceSnapshot snapshot = _emergence.Value;
        if (EmergenceRules.Presents(snapshot.CurrentStage))
        {
            EmergencePresent(in snapshot);
            if (IsServer && EmergenceTimeline.Finished(_emergenceClock)) EmergenceServerFinish();
        }
        else if (_emergencePresenting)
        {
            EmergenceEndPresentation(EmergenceRules.CutShort(snapshot.CurrentStage));
        }
    }

    /// <summary>
    /// Runs after the Animator each frame, so the pinned visual pose and the held sound position
    /// override what was written earlier in the frame.
    /// </summary>
    private void EmergenceLateUpdate()
    {
        if (!_emergencePresenting) return;
        if (_emergenceVisual != null) _emergenceVisual.SetPositionAndRotation(_emergencePinPosition, _emergencePinRotation);
        if (_emergenceSoundHeld && creatureSFX != null) creatureSFX.transform.position = _emergenceSoundPoint;
    }

    private void EmergenceNetworkDespawn()
    {
        EmergenceEndPresentation(true);
    }

    private void EmergenceDestroy()
    {
        EmergenceEndPresentation(true);
    }

    // ---- EnemyAI overrides ----
    public override void Start()
    {
        base.Start();
        // The Locust starts inert, with both movement flags off and the agent stopped; only
        // BeginHunt sets it moving.
        moveTowardsDestination = false;
        movingTowardsTargetPlayer = false;
        if (agent != null && agent.enabled && agent.isOnNavMesh) agent.isStopped = true;
        BroadcastStart();
        HuntStart();
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        BroadcastNetworkSpawn();
        ShipDoorNetworkSpawn();
    }

    public override void OnNetworkDespawn()
    {
        base.OnNetworkDespawn();
        BroadcastNetworkDespawn();
        ShipDoorNetworkDespawn();
        EmergenceNetworkDespawn();
        HuntNetworkDespawn();
    }

    /// <summary>
    /// Order per frame: ownership check, base enemy update, broadcast, ship door, emergence, hunt.
    /// The broadcast tick can start an emergence, and the emergence finish can start a hunt that
    /// the later hunt step then follows.
    /// </summary>
    public override void Update()
    {
        _ownership.Ensure(this, Plugin.Log);
        base.Update();
        BroadcastUpdate();
        ShipDoorUpdate();
        EmergenceUpdate();
        HuntUpdate();
    }

    /// <summary>
    /// Emergence pinning runs first, then the impale late tick and blade test.
    /// </summary>
    private void LateUpdate()
    {
        EmergenceLateUpdate();
        HuntLateUpdate();
    }

    public override void DoAIInterval()
    {
        base.DoAIInterval();
        HuntAIInterval();
    }

    public override void OnCollideWithPlayer(Collider other)
    {
        base.OnCollideWithPlayer(other);
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        BroadcastDestroy();
        ShipDoorDestroy();
        EmergenceDestroy();
        HuntDestroy();
    }

    // ---- emergence: client presentation driven by a snapshot and an object-relative clock, never the timeline wall clock ----
    /// <summary>Server only: validates, publishes the replicated snapshot, then climbs immediately.</summary>
    /// <param name="drop">The crawl-out drop; <see cref="Vector3.zero"/> for a facility TV.</param>
    /// <param name="requireStand">True for the ship crawl-out, which has a facility TV to fall back on.</param>
    internal bool BeginEmergence(Vector3 position, float yaw, Vector3 drop, bool requireStand)
    {
        // Server only. Refused when the emergence rules say no, judging stage, spawn, death and
        // any ongoing hunt. The root is warped to the NavMesh point nearest the stand point, where
        // the body ends up after the clip; presentation pins the visual at the start pose
        // separately. Unless the caller needs a stand, a missing NavMesh still starts the
        // emergence, and the Locust later stands inert.
        if (!IsServer)
        {
            if (!_warnedClientEmergence)
            {
                _warnedClientEmergence = true;
                Plugin.Log.LogWarning("Locust: BeginEmergence is server only; ignored on this client.");
            }
            return false;
        }
        EmergenceSnapshot current = _emergence.Value;
        string refusal = EmergenceRules.BeginRefusal(current.CurrentStage, IsSpawned, isEnemyDead, LocustStates.IsHunt((LocustState)currentBehaviourStateIndex));
        if (refusal != null)
        {
            Plugin.Log.LogWarning("Locust emergence refused: " + refusal);
            return false;
        }
        Vector3 stand = EmergenceStandPoint(position, yaw, drop);
        NavMeshHit hit = default;
        // Warped only when a NavMesh point is found within the search radius and the warp
        // succeeds; otherwise the distance is infinite, and the stand result reflects that.
        bool warped = agent != null && agent.enabled && SampleEmergenceStand(stand, out hit) && agent.Warp(hit.position);
        float warpDistance = warped ? Vector3.Distance(hit.position, stand) : float.PositiveInfinity;
        StandResult standResult = EmergenceRules.Stand(warped, warpDistance);
        if (requireStand && standResult == StandResult.NoNavMesh)
        {
            // An unreachable stand point is refused; the ship door then falls back to a facility TV.
            Plugin.Log.LogWarning($"Locust emergence refused: the agent cannot be placed within {EmergenceRules.StandSearchMeters} m of stand point {stand}");
            return false;
        }
        _emergenceStandPoint = stand;
        _emergenceStand = standResult;
        // The agent stays stopped during the clip. The snapshot's start time is the network clock,
        // so clients can work out how far in they are.
        if (agent != null && agent.enabled && agent.isOnNavMesh) agent.isStopped = true;
        transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        SyncPositionToClients();
        _emergence.Value = new EmergenceSnapshot { Stage = (byte)EmergenceStage.Climbing, Start = BroadcastNow, Position = position, Yaw = yaw, Drop = drop };
        Plugin.Log.LogInfo($"Locust emergence: start at {position} yaw {yaw:0.#}" + (drop != Vector3.zero ? $" drop {drop}" : string.Empty) + $"; stand point {stand}: {standResult}" + (warped ? $" {warpDistance:0.00} m" : string.Empty));
        if (standResult == StandResult.Snapped)
            Plugin.Log.LogWarning($"Locust emergence: NavMesh {warpDistance:0.00} m from stand point {stand}; the body steps that far at the end");
        else if (standResult == StandResult.NoNavMesh)
            Plugin.Log.LogWarning($"Locust emergence: no NavMesh within {EmergenceRules.StandSearchMeters} m of stand point {stand}; the Locust will stand shown and inert");
        return true;
    }

    /// <summary>Where the root ends up; <paramref name="localOffset"/> carries a body part around that root.</summary>
    private static Vector3 EmergenceStandPoint(Vector3 position, float yaw, Vector3 drop, Vector3 localOffset = default)
    {
        EmergenceTimeline.PointAtStand(position.x, position.y, position.z, drop.x, drop.y, drop.z, yaw,
            localOffset.x, localOffset.y, localOffset.z, out float x, out float y, out float z);
        return new Vector3(x, y, z);
    }

    /// <summary>Samples the NavMesh near the stand point with the agent's type and area mask.</summary>
    private bool SampleEmergenceStand(Vector3 stand, out NavMeshHit hit)
    {
        hit = default;
        // The search radius is EmergenceRules.StandSearchMeters (1.5), the same figure the emergence log lines
        // quote in metres.
        return agent != null && NavMesh.SamplePosition(stand, out hit, EmergenceRules.StandSearchMeters, new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = agent.areaMask });
    }

    private void EmergencePresent(in EmergenceSnapshot snapshot)
    {
        if (_emergencePresenting)
        {
            _emergenceClock += Time.deltaTime;
            // A client joining mid-climb reads the age off the snapshot instead of starting over.
            if (!IsServer)
            {
                double elapsed = BroadcastNow - snapshot.Start;
                if (EmergenceTimeline.Behind(_emergenceClock, elapsed))
                {
                    _emergenceClock = EmergenceTimeline.ClockAtJoin(elapsed);
                    _emergenceSteps = EmergenceTimeline.StepsPassed(_emergenceClock);
                    if (creatureAnimator != null) creatureAnimator.Play(TvExitHash, 0, EmergenceTimeline.NormalizedTime(_emergenceClock));
                }
            }
        }
        else
        {
            EmergenceStartPresentation(in snapshot);
        }
        // The pinned visual follows the snapshot's drop; it is placed in LateUpdate.
        _emergencePinPosition = _emergencePinStart + snapshot.Drop * EmergenceTimeline.DescentFraction(_emergenceClock);
        SkinnedMeshRenderer body = _emergenceBody;
        if (body != null)
        {
            // The body is drawn during the clip even while the broadcast hides it;
            // EmergenceEndPresentation sets rendering back from Manifested.
            if (body.forceRenderingOff) body.forceRenderingOff = false;
            int shown = EmergenceTimeline.ShownGroups(_emergenceClock);
            if (shown != _emergenceShown)
            {
                _emergenceShown = shown;
                for (int i = 0; i < _emergenceWorking.Length; i++)
                {
                    Transform standIn = _emergenceStandIns[i];
                    _emergenceWorking[i] = EmergenceTimeline.IsShown(shown, _emergenceGroup[i]) || standIn == null ? _emergenceBones[i] : standIn;
                }
                // The renderer gets a new bone array only when the shown groups change.
                body.bones = _emergenceWorking;
            }
        }
        int stepsDue = EmergenceTimeline.StepsPassed(_emergenceClock);
        // One footstep per passed step, unlike the hunt gait, which plays one sound per frame.
        while (_emergenceSteps < stepsDue)
        {
            _emergenceSteps++;
            AudioClip step = HuntAudio.Steps[Random.Range(0, HuntAudio.Steps.Length)];
            if (step != null && creatureSFX != null) creatureSFX.PlayOneShot(step);
        }
    }

    private void EmergenceStartPresentation(in EmergenceSnapshot snapshot)
    {
        if (!_emergenceBound) EmergenceBindRig();
        if (_emergenceBody != null)
        {
            int boneCount = _emergenceBones.Length;
            _emergenceStandIns = new Transform[boneCount];
            _emergenceWorking = new Transform[boneCount];
            for (int i = 0; i < boneCount; i++)
            {
                Transform bone = _emergenceBones[i];
                if (bone == null) continue;
                var standIn = new GameObject("EmergenceStandIn").transform;
                standIn.SetParent(bone, false);
                standIn.localScale = Vector3.zero;
                _emergenceStandIns[i] = standIn;
            }
        }
        if (_emergenceVisual != null)
        {
            _emergenceVisualLocalPosition = _emergenceVisual.localPosition;
            _emergenceVisualLocalRotation = _emergenceVisual.localRotation;
            var yaw = Quaternion.Euler(0f, snapshot.Yaw, 0f);
            _emergencePinStart = snapshot.Position + yaw * _emergenceVisualLocalPosition;
            _emergencePinRotation = yaw * _emergenceVisualLocalRotation;
        }
        if (EmergenceRules.HoldsSound(IsServer) && creatureSFX != null)
        {
            Transform sound = creatureSFX.transform;
            _emergenceSoundLocalPosition = sound.localPosition;
            _emergenceSoundPoint = EmergenceStandPoint(snapshot.Position, snapshot.Yaw, snapshot.Drop, _emergenceSoundLocalPosition);
            sound.position = _emergenceSoundPoint;
            _emergenceSoundHeld = true;
        }
        // The server wrote Start on this frame, so its age is about zero; a client joining later
        // passes its larger age through ClockAtJoin.
        _emergenceClock = EmergenceTimeline.ClockAtJoin(BroadcastNow - snapshot.Start);
        // Object-relative seek into the emerge track.
        AudioClip emerge = HuntAudio.Emerge;
        if (emerge != null && creatureSFX != null && EmergenceTimeline.SoundJoins(_emergenceClock, emerge.length))
        {
            creatureSFX.clip = emerge;
            creatureSFX.loop = false;
            creatureSFX.Play();
            creatureSFX.time = ScreenAudio.Seek(emerge, _emergenceClock);
        }
        _emergenceSteps = EmergenceTimeline.StepsPassed(_emergenceClock); // silent catch-up for the steps already passed
        _emergenceShown = -1; // the back is swapped at the next frame
        _emergencePresenting = true;
        if (creatureAnimator != null)
        {
            creatureAnimator.speed = 1f; // hunt gaits change the speed; the clip must run at 1
            creatureAnimator.Play(TvExitHash, 0, EmergenceTimeline.NormalizedTime(_emergenceClock));
        }
        Plugin.Log.LogInfo($"Locust emergence: playing TvExit from {_emergenceClock:0.00} s");
    }

    /// <summary>
    /// Runs once, even when it fails. Each skinned bone gets a reveal group from its name, and a
    /// bitmask of the groups present is built. A warning names each of groups 0 to 7 that has no
    /// bone, since such a group has nothing to reveal.
    /// </summary>
    private void EmergenceBindRig()
    {
        _emergenceBound = true;
        _emergenceVisual = transform.Find(EmergenceVisualPath);
        _emergenceBody = _emergenceVisual != null ? _emergenceVisual.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
        if (_emergenceVisual == null)
        {
            Plugin.Log.LogWarning("Locust emergence: no VisualRoot; the model is neither shown nor pinned during the clip");
        }
        else if (_emergenceBody == null)
        {
            Plugin.Log.LogWarning("Locust emergence: no SkinnedMeshRenderer under VisualRoot; the body stays hidden during the clip");
        }
        if (creatureAnimator == null) Plugin.Log.LogWarning("Locust emergence: no Animator; TvExit does not play");
        if (_emergenceBody == null) return;
        _emergenceBones = _emergenceBody.bones;
        _emergenceGroup = new int[_emergenceBones.Length];
        int sources = 0;
        for (int i = 0; i < _emergenceBones.Length; i++)
        {
            Transform bone = _emergenceBones[i];
            _emergenceGroup[i] = EmergenceTimeline.GroupOf(bone != null ? bone.name : null);
            sources |= 1 << _emergenceGroup[i];
        }
        for (int group = 0; group < 8; group++)
            if (!EmergenceTimeline.IsShown(sources, group)) Plugin.Log.LogWarning($"Locust emergence: no skinned bone of reveal group {group} ({EmergenceTimeline.GroupBoneNames(group)})");
    }

    /// <summary>Puts the original bones, the visual's local pose and the sound source back.</summary>
    private void EmergenceEndPresentation(bool cutShort)
    {
        if (!_emergencePresenting) return;
        _emergencePresenting = false;
        SkinnedMeshRenderer body = _emergenceBody;
        if (body != null) body.bones = _emergenceBones;
        if (_emergenceStandIns != null)
            for (int i = 0; i < _emergenceStandIns.Length; i++)
                if (_emergenceStandIns[i] != null) UnityEngine.Object.Destroy(_emergenceStandIns[i].gameObject);
        _emergenceStandIns = null;
        _emergenceWorking = null;
        if (_emergenceVisual != null)
        {
            _emergenceVisual.localPosition = _emergenceVisualLocalPosition;
            _emergenceVisual.localRotation = _emergenceVisualLocalRotation;
        }
        if (_emergenceSoundHeld)
        {
            _emergenceSoundHeld = false;
            if (creatureSFX != null) creatureSFX.transform.localPosition = _emergenceSoundLocalPosition;
        }
        if (body != null) body.forceRenderingOff = !_broadcast.Value.Manifested;
        if (cutShort)
        {
            if (creatureSFX != null) { creatureSFX.Stop(); creatureSFX.clip = null; }
            Plugin.Log.LogInfo($"Locust emergence: cut short at {_emergenceClock:0.00} s, bones restored");
            return;
        }
        if (creatureAnimator != null)
        {
            creatureAnimator.Play(HuntGait.StateName(HuntClip.Idle), 0, 0f);
            creatureAnimator.Update(0f);
        }
        Plugin.Log.LogInfo("Locust emergence: bones restored, body at the root");
    }

    /// <summary>
    /// Marks the stage Out, ends the presentation fully and shows the body. A hunt begins only when
    /// the stand result and NavMesh state allow; otherwise the Locust stays shown and inert.
    /// </summary>
    private void EmergenceServerFinish()
    {
        EmergenceSnapshot snapshot = _emergence.Value;
        snapshot.Stage = (byte)EmergenceStage.Out;
        _emergence.Value = snapshot;
        bool onNavMesh = agent != null && agent.enabled && agent.isOnNavMesh;
        Plugin.Log.LogInfo($"Locust emergence: clip done; root {transform.position} is " +
                           $"{Vector3.Distance(transform.position, _emergenceStandPoint):0.00} m from stand point {_emergenceStandPoint}, stand {_emergenceStand}, on NavMesh {onNavMesh}");
        EmergenceEndPresentation(false);
        SetManifested(true);
        Plugin.Log.LogInfo("Locust emergence: shown");
        if (EmergenceRules.HuntsAtEnd(_emergenceStand, onNavMesh))
        {
            Plugin.Log.LogInfo("Locust emergence: hunt begins");
            BeginHunt();
        }
        else
        {
            Plugin.Log.LogWarning($"Locust emergence: no hunt at {transform.position} (searched {EmergenceRules.StandSearchMeters} m " +
                                  $"round stand point {_emergenceStandPoint}); stand {_emergenceStand}, on NavMesh {onNavMesh}; it stays shown and inert");
        }
    }

    // ---- hunt entry and lifecycle ----
    /// <summary>Server only: moves the agent into Roam unless it is already hunting.</summary>
    internal void BeginHunt()
    {
        if (!IsServer || LocustStates.IsHunt((LocustState)currentBehaviourStateIndex)) return;
        SwitchToBehaviourState((int)LocustState.Roam);
    }

    /// <summary>
    /// Body scale is the capsule's world height over HuntBody.SourceStandHeight: a 2 m capsule
    /// under a world y-scale of 1.5 gives 3 m over that source height.
    /// </summary>
    private void HuntStart()
    {
        CapsuleCollider capsule = GetComponent<CapsuleCollider>();
        if (capsule != null)
            _huntBody = new HuntBody(capsule.height * transform.lossyScale.y / HuntBody.SourceStandHeight);
        if (creatureAnimator != null) _huntSpeakLayer = creatureAnimator.GetLayerIndex(SpeakLayerName);
        HuntConfigureAudio();
        EnsureHuntImpale();
    }

    private void HuntNetworkDespawn()
    {
        UnregisterLiveHuntInstance(this);
        HuntDropCatch();
        HuntDropHead();
    }

    /// <summary>
    /// Audio configuration is retried every frame until it succeeds, even before spawn. Server
    /// decisions run before presentation, so the host presents this frame's snapshot.
    /// </summary>
    private void HuntUpdate()
    {
        if (!_huntAudioReady) HuntConfigureAudio();
        if (!IsSpawned) return;
        if (IsServer) HuntServerTick();
        HuntPresent();
    }

    /// <summary>After animation: impale late tick, socket velocity sampling and the server blade test.</summary>
    private void HuntLateUpdate()
    {
        if (!IsSpawned) return;
        LocustRagdollImpale impale = EnsureHuntImpale();
        impale.TickLateUpdate(IsServer);
        // Socket velocity is sampled during Catch on every machine after animation, so the release
        // velocity follows the animated socket.
        if (_huntApplied.State == (byte)LocustState.Catch)
        {
            HuntAttackSpec spec = HuntAttackCatalog.GetOrFallback((HuntAttackKind)_huntApplied.AttackKind, _huntApplied.Crouched);
            impale.SampleSocketVelocity(in spec, Time.deltaTime);
        }
        // The blade test needs an active attack in the server's entered Catch state. Otherwise, or
        // when stunned or outside the window, the sweep continuity is cleared.
        if (IsServer && _huntServerState == LocustState.Catch && _huntAttack.Active)
        {
            if (!EnemyStun.IsStunned(this) && _huntAttack.IsHitWindowOpen) HuntServerTestBladeHit();
            else _huntHasPrevBladePose = false;
        }
    }

    /// <summary>
    /// Server AI interval. It runs only once HuntServerFollowState has caught up with the behaviour
    /// state, and only in Roam or Chase when not stunned. The brain gets the current sightings and
    /// target validity and may switch state. Roam restarts its search when none is running. Chase
    /// points the agent at the brain's target unless it already moves toward that same player.
    /// </summary>
    private void HuntAIInterval()
    {
        LocustState state = _huntServerState;
        if (!IsServer || currentBehaviourStateIndex != (int)state) return;
        if ((state != LocustState.Roam && state != LocustState.Chase) || EnemyStun.IsStunned(this)) return;
        StartOfRound round = StartOfRound.Instance;
        if (round == null) return;
        int count = HuntCollectSightings(round);
        PlayerControllerB current = VictimRpc.FromSlot(_huntBrain.TargetSlot);
        bool currentValid = current != null && PlayerIsTargetable(current, false, false, true);
        LocustState next = _huntBrain.Tick(state, false, _huntSightings, count, currentValid, AIIntervalTime, Plugin.ModConfig.LoseTargetSeconds.Value);
        if (next != state)
        {
            SwitchToBehaviourState((int)next);
            return;
        }
        if (state == LocustState.Roam)
        {
            if (currentSearch == null || !currentSearch.inProgress) StartSearch(transform.position, _huntSearch);
        }
        else
        {
            current = VictimRpc.FromSlot(_huntBrain.TargetSlot);
            if (current == null || current == targetPlayer && movingTowardsTargetPlayer) return;
            if (current != targetPlayer) Plugin.Log.LogInfo($"[Locust] chase retargets to slot {_huntBrain.TargetSlot}");
            SetMovingTowardsTargetPlayer(current);
        }
    }

    private void HuntDestroy()
    {
        UnregisterLiveHuntInstance(this);
        HuntDropCatch();
        HuntDropHead();
    }

    /// <summary>
    /// Creates the impale helper on first use and registers the instance on every call; the
    /// Contains check keeps duplicates out of the list.
    /// </summary>
    private LocustRagdollImpale EnsureHuntImpale()
    {
        _huntImpale ??= new LocustRagdollImpale(transform);
        RegisterLiveHuntInstance(this);
        return _huntImpale;
    }

    /// <summary>
    /// The four reset callbacks are registered once per process through the static flag. Both
    /// reviving points reset every live instance; both session points reset every instance and then
    /// clear the list.
    /// </summary>
    private static void RegisterLiveHuntInstance(LocustAI instance)
    {
        if (!_huntRoundResetRegistered)
        {
            _huntRoundResetRegistered = true;
            RoundReset.Register(RoundPoint.PlayersReviving, "locust impale", HuntResetAllInstancesForRound);
            RoundReset.Register(RoundPoint.PlayersRevived, "locust impale", HuntResetAllInstancesForRound);
            RoundReset.Register(RoundPoint.SessionStarting, "locust impale", HuntClearAllInstancesForSession);
            RoundReset.Register(RoundPoint.SessionEnding, "locust impale", HuntClearAllInstancesForSession);
        }
        if (!LiveHuntInstances.Contains(instance)) LiveHuntInstances.Add(instance);
    }

    private static void UnregisterLiveHuntInstance(LocustAI instance)
    {
        LiveHuntInstances.Remove(instance);
    }

    /// <summary>
    /// Network writes are allowed only while the NetworkManager is listening and not shutting down.
    /// Backward iteration lets destroyed instances, which compare equal to null in Unity, be
    /// removed in place.
    /// </summary>
    private static void HuntResetAllInstancesForRound()
    {
        NetworkManager network = NetworkManager.Singleton;
        bool canBroadcast = network != null && network.IsListening && !network.ShutdownInProgress;
        for (int i = LiveHuntInstances.Count - 1; i >= 0; i--)
        {
            LocustAI instance = LiveHuntInstances[i];
            if (instance == null) { LiveHuntInstances.RemoveAt(i); continue; }
            instance.HuntOnRoundReset(canBroadcast);
        }
    }

    /// <summary>
    /// Resets every instance without network writes, then empties the list for the next session.
    /// </summary>
    private static void HuntClearAllInstancesForSession()
    {
        for (int i = LiveHuntInstances.Count - 1; i >= 0; i--)
        {
            LocustAI instance = LiveHuntInstances[i];
            if (instance != null) instance.HuntOnRoundReset(false); // no network send past connection teardown
        }
        LiveHuntInstances.Clear();
    }

    /// <summary>
    /// Searches again after the cached head is destroyed, since a destroyed Unity object compares
    /// equal to null while its reference is not null. A missing head returns false with a single
    /// warning, and sightings and fear then find nothing.
    /// </summary>
    private bool HuntTryHeadPoint(out Vector3 point)
    {
        if (!_huntHeadSearched || (_huntHead == null && !ReferenceEquals(_huntHead, null)))
        {
            _huntHeadSearched = true;
            _huntHead = PrefabPrep.FindChildRecursive(transform, "Head", false);
        }
        if (_huntHead == null)
        {
            if (!_huntHeadWarned)
            {
                _huntHeadWarned = true;
                Plugin.Log.LogWarning("[Locust] Head bone missing: the hunt sees no one, its sight-based fear does not rise and no caught player's view turns");
            }
            point = default;
            return false;
        }
        point = _huntHead.position;
        return true;
    }

    private void HuntDropHead()
    {
        _huntHead = null;
        _huntHeadSearched = false;
    }

    private void HuntConfigureAudio()
    {
        // & rather than && runs both configurations, even when the first one fails.
        _huntAudioReady = CreatureAudioSetup.ConfigureSpatial(creatureSFX, true) & CreatureAudioSetup.ConfigureSpatial(creatureVoice, true);
    }

    /// <summary>
    /// Server frame. It follows state changes first; in a hunt state it tracks stun edges, stopping
    /// movement when a stun starts and resuming outside Catch when it ends. It runs the attack in
    /// Catch, or else tries to begin one. Outside Catch it probes headroom, then sets the agent
    /// speed unless held, updates the moving flag, schedules speech and publishes.
    /// </summary>
    private void HuntServerTick()
    {
        HuntServerFollowState();
        LocustState state = _huntServerState;
        if (!LocustStates.IsHunt(state)) return;
        bool stunned = EnemyStun.IsStunned(this);
        StunEdge edge = EnemyStun.TrackStun(this, ref _huntServerStunned);
        if (edge == StunEdge.Started) HuntServerStopMoving();
        if (stunned) EnemyStun.HoldAgent(this);
        else if (edge == StunEdge.Ended && state != LocustState.Catch)
        {
            HuntResumeAgent();
            HuntServerStartMoving(state);
        }
        if (state == LocustState.Catch)
        {
            HuntServerCatchTick(stunned);
            // The catch tick can switch state; the rest then waits for the next frame's state
            // follow.
            if (currentBehaviourStateIndex != (int)state) return;
        }
        else if (!stunned && HuntServerTryBeginAttack(state)) return;
        // A started attack returned above after publishing its own snapshot; the headroom probe
        // runs only outside Catch.
        if (state != LocustState.Catch) HuntServerProbe(state, Time.deltaTime);
        bool held = stunned || state == LocustState.Catch;
        float targetSpeed = HuntTargetSpeed(state);
        if (!held && agent != null) agent.speed = targetSpeed;
        // UpdateMoving takes the previous flag as input, so moving is decided from ground speed
        // against the body's thresholds with memory of the last result.
        _huntMoving = !held && HuntGait.UpdateMoving(_huntMoving, HuntAgentGroundSpeed(), in _huntBody);
        int speechLine = _huntSpeech.Tick(Time.timeAsDouble, !held, Plugin.ModConfig.SpeechIntervalMin.Value, Plugin.ModConfig.SpeechIntervalMax.Value);
        if (speechLine > 0) { _huntServerSnapshot.SpeechLine = (byte)speechLine; _huntServerSnapshot.SpeechSeq++; }
        _huntServerSnapshot.State = (byte)state;
        _huntServerSnapshot.Crouched = _huntPosture.Crouched;
        _huntServerSnapshot.Moving = _huntMoving;
        // Centimetres per second in a ushort: 3.25 m/s becomes 325.
        _huntServerSnapshot.MoveSpeedCm = (ushort)Mathf.RoundToInt(targetSpeed * 100f);
        HuntPublish();
    }

    /// <summary>
    /// Processes up to MaxStateEdgesPerFrame changes. HuntServerEnter can itself switch state, for
    /// example Chase without a target goes to Roam, and the loop then enters that state too.
    /// </summary>
    private void HuntServerFollowState()
    {
        for (int edges = 0; edges < MaxStateEdgesPerFrame && currentBehaviourStateIndex != (int)_huntServerState; edges++)
        {
            LocustState before = _huntServerState;
            _huntServerState = (LocustState)currentBehaviourStateIndex;
            HuntServerEnter(before, _huntServerState);
        }
    }

    /// <summary>
    /// Entry logic for a state change. Leaving Catch with an active attack aborts it without a Roam
    /// switch. Leaving the hunt stops everything and resets the snapshot, keeping the three
    /// sequence counters. Entering the hunt from outside clears stun tracking and the probe timer
    /// and schedules speech. Roam resets the brain and starts searching; Chase needs a target, and
    /// Catch an active attack, or each goes back to Roam.
    /// </summary>
    private void HuntServerEnter(LocustState from, LocustState to)
    {
        int target = to == LocustState.Chase ? _huntBrain.TargetSlot : to == LocustState.Catch ? _huntServerSnapshot.VictimSlot : HuntSnapshot.NoVictim;
        Plugin.Log.LogInfo($"[Locust] state {from} -> {to} (target {target})");
        if (_huntAttack.Active && to != LocustState.Catch) HuntAbortAttack("aborted (left Catch)", false);
        if (!LocustStates.IsHunt(to))
        {
            if (LocustStates.IsHunt(from)) HuntServerStop();
            byte catchSequence = _huntServerSnapshot.CatchSeq;
            byte impaleSequence = _huntServerSnapshot.ImpaleSeq;
            byte speechSequence = _huntServerSnapshot.SpeechSeq;
            _huntServerSnapshot = HuntSnapshot.Initial;
            _huntServerSnapshot.State = (byte)to;
            _huntServerSnapshot.CatchSeq = catchSequence;       // sequences carry over so clients still see every new event
            _huntServerSnapshot.ImpaleSeq = impaleSequence;
            _huntServerSnapshot.SpeechSeq = speechSequence;
            HuntPublish();
            return;
        }
        if (!LocustStates.IsHunt(from)) { _huntServerStunned = false; _huntProbeElapsed = 0f; _huntSpeech.Schedule(Time.timeAsDouble, Plugin.ModConfig.SpeechIntervalMin.Value, Plugin.ModConfig.SpeechIntervalMax.Value); }
        switch (to)
        {
            case LocustState.Roam:
                HuntResumeAgent();
                _huntBrain.Reset();
                movingTowardsTargetPlayer = false;
                targetPlayer = null;
                HuntServerStartMoving(LocustState.Roam);
                break;
            case LocustState.Chase:
                if (VictimRpc.FromSlot(_huntBrain.TargetSlot) == null)
                {
                    Plugin.Log.LogInfo("[Locust] chase has no target; back to Roam");
                    SwitchToBehaviourState((int)LocustState.Roam);
                    break;
                }
                HuntResumeAgent();
                HuntServerStartMoving(LocustState.Chase);
                break;
            case LocustState.Catch:
                if (!_huntAttack.Active)
                {
                    Plugin.Log.LogInfo("[Locust] catch has no active attack; back to Roam");
                    SwitchToBehaviourState((int)LocustState.Roam);
                }
                break;
        }
    }

    /// <summary>
    /// Full server stop on leaving the hunt: no path or target, speed zero and the agent held.
    /// Brain, posture and attack are reset, and any pinned body drops.
    /// </summary>
    private void HuntServerStop()
    {
        HuntServerStopMoving();
        targetPlayer = null;
        if (agent != null) agent.speed = 0f;
        EnemyStun.HoldAgent(this);
        _huntBrain.Reset();
        _huntPosture.Reset();
        _huntAttack.Reset();
        _huntHasPrevBladePose = false;
        _huntImpale?.ReleaseGentleDrop();
        _huntMoving = false;
        _huntServerStunned = false;
    }

    /// <summary>
    /// Nothing starts while stunned; the stun-end edge in HuntServerTick calls this again. Roam
    /// searches from the current position; Chase follows the brain's target and needs one.
    /// </summary>
    private void HuntServerStartMoving(LocustState state)
    {
        if (EnemyStun.IsStunned(this)) return;
        if (state == LocustState.Roam) { moveTowardsDestination = true; StartSearch(transform.position, _huntSearch); return; }
        PlayerControllerB current = VictimRpc.FromSlot(_huntBrain.TargetSlot);
        if (state != LocustState.Chase || current == null) return;
        moveTowardsDestination = true;
        StopSearch(currentSearch, false);
        SetMovingTowardsTargetPlayer(current);
    }

    private void HuntServerStopMoving()
    {
        StopSearch(currentSearch, false);
        movingTowardsTargetPlayer = false;
        moveTowardsDestination = false;
    }

    /// <summary>
    /// Restores the hunt acceleration and turn rate every time movement resumes.
    /// </summary>
    private void HuntResumeAgent()
    {
        if (agent == null) return;
        agent.acceleration = AgentAcceleration;
        agent.angularSpeed = AgentAngularSpeed;
        // Not while stunned, so the stun keeps holding the agent.
        if (!EnemyStun.IsStunned(this)) EnemyStun.ReleaseAgent(this);
    }

    private static float HuntStandingSpeed(LocustState state)
    {
        LocustConfig config = Plugin.ModConfig;
        return state == LocustState.Chase ? config.ChaseSpeed.Value : config.RoamSpeed.Value;
    }

    /// <summary>The speed the agent holds right now, standing or braced per the posture decision.</summary>
    private float HuntTargetSpeed(LocustState state)
    {
        if (_huntPosture.Crouched) return Plugin.ModConfig.CrouchSpeed.Value;
        return HuntStandingSpeed(state);
    }

    /// <summary>
    /// Horizontal agent speed only; vertical motion on slopes or stairs does not count.
    /// </summary>
    private float HuntAgentGroundSpeed()
    {
        if (agent == null || !agent.enabled) return 0f;
        Vector3 velocity = agent.velocity;
        return Mathf.Sqrt(velocity.x * velocity.x + velocity.z * velocity.z);
    }

    /// <summary>
    /// Skips the write when nothing changed, so a change goes out only for real differences.
    /// </summary>
    private void HuntPublish()
    {
        if (IsSpawned && !_huntSnapshot.Value.Equals(_huntServerSnapshot)) _huntSnapshot.Value = _huntServerSnapshot;
    }

    /// <summary>Runs <see cref="HuntLowSpaceAhead"/> every <see cref="ProbeInterval"/> and publishes a change.</summary>
    private void HuntServerProbe(LocustState state, float deltaTime)
    {
        // Accumulates frame time and probes once at least 0.1 s has passed, handing the whole
        // elapsed time to the posture, which decides whether the crouch flag flips. A flip logs
        // the standing position, or for a crouch the blocking sample and its span above the floor.
        _huntProbeElapsed += deltaTime;
        if (_huntProbeElapsed < ProbeInterval) return;
        float elapsed = _huntProbeElapsed;
        _huntProbeElapsed = 0f;
        if (!_huntPosture.Update(HuntLowSpaceAhead(state), elapsed)) return;
        Vector3 position = transform.position;
        if (!_huntPosture.Crouched)
        {
            Plugin.Log.LogInfo(FormattableString.Invariant($"[Locust] stand at ({position.x:F2}, {position.y:F2}, {position.z:F2})"));
            _huntLowCollider = null;
            return;
        }
        Collider collider = _huntLowCollider;
        Transform parent = collider != null ? collider.transform.parent : null;
        string blocker = collider == null
            ? _huntLowKind
            : $"{_huntLowKind} '{collider.name}' under '{(parent != null ? parent.name : "(none)")}' layer {collider.gameObject.layer}";
        Vector3 floor = _huntLowFloor;
        Plugin.Log.LogInfo(FormattableString.Invariant($"[Locust] crouch at ({position.x:F2}, {position.y:F2}, {position.z:F2}) sample {_huntLowSample}/{_huntLowSamples} floor ({floor.x:F2}, {floor.y:F2}, {floor.z:F2}): {blocker} span {_huntLowBottom - floor.y:F2}-{_huntLowTop - floor.y:F2} m above floor"));
    }

    /// <summary>Probes the ground footprint ahead of the heading; true when any sample is blocked below the standing clearance.</summary>
    private bool HuntLowSpaceAhead(LocustState state)
    {
        // Worked example: a stand clearance of 2.0 and crouch height of 1.2 leave 0.8 of overhead.
        // A body radius of 0.6 gives 0.45 against half that overhead, 0.4, so the margin is 0.4.
        // Spheres of radius 0.4, centred 1.6 above each floor point, fill the band 1.2 to 2.0 with
        // no upward sweep left. A 3 m lookahead gives ceil(3 / 0.6) + 1 = 6 samples, 0.6 m apart
        // along the heading.
        StartOfRound round = StartOfRound.Instance;
        if (round == null) return false;
        float overhead = _huntBody.StandClearance - _huntBody.CrouchHeight;
        if (overhead <= 0f) return false;
        float margin = Mathf.Min(_huntBody.BodyRadius * ProbeRadiusScale, 0.5f * overhead);
        float sweep = overhead - 2f * margin;
        Vector3 position = transform.position;
        Vector3 ahead = Vector3.zero;
        float aheadY = 0f;
        float steeringDistance = float.PositiveInfinity;
        // With a path, the heading points at the steering corner, and its climb follows the
        // corner's slope clamped to ±1, that is 45 degrees. The lookahead never goes past that
        // corner.
        if (agent != null && agent.enabled && agent.isOnNavMesh && agent.hasPath)
        {
            Vector3 offset = agent.steeringTarget - position;
            float horizontal = Mathf.Sqrt(offset.x * offset.x + offset.z * offset.z);
            steeringDistance = horizontal;
            // Corners closer than 0.01 m horizontally give no heading, and the body's flat forward
            // is used instead.
            if (horizontal > ChargePublishStep)
            {
                ahead = new Vector3(offset.x / horizontal, 0f, offset.z / horizontal);
                aheadY = Mathf.Clamp(offset.y / horizontal, -MaxProbeSlope, MaxProbeSlope);
            }
        }
        if (ahead.sqrMagnitude < 0.0001f)
        {
            ahead = transform.forward;
            ahead.y = 0f;
            ahead.Normalize();
        }
        // The lookahead comes from the larger of the actual ground speed and the state's standing
        // speed, so a slowed or crouched Locust still looks as far as it would standing.
        float distance = Mathf.Min(_huntBody.ProbeLookahead(Mathf.Max(HuntAgentGroundSpeed(), HuntStandingSpeed(state))), steeringDistance);
        int samples = Mathf.Clamp(Mathf.CeilToInt(distance / (ProbeSpacingRadii * margin)) + 1, 2, MaxProbeSamples);
        float spacing = distance / (samples - 1);
        int mask = (round.collidersAndRoomMaskAndDefault | (1 << MiscLevelGeometryLayer)) & ~ProbeIgnoredLayers;
        Vector3 heading = ahead + Vector3.up * aheadY;
        for (int sample = 0; sample < samples; sample++)
        {
            Vector3 floor = position + heading * (spacing * sample);
            // Stops at the nearest blocked sample and records where it was.
            if (HuntBandBlocked(floor.y, floor + Vector3.up * (_huntBody.CrouchHeight + margin), margin, sweep, mask))
            {
                _huntLowSample = sample;
                _huntLowSamples = samples;
                _huntLowFloor = floor;
                return true;
            }
        }
        return false;
    }

    /// <summary>True when a blocker intrudes into the band the capsule's mid-height positions occupy.</summary>
    private bool HuntBandBlocked(float floor, Vector3 centre, float radius, float sweep, int mask)
    {
        // First the band is tested where the sphere sits: any overlapping collider that is not a
        // player or enemy counts as a span covering the whole sphere. If that span is not low, the
        // sphere is swept up by the remaining band height, and every hit becomes a span.
        int spans = 0;
        int found = Physics.OverlapSphereNonAlloc(centre, radius, _huntProbeColliders, mask, QueryTriggerInteraction.Ignore);
        // A full buffer may hide colliders, so it counts as blocked across the tested height.
        if (found >= _huntProbeColliders.Length) return HuntRecordLow("full overlap buffer", null, centre.y - radius, centre.y + radius);
        for (int i = 0; i < found; i++)
        {
            Collider collider = _huntProbeColliders[i];
            if (HuntProbeIgnores(collider)) continue;
            _huntProbeSpanColliders[0] = collider;
            _huntProbeBottoms[0] = centre.y - radius;
            _huntProbeTops[0] = centre.y + radius;
            spans = 1;
            break;
        }
        if (HuntRecordFirstLowSpan("overlap", floor, spans)) return true;
        if (sweep <= 0f) return false;
        int hitCount = Physics.SphereCastNonAlloc(centre, radius, Vector3.up, _huntProbeHits, sweep, mask, QueryTriggerInteraction.Ignore);
        if (hitCount >= _huntProbeHits.Length) return HuntRecordLow("full sweep buffer", null, centre.y - radius, centre.y + sweep + radius);
        spans = 0;
        for (int i = 0; i < hitCount; i++)
        {
            RaycastHit hit = _huntProbeHits[i];
            if (HuntProbeIgnores(hit.collider)) continue;
            // A hit at distance zero already overlaps at the start, so it gets the sphere's whole
            // span instead of a hit point.
            bool starts = hit.distance <= 0f;
            _huntProbeSpanColliders[spans] = hit.collider;
            _huntProbeBottoms[spans] = starts ? centre.y - radius : hit.point.y;
            _huntProbeTops[spans] = starts ? centre.y + radius : hit.point.y;
            spans++;
        }
        return HuntRecordFirstLowSpan("sweep", floor, spans);
    }

    /// <summary>Records the first collected span that actually overlaps the band; spans wholly above never qualify.</summary>
    private bool HuntRecordFirstLowSpan(string kind, float floor, int spans)
    {
        // FirstLowSpan returns the first span that overlaps the band for this floor, or -1.
        int low = HuntHeadroom.FirstLowSpan(in _huntBody, floor, _huntProbeBottoms, _huntProbeTops, spans);
        return low >= 0 && HuntRecordLow(kind, _huntProbeSpanColliders[low], _huntProbeBottoms[low], _huntProbeTops[low]);
    }

    /// <summary>
    /// Always returns true, so callers can return it directly as the blocked result.
    /// </summary>
    private bool HuntRecordLow(string kind, Collider collider, float bottom, float top)
    {
        _huntLowKind = kind;
        _huntLowCollider = collider;
        _huntLowBottom = bottom;
        _huntLowTop = top;
        return true;
    }

    /// <summary>True when the collider belongs to a player or an enemy, at the collider or anywhere up its parent chain.</summary>
    private static bool HuntProbeIgnores(Collider collider)
    {
        return collider.GetComponentInParent<PlayerControllerB>() != null || collider.GetComponentInParent<EnemyAI>() != null;
    }

    /// <summary>Fills the reused sightings buffer with the players the head can see; returns their count.</summary>
    private int HuntCollectSightings(StartOfRound round)
    {
        PlayerControllerB[] players = round.allPlayerScripts;
        if (_huntSightings.Length < players.Length) _huntSightings = new HuntSighting[players.Length];
        if (!HuntTryHeadPoint(out Vector3 head)) return 0;
        Vector3 fwd = transform.forward;
        // The sighting range grows with body scale: 4 m at scale 1, 6 m at 1.5.
        float captureRange = ProximityAwarenessPerScale * _huntBody.Scale;
        int losMask = round.collidersAndRoomMaskAndDefault;
        int count = 0;
        for (int i = 0; i < players.Length; i++)
        {
            PlayerControllerB player = players[i];
            if (player == null || !PlayerIsTargetable(player, false, false, true)) continue;
            // The player's eye is the gameplay camera. InView checks it from the head with the
            // body's flat forward and the range, and a clear line from head to eye is also needed.
            Vector3 eye = player.gameplayCamera.transform.position;
            if (!HuntSight.InView(head.x, head.y, head.z, fwd.x, fwd.z, eye.x, eye.y, eye.z, captureRange, out float distance)) continue;
            if (Physics.Linecast(head, eye, losMask, QueryTriggerInteraction.Ignore)) continue;
            _huntSightings[count++] = new HuntSighting(i, distance);
        }
        return count;
    }

    // ---- ship door: the real main door, its close, the flashing ship monitors and the crawl out ----
    /// <summary>Drives the pre-broadcast ship door from the replicated <see cref="BroadcastState"/>.</summary>
    private BroadcastState ShipDoorDecide(in BroadcastState next, double now)
    {
        // Server, on every broadcast tick outside Ready. A flashing sequence ticks on. An idle
        // door checks the rules against living counts, landing, monitor state, whether anyone
        // watched a TV, and whether the shared door is free. When a rule fires, the ship screen
        // and a crawl-out stand on the NavMesh must exist, or the ship door is off for this Locust
        // for good. Otherwise this Locust takes the shared door and the replicated stage becomes
        // Flashing.
        StartOfRound round = StartOfRound.Instance;
        if (round == null) return next;
        if (ShipMonitorView.GeneralImprovementsLoaded && _shipDoorSettings.Enabled && next.Phase == BroadcastPhase.On && !_shipDoorLoggedGi)
        {
            _shipDoorLoggedGi = true;
            Plugin.Log.LogInfo("Locust ship door: off, GeneralImprovements is loaded");
        }
        ShipDoorSnapshot current = _shipDoor.Value;
        switch (current.CurrentStage)
        {
            case ShipDoorStage.Flashing:
                return ShipDoorTickFlashing(round, in next, now);
            case ShipDoorStage.Idle:
                break;
            default:
                return next;
        }
        // Only an idle door evaluates, and a failed way-out check stops evaluation for this
        // instance.
        if (!ShipDoorRules.Evaluates(next.Phase) || !_shipDoorSettings.Enabled || _shipDoorFailed || ShipMonitorView.GeneralImprovementsLoaded) return next;
        CountPlayers(round, out int living, out int livingInside, out int livingInShip);
        bool landed = ShipDoorRules.Landed(round.shipHasLanded, round.shipIsLeaving, round.inShipPhase);
        bool mapOff = LocalMapScreenDisabled(round);
        var inputs = new ShipDoorInputs
        {
            Phase = next.Phase, Landed = landed, Available = s_shipDoorHolder == null || s_shipDoorHolder == this,
            Near = _watchedMask != 0, MonitorOff = mapOff, Living = living, LivingInside = livingInside, LivingInShip = livingInShip, Now = now
        };
        ShipDoorRule fired = ShipDoorRules.Tick(ref _shipDoorClock, in inputs, in _shipDoorSettings);
        if (fired == ShipDoorRule.None) return next;
        bool screenFound = ShipMonitorView.FindScreen(out MeshRenderer _, out Mesh screenMesh);
        bool crawlOutReady = ShipDoorCrawlOutPose(round.elevatorTransform, out _, out _, out _, out Vector3 wayOutStand)
                          && SampleEmergenceStand(wayOutStand, out NavMeshHit _);
        string wayOutRefusal = ShipDoorRules.WayOutRefusal(screenMesh != null, screenFound, crawlOutReady);
        if (wayOutRefusal != null)
        {
            _shipDoorFailed = true;
            Plugin.Log.LogWarning("Locust ship door: off for this Locust, " + wayOutRefusal);
            return next;
        }
        s_shipDoorHolder = this;
        _shipFlash = default;
        _publishedFlashCharge = 0f;
        Plugin.Log.LogInfo($"Locust ship door: {fired} for {ShipDoorRules.HeldSeconds(in _shipDoorClock, fired, now):0.#} s; flashing ship monitors");
        _shipDoor.Value = new ShipDoorSnapshot { Stage = (byte)ShipDoorStage.Flashing, Start = now, FlashCharge = 0f, MonitorOff = false };
        return next;
    }

    /// <summary>Clears a pending flashing sequence when a facility TV emergence wins.</summary>
    private void ShipDoorCancelFlashingForFacilityEmerge()
    {
        ShipDoorSnapshot snapshot = _shipDoor.Value;
        if (snapshot.CurrentStage == ShipDoorStage.Flashing) ShipDoorClearFlashing("facility emergence won");
    }

    /// <summary>
    /// Advances the flash charge. A long enough power-off, or a cancel (ship left, dead, no living
    /// players), clears flashing. A commit departs the broadcast and moves to Sequence with full
    /// charge. Otherwise the charge and monitor flag are replicated when the flag changes, or when
    /// the charge moves by 0.02 or crosses a bucket.
    /// </summary>
    private BroadcastState ShipDoorTickFlashing(StartOfRound round, in BroadcastState next, double now)
    {
        if (!ShipDoorRules.Evaluates(next.Phase)) { ShipDoorClearFlashing($"broadcast phase {next.Phase}"); return next; }
        CountPlayers(round, out int living, out _, out int livingInShip);
        bool landed = ShipDoorRules.Landed(round.shipHasLanded, round.shipIsLeaving, round.inShipPhase);
        bool mapOff = LocalMapScreenDisabled(round);
        var flashInputs = new ShipFlashInputs { Landed = landed, Dead = isEnemyDead, MonitorOff = mapOff, Living = living, LivingInShip = livingInShip, DeltaSeconds = Time.deltaTime, Now = now };
        ShipFlashOutcome outcome = ShipDoorRules.TickFlashing(ref _shipFlash, ref _shipDoorClock, in flashInputs, in _shipDoorSettings);
        if (outcome == ShipFlashOutcome.ClearedByPowerOff)
        {
            ShipDoorClearFlashing($"ship monitor powered off for {_shipDoorSettings.ShipOffClearSeconds:0.#} s (cooldown {_shipDoorSettings.ShipProbeCooldownSeconds:0.#} s)");
            return next;
        }
        if (outcome == ShipFlashOutcome.Cancelled)
        {
            ShipDoorClearFlashing(!landed ? "ship left" : isEnemyDead ? "dead" : "no living players");
            return next;
        }
        if (outcome == ShipFlashOutcome.CommitSequence)
        {
            Plugin.Log.LogInfo("Locust ship door: monitor stayed powered on; committing takeover sequence");
            BroadcastState flipped = BroadcastRules.Depart(next, now);
            LogBroadcastChange(in next, in flipped);
            _shipFlash = default;
            _publishedFlashCharge = 0f;
            _shipDoor.Value = new ShipDoorSnapshot { Stage = (byte)ShipDoorStage.Sequence, Start = now, FlashCharge = 1f, MonitorOff = false };
            return flipped;
        }
        ShipDoorSnapshot snapshot = _shipDoor.Value;
        bool chargeMoved = Mathf.Abs(_shipFlash.Charge - _publishedFlashCharge) >= FlashChargePublishStep
                        || ShipDoorTimeline.FlashChargeBucket(_shipFlash.Charge) != ShipDoorTimeline.FlashChargeBucket(_publishedFlashCharge);
        if (snapshot.MonitorOff != _shipFlash.MonitorOff || chargeMoved)
        {
            snapshot.FlashCharge = _shipFlash.Charge;
            snapshot.MonitorOff = _shipFlash.MonitorOff;
            _shipDoor.Value = snapshot;
            _publishedFlashCharge = _shipFlash.Charge;
        }
        return next;
    }

    /// <summary>
    /// Resets the local flash state and the replicated snapshot to default, and frees the shared
    /// door if this Locust held it.
    /// </summary>
    private void ShipDoorClearFlashing(string reason)
    {
        _shipFlash = default;
        _publishedFlashCharge = 0f;
        _shipDoor.Value = default;
        if (s_shipDoorHolder == this) s_shipDoorHolder = null;
        Plugin.Log.LogInfo("Locust ship door: flashing cleared (" + reason + ")");
    }

    /// <summary>
    /// Server, during Sequence. Losing the landing, or the Locust dying, aborts. Once the crawl-out
    /// is due, the Locust tries to emerge from the ship with a required stand. On refusal, the
    /// sequence aborts and the Locust climbs out of a fallback facility TV instead, breaking the
    /// broadcast at that TV.
    /// </summary>
    private void ShipDoorTickServer(StartOfRound round, bool landed, double now)
    {
        if (!landed || isEnemyDead)
        {
            ShipDoorAbort();
            Plugin.Log.LogInfo("Locust ship door: cut short, " + (isEnemyDead ? "dead" : "ship left"));
            return;
        }
        if (!ShipDoorTimeline.CrawlOutDue(now - _shipDoor.Value.Start)) return;
        if (ShipDoorCrawlOutPose(round.elevatorTransform, out Vector3 startRoot, out float yaw, out Vector3 drop, out Vector3 stand)
            && BeginEmergence(startRoot, yaw, drop, true))
        {
            ShipDoorSnapshot snapshot = _shipDoor.Value;
            snapshot.Stage = (byte)ShipDoorStage.Emerging;
            _shipDoor.Value = snapshot;
            Plugin.Log.LogInfo($"Locust ship door: crawl-out at {startRoot} yaw {yaw:0.#} drop {drop}");
        }
        else
        {
            ShipDoorAbort();
            Plugin.Log.LogWarning($"Locust ship door: no crawl-out at the ship stand point {stand}; climbing out of a facility TV instead");
            BroadcastSnapshot presented = _broadcast.Value;
            int fallback = BroadcastRules.PickFallbackTv(in _broadcastState);
            if (fallback >= 0 && fallback < presented.TvCount)
            {
                TvPose pose = presented.GetSlot(fallback).Pose;
                BeginEmergence(pose.Position, pose.Yaw, Vector3.zero, false);
                BroadcastState emerging = BroadcastRules.Break(_broadcastState, fallback, now);
                LogBroadcastChange(in _broadcastState, in emerging);
                _broadcastState = emerging;
                PublishBroadcast();
            }
        }
    }

    /// <summary>Marks the ship door sequence aborted and frees the shared ship door.</summary>
    private void ShipDoorAbort()
    {
        ShipDoorSnapshot snapshot = _shipDoor.Value;
        snapshot.Stage = (byte)ShipDoorStage.Aborted;
        _shipDoor.Value = snapshot;
        if (s_shipDoorHolder == this) s_shipDoorHolder = null;
    }

    /// <summary>
    /// A missing map screen counts as disabled.
    /// </summary>
    private static bool LocalMapScreenDisabled(StartOfRound round)
    {
        ManualCameraRenderer map = round != null ? round.mapScreen : null;
        return map == null || map.currentCameraDisabled;
    }

    /// <summary>
    /// Counts controlled, living players, and of those, the ones inside the facility and the ones
    /// in the ship room; one player can count in both.
    /// </summary>
    private static void CountPlayers(StartOfRound round, out int living, out int livingInside, out int livingInShip)
    {
        living = 0; livingInside = 0; livingInShip = 0;
        foreach (PlayerControllerB player in round.allPlayerScripts)
        {
            if (player == null || !player.isPlayerControlled || player.isPlayerDead) continue;
            living++;
            if (player.isInsideFactory) livingInside++;
            if (player.isInHangarShipRoom) livingInShip++;
        }
    }

    /// <summary>The crawl-out pose in ship space: start root, yaw, drop and stand point.</summary>
    private static bool ShipDoorCrawlOutPose(Transform ship, out Vector3 startRoot, out float yaw, out Vector3 drop, out Vector3 stand)
    {
        // The start root is the end point minus the drop, so after the drop the root arrives at
        // the ship-space end point; the stand point goes through the same emergence math. It fails
        // only without a ship transform.
        if (ship == null) { startRoot = drop = stand = Vector3.zero; yaw = 0f; return false; }
        Vector3 yardRoot = ship.TransformPoint(new Vector3(ShipScreenGeometry.EndRootX, ShipScreenGeometry.EndRootY, ShipScreenGeometry.EndRootZ));
        drop = ship.TransformVector(new Vector3(ShipScreenGeometry.DropX, ShipScreenGeometry.DropY, ShipScreenGeometry.DropZ));
        yaw = ship.eulerAngles.y + ShipScreenGeometry.Yaw;
        startRoot = yardRoot - drop;
        stand = EmergenceStandPoint(startRoot, yaw, drop);
        return true;
    }

    /// <summary>Marks the enemy as outside and updates whether it stands inside the ship room; runs on every machine.</summary>
    private void ShipDoorApplyOutside(StartOfRound round, in EmergenceSnapshot emergence)
    {
        // Runs once per instance. The stand point is the emergence's end while climbing, else the
        // current position. When the ship-room status changes, the round's SetPlayerSafeInShip is
        // called.
        _shipDoorOutsideApplied = true;
        if (!isOutside) SetEnemyOutside(true);
        Vector3 standPoint = emergence.CurrentStage == EmergenceStage.Climbing
            ? EmergenceStandPoint(emergence.Position, emergence.Yaw, emergence.Drop) : transform.position;
        Collider innerRoom = round != null ? round.shipInnerRoomBounds : null;
        bool inRoom = isInsidePlayerShip;
        isInsidePlayerShip = innerRoom != null && innerRoom.bounds.Contains(standPoint);
        if (isInsidePlayerShip != inRoom && round != null) round.SetPlayerSafeInShip();
        Plugin.Log.LogInfo($"Locust ship door: outside, in ship {isInsidePlayerShip}");
    }

    /// <summary>Releases the ship monitors and the shared ship door.</summary>
    private void ShipDoorRelease()
    {
        ShipDoorReleaseMonitors();
        if (s_shipDoorHolder == this) s_shipDoorHolder = null;
    }

    private void ShipDoorReleaseMonitors()
    {
        if (_shipMonitors == null) return;
        _shipMonitors.Dispose();
        _shipMonitors = null;
    }

    /// <summary>
    /// Smallest flash-charge change worth writing to the ship door snapshot.
    /// </summary>
    private const float FlashChargePublishStep = 0.02f;
    /// <summary>
    /// Shared by all instances, so at most one Locust runs the ship door at a time. Others see it
    /// as unavailable until the holder clears flashing, aborts, finishes or releases it.
    /// </summary>
    private static LocustAI s_shipDoorHolder;
    private ShipDoorSettings _shipDoorSettings;
    /// <summary>
    /// _shipDoorClock holds the rule timers between ticks, and _shipFlash holds the flashing charge
    /// and monitor state.
    /// </summary>
    private ShipDoorClock _shipDoorClock;
    private ShipFlashState _shipFlash;
    /// <summary>Flash charge last written to the replicated ship door snapshot.</summary>
    private float _publishedFlashCharge;
    /// <summary>
    /// _shipDoorFailed turns the ship door off for this instance after a failed way-out check, and
    /// _shipDoorLoggedGi limits one log line to a single write.
    /// </summary>
    private bool _shipDoorFailed;
    private bool _shipDoorLoggedGi;
    private ShipMonitorView _shipMonitors;
    /// <summary>
    /// _shipMonitorsRefused stops retries after the monitor view refused, and
    /// _shipDoorOutsideApplied makes the outside move happen only once.
    /// </summary>
    private bool _shipMonitorsRefused;
    private bool _shipDoorOutsideApplied;

    /// <summary>
    /// Replicated ship door stage, start time, flash charge and monitor flag. The server writes it,
    /// and every machine drives its monitors from it.
    /// </summary>
    private readonly Unity.Netcode.NetworkVariable<SydeRio.ShipDoor.ShipDoorSnapshot> _shipDoor =
        new Unity.Netcode.NetworkVariable<SydeRio.ShipDoor.ShipDoorSnapshot>();
}
