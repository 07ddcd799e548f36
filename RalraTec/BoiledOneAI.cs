/*
 * Runs a haunting enemy that never walks or takes damage: the host advances a haunt state machine,
 * warps the body beside its chosen player, and publishes the result in a server-written network
 * snapshot that every peer applies. Each host frame, TickHost refreshes the player table and ticks
 * the logic. It then reports looks and vanish blinks, turns the body, and calls Commit, which
 * writes the snapshot only when it differs. On every peer, OnSnapshotChanged feeds ApplySnapshot,
 * which adopts the state and moves the body on clients. It raises StateChanged and mutes audio for
 * everyone but the victim. UpdatePresentation shows the mesh only to the local victim. A static
 * list of live instances lets one instance see which players another instance already holds.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using ObnoTec.Shared;

namespace RalraTec;

// Host: owns the haunt state machine and places the apparition (IsServer).
// Every client: reads the snapshot and drives local mesh visibility and audio.
public sealed class BoiledOneAI : EnemyAI, IBoiledOneHaunt
{
    /// <summary>
    /// Registry of instances, added in OnNetworkSpawn and removed on despawn or destroy.
    /// IsHauntedByOther reads each entry's _logic, which only exists on the server, so the
    /// per-target block is judged from host-side state.
    /// </summary>
    private static readonly List<BoiledOneAI> Live = new List<BoiledOneAI>();

    /// <summary>
    /// Raised on each peer by ApplySnapshot on the first apply, or when phase, target slot, in-ship
    /// flag or presence changes. OnNetworkDespawn also raises it when a target had been set.
    /// </summary>
    public event Action? StateChanged;

    public BoiledOnePhase Phase => _state.Phase;
    public PlayerControllerB? Target => _target;
    public bool TargetInShip => _state.TargetInShip;

    /// <summary>
    /// True only on the peer whose local player controller is the current target; this one flag
    /// gates both audio (RefreshAudio) and mesh visibility (UpdatePresentation).
    /// </summary>
    public bool IsLocalTarget
    {
        get
        {
            var manager = GameNetworkManager.Instance;
            return _target != null && manager != null && _target == manager.localPlayerController;
        }
    }

    public bool IsPresent => _state.IsPresent;

    public BoiledOneKillTrigger KillTrigger => _state.KillTrigger;

    /// <summary>
    /// ApplySnapshot compares this value between snapshots; a different value counts as a fresh
    /// placement and re-positions the body on clients.
    /// </summary>
    internal ushort CurrentPlacement => _state.Placement;

    /// <summary>
    /// TargetSlot -1 in the initial value means no target, so a peer reading the snapshot before
    /// the first Commit resolves no victim. Only the server may write; every peer reads.
    /// </summary>
    private readonly NetworkVariable<BoiledOneHauntSnapshot> _snapshot =
        new NetworkVariable<BoiledOneHauntSnapshot>(
            new BoiledOneHauntSnapshot
            {
                State = new BoiledOneHauntState { TargetSlot = -1 }
            },
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);

    /// <summary>
    /// Ensure runs at the top of every Update, before the base update and the host tick.
    /// </summary>
    private readonly ServerOwnershipGuard _ownership = new ServerOwnershipGuard();
    private readonly System.Random _random = new System.Random();

    private BoiledOneHauntLogic? _logic;
    private BoiledOneExhaustion? _exhaustion;
    private BoiledOneScreen? _screen;
    /// <summary>
    /// Allocated on the first FillPlayers call with the length of allPlayerScripts at that moment
    /// and then reused, so later calls fill at most that many entries.
    /// </summary>
    private BoiledOneHauntPlayer[]? _players;
    /// <summary>
    /// The state last adopted by ApplySnapshot; the public properties read this copy rather than
    /// the host logic.
    /// </summary>
    private BoiledOneHauntState _state = new BoiledOneHauntState { TargetSlot = -1 };
    private PlayerControllerB? _target;
    /// <summary>
    /// Reset to true on every spawn. The first apply always positions the body and raises
    /// StateChanged, but it never starts the presentation delay.
    /// </summary>
    private bool _firstApply = true;
    /// <summary>
    /// Set at the end of Start. OnNetworkSpawn applies the snapshot only if Start already ran, and
    /// Start applies it only if already spawned, so whichever runs second does the first apply.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Written by WarpWithYaw on the host and copied into the snapshot by Commit, so clients
    /// receive the last warp position and yaw.
    /// </summary>
    private Vector3 _placedPosition;
    private float _placedYaw;
    /// <summary>
    /// Eye height above the root, measured once in Start. It sets the line-of-sight target above
    /// placement candidates and stands in for the eye when the eye transform is missing.
    /// </summary>
    private float _eyeHeight;
    private Collider? _scanCollider;

    // Presentation lag after a non-instant placement.
    private float _hiddenUntil;
    /// <summary>
    /// Last applied visibility. UpdatePresentation returns early when the newly computed value
    /// matches, so renderers are only touched on a change.
    /// </summary>
    private bool _shown;

    /// <summary>
    /// Reused buffer for GetComponentsInChildren, refilled on every RefreshAudio call.
    /// </summary>
    private readonly List<AudioSource> _audioSources = new List<AudioSource>();

    // drop instances that were destroyed or are no longer spawned
    internal static void ResetRoundState()
    {
        // The == null test uses Unity's overloaded equality, so destroyed objects are removed as
        // well as unspawned ones.
        Live.RemoveAll(ai => ai == null || !ai.IsSpawned);
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        Live.Add(this);
        // Every peer subscribes here; OnNetworkDespawn and OnDestroy both unsubscribe.
        _snapshot.OnValueChanged += OnSnapshotChanged;
        if (IsServer)
        {
            // The logic exists only on the server. Every host-side entry point checks _logic or
            // IsServer and returns early on clients.
            _logic = new BoiledOneHauntLogic(NetworkManager.ServerTime.Time);
        }
        _firstApply = true;
        if (_started)
        {
            ApplySnapshot(_snapshot.Value);
        }
    }

    public override void Start()
    {
        base.Start();
        _exhaustion = GetComponent<BoiledOneExhaustion>();
        _screen = GetComponent<BoiledOneScreen>();

        // _shown starts false, so this hides all renderers until UpdatePresentation decides
        // otherwise.
        ApplyMeshVisibility();
        // Vanilla movement is switched off and the agent is kept stopped; the body only changes
        // position through WarpWithYaw.
        moveTowardsDestination = false;
        movingTowardsTargetPlayer = false;
        agent.updateRotation = false;
        agent.avoidancePriority = 99;
        if (agent.enabled && agent.isOnNavMesh)
        {
            // isStopped may only be set on an enabled agent that sits on the NavMesh, hence the
            // guard.
            agent.isStopped = true;
        }
        // This collider is enabled and disabled together with mesh visibility in
        // UpdatePresentation.
        _scanCollider = transform.Find("ScanNode").GetComponent<Collider>();
        _eyeHeight = eye.position.y - transform.position.y;
        // The body's collision collider is disabled for its whole life.
        transform.Find("Collision").GetComponent<Collider>().enabled = false;
        _started = true;
        if (IsSpawned)
        {
            ApplySnapshot(_snapshot.Value);
        }
    }

    public override void Update()
    {
        _ownership.Ensure(this, Plugin.Log);
        base.Update();
        // Clients overwrite the position every frame from the snapshot once placed, so any
        // movement from base.Update is undone and serverPosition stays equal to the published
        // point.
        if (!IsServer && _state.Placed)
        {
            transform.position = _snapshot.Value.Position;
            serverPosition = transform.position;
        }
        // The host ticks only while spawned. Presentation runs on every peer each frame so that
        // the 0.1 s delay in _hiddenUntil expires without a new snapshot.
        if (IsServer && IsSpawned) TickHost();
        UpdatePresentation();
    }

    /// <summary>
    /// The empty override keeps the base interval behaviour from running; all host behaviour lives
    /// in TickHost.
    /// </summary>
    public override void DoAIInterval()
    {
    }

    public override void OnNetworkDespawn()
    {
        _snapshot.OnValueChanged -= OnSnapshotChanged;
        Live.Remove(this);
        _logic = null;
        // Read before the reset below; the reset wipes the slot, and this value decides whether
        // StateChanged is raised.
        var hadTarget = _state.TargetSlot >= 0;
        _state = new BoiledOneHauntState { TargetSlot = -1 };
        _target = null;
        if (_screen != null) _screen.ClearVanishMeshLatch();
        // With _target now null, IsLocalTarget is false, so this hides the mesh and the next call
        // mutes all audio.
        UpdatePresentation();
        RefreshAudio();
        if (hadTarget) StateChanged?.Invoke();
        base.OnNetworkDespawn();
    }

    public override void OnDestroy()
    {
        // Repeats the despawn cleanup for objects destroyed without a despawn; removing an absent
        // entry or handler has no effect.
        _snapshot.OnValueChanged -= OnSnapshotChanged;
        Live.Remove(this);
        base.OnDestroy();
    }

    // server: kill gate
    public bool TryBeginKill(BoiledOneKillTrigger trigger)
    {
        // Clients and unspawned instances get false. On the host, the logic decides with fresh
        // player data and settings, and only an accepted kill is logged and published.
        if (!IsServer || !IsSpawned) return false;
        var logic = _logic;
        if (logic == null) return false;

        var playerCount = FillPlayers(StartOfRound.Instance);
        if (!logic.TryBeginKill(NetworkManager.ServerTime.Time, _players!, playerCount, ReadSettings(), trigger)) return false;
        var slot = logic.State.TargetSlot;

        Plugin.Log.LogInfo($"[BoiledOne] Kill begins on player {slot} ({trigger}).");
        Commit();
        return true;
    }

    public void EndKill()
    {
        if (!IsServer || !IsSpawned) return;
        var logic = _logic;
        if (logic == null) return;

        var playerCount = FillPlayers(StartOfRound.Instance);
        // Commit runs only when the logic reports that ending the kill changed something.
        if (logic.EndKill(NetworkManager.ServerTime.Time, _players!, playerCount, ReadSettings(), _random))
            Commit();
    }

    // Server: Stage 2 sighting manifestation. The host re-places the body at a
    // nearby NavMesh point aligned to the target's look direction and opens a
    // dwell window.
    internal bool TriggerStage2Sighting(PlayerControllerB target, float dwellSeconds)
    {
        var round = StartOfRound.Instance;
        if (!IsServer || !IsSpawned || _logic == null || round == null || target == null) return false;
        // Manifesting is refused unless the logic is haunting and its target is outside the ship.
        if (_logic.State.Phase != BoiledOnePhase.Haunting || _logic.State.TargetInShip) return false;
        if (!TryPlaceForStage2Sighting(round, target, _logic.State.TargetSlot)) return false;
        var now = NetworkManager.ServerTime.Time;
        // Placement has already succeeded here, so the dwell opens only for a body that actually
        // moved.
        _logic.NoteManifested(now, dwellSeconds, instantPlacement: true, true);
        Commit();
        return true;
    }

    // Server (Stage 3 / Nightmare flash): re-place the body in the target's
    // current room, aligned to their current look. Returns true if a fitting
    // spot was found.
    internal bool TryNightmareFlashPlacement(PlayerControllerB target, int roomTileIndex)
    {
        var round = StartOfRound.Instance;
        if (!IsServer || !IsSpawned || _logic == null || round == null || target == null) return false;
        if (_logic.State.Phase != BoiledOnePhase.Haunting || _logic.State.TargetInShip) return false;
        // Only moves the body; it neither opens a dwell nor commits. CommitStage3Nightmare must
        // follow to start the dwell, though TickHost's per-frame Commit publishes the new position
        // regardless.
        return TryPlaceForNightmareFlash(round, target, _logic.State.TargetSlot, roomTileIndex);
    }

    // Server: the flash has landed; open the dwell window.
    internal void CommitStage3Nightmare(double now, float dwellSeconds)
    {
        if (!IsServer || !IsSpawned || _logic == null) return;
        _logic.NoteManifested(now, dwellSeconds, instantPlacement: true);
        Commit();
    }

    // Server: set Reckoning kill placement. Stage 4 prefers a Nightmare-style
    // placement; allowFallback permits a NavMesh or direct placement near the
    // target when that fails.
    internal bool TryStage4ReckoningPlacement(PlayerControllerB target, bool allowFallback)
    {
        var round = StartOfRound.Instance;
        if (!IsServer || !IsSpawned || _logic == null || round == null || target == null) return false;
        if (_logic.State.Phase != BoiledOnePhase.Haunting || _logic.State.TargetInShip) return false;
        if (!TryPlaceForStage4Execution(round, target, _logic.State.TargetSlot, allowFallback)) return false;
        var now = NetworkManager.ServerTime.Time;
        // Reckoning uses a fixed 2.15 s dwell rather than a caller-supplied one.
        _logic.NoteManifested(now, 2.15, instantPlacement: true);
        Commit();
        return true;
    }

    // Server: dismiss the current manifestation and resync.
    internal void DismissManifestation()
    {
        if (!IsServer || !IsSpawned || _logic == null) return;
        _logic.DismissManifestation();
        Commit();
    }

    // The body shrugs off hits, explosions, stuns and kills.
    public override void HitEnemy(int force = 1, PlayerControllerB? playerWhoHit = null, bool playHitSFX = false,
        int hitID = -1)
    {
    }

    public override void HitFromExplosion(float distance)
    {
    }

    public override void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB? setStunnedByPlayer = null)
    {
    }

    public override void KillEnemy(bool destroy = false)
    {
    }

    // HOST: advance the state machine, place, turn to face.
    private void TickHost()
    {
        var round = StartOfRound.Instance;
        if (!IsServer || !IsSpawned || _logic == null || round == null) return;

        var playerCount = FillPlayers(round);
        var settings = ReadSettings();
        var now = NetworkManager.ServerTime.Time;

        // The logic may change the target slot, so the target is resolved from the state after
        // this tick.
        _logic.Tick(now, _players!, playerCount, settings, _random);

        var target = VictimRpc.FromSlot(_logic.State.TargetSlot);
        if (target != null)
        {
            // report when the victim looks straight at the body
            if (_logic.WantsLookCheck && IsTargetLookingDirectlyAtMe(round, target))
            {
                // WantsLookCheck is tested first, so the look raycast only runs when the logic
                // asks for it.
                _logic.NoteVictimLooked(now);
            }

            // a due vanish blink is delivered to the victim
            if (_logic.ConsumeVanishBlinkDue() && _exhaustion != null)
            {
                _exhaustion.NotifyVanishBlink(target);
            }

            TurnTowards(round, target);
        }
        else
        {
            // no victim this tick - still consume a due blink
            _logic.ConsumeVanishBlinkDue();
        }
        // Runs every host frame, but Commit writes the network variable only when the snapshot
        // differs.
        Commit();
    }

    private int FillPlayers(StartOfRound? round)
    {
        if (round == null) return 0;
        var current = round.allPlayerScripts;
        if (_players == null)
        {
            _players = new BoiledOneHauntPlayer[current.Length];
        }
        // Example: four scripts at the first call allocate four entries; if allPlayerScripts later
        // has eight, only the first four are filled and four is returned.
        var filledCount = Math.Min(current.Length, _players.Length);
        for (var i = 0; i < filledCount; i++)
        {
            var player = current[i];
            // Alive needs a controlled, living player; a null script counts as dead and outside
            // the ship.
            _players[i].Alive = player != null && player.isPlayerControlled && !player.isPlayerDead;
            _players[i].InShip = player != null && player.isInHangarShipRoom;
            _players[i].HauntedByOther = IsHauntedByOther(i);
        }
        return filledCount;
    }

    // True when another Boiled One instance still has this player locked:
    // actively haunting or mid-kill. The block is per-target, not global.
    private bool IsHauntedByOther(int slot)
    {
        // Example: another instance in Killing with TargetSlot 2 flags slot 2; if that instance is
        // in any other phase, or its _logic is null, slot 2 is not flagged.
        for (var i = 0; i < Live.Count; i++)
        {
            var other = Live[i];
            if (other == this || other == null) continue;
            var otherLogic = other._logic;
            if (otherLogic == null) continue;
            var otherState = otherLogic.State;
            if (otherState.TargetSlot != slot) continue;
            if (otherState.Phase == BoiledOnePhase.Haunting || otherState.Phase == BoiledOnePhase.Killing)
                return true;
        }
        return false;
    }

    private static BoiledOneHauntSettings ReadSettings()
    {
        // Config values are read on every call, so changes take effect on the next tick or kill
        // request.
        var config = Plugin.ModConfig;
        return new BoiledOneHauntSettings
        {
            KillEnabled = config.KillEnabled.Value,
            CountdownEnabled = config.CountdownEnabled.Value,
            CountdownSeconds = config.CountdownSeconds.Value,
            RestSeconds = config.RestSeconds.Value,
            ApparitionDwellSeconds = config.ApparitionDwellSeconds.Value
        };
    }

    private void Commit()
    {
        // Combines the logic state with the last warped position and yaw. Callers have already
        // checked _logic, which the ! relies on.
        var snap = new BoiledOneHauntSnapshot
        {
            State = _logic!.State,
            Position = _placedPosition,
            Yaw = _placedYaw
        };
        if (!snap.Equals(_snapshot.Value)) _snapshot.Value = snap;
    }

    // Server: pick a NavMesh spot at a sighting angle and distance from the
    // target's facing, warp there and face him.
    private bool TryPlaceForStage2Sighting(StartOfRound round, PlayerControllerB target, int slot)
    {
        TargetEye(target, out var eyePosition, out var eyeForward);
        TargetPlanarFacing(target, eyeForward, out var viewX, out var viewZ);
        var targetPosition = target.transform.position;
        var mask = round.collidersAndRoomMaskAndDefault;
        var hasShip = round.shipBounds != null;
        var shipBounds = hasShip ? round.shipBounds!.bounds : default(Bounds);

        // Stage 2 uses the sighting angle and distance tables with CheckSighting, and no room
        // requirement.
        if (TryFindAlignedSpot(
            targetPosition,
            eyePosition,
            viewX,
            viewZ,
            mask,
            hasShip,
            shipBounds,
            roomTileIndex: -1,
            requireInRoom: false,
            BoiledOneHauntPlacement.SightingAnglesDegrees,
            BoiledOneHauntPlacement.SightingDistances,
            useSightingRange: true,
            out var point))
        {
            WarpAndFace(point, targetPosition);
            var offset = point - targetPosition;
            // Planar angle between the target's facing and the offset to the chosen point, 0 to
            // 180 degrees, used only in the log.
            var angle = Vector2.Angle(new Vector2(viewX, viewZ), new Vector2(offset.x, offset.z));
            Plugin.Log.LogInfo(
                $"[BoiledOne] Stage 2 sighting for player {slot}: {offset.magnitude:F1} m away, {angle:F0} deg from eye facing.");
            return true;
        }
        return false;
    }

    private bool TryPlaceForNightmareFlash(StartOfRound round, PlayerControllerB target, int slot, int roomTileIndex)
    {
        TargetEye(target, out var eyePosition, out var eyeForward);
        TargetPlanarFacing(target, eyeForward, out var viewX, out var viewZ);
        var targetPosition = target.transform.position;
        var mask = round.collidersAndRoomMaskAndDefault;
        var hasShip = round.shipBounds != null;
        var shipBounds = hasShip ? round.shipBounds!.bounds : default(Bounds);

        // Primary pass: inside the target's room.
        if (roomTileIndex >= 0 && TryFindAlignedSpot(
            targetPosition,
            eyePosition,
            viewX,
            viewZ,
            mask,
            hasShip,
            shipBounds,
            roomTileIndex,
            requireInRoom: true,
            BoiledOneHauntPlacement.NightmareAnglesDegrees,
            BoiledOneHauntPlacement.NightmareDistances,
            useSightingRange: false,
            out var inRoom))
        {
            WarpAndFace(inRoom, targetPosition);
            var offset = inRoom - targetPosition;
            var angle = Vector2.Angle(new Vector2(viewX, viewZ), new Vector2(offset.x, offset.z));
            Plugin.Log.LogInfo(
                $"[BoiledOne] Nightmare-aligned in room '{BoiledOneRoomMap.TileName(roomTileIndex)}' for player {slot}: " +
                $"{offset.magnitude:F1} m away, {angle:F0} deg from eye facing.");
            return true;
        }

        // Fallback: the same checks without requiring the room.
        if (TryFindAlignedSpot(
            targetPosition,
            eyePosition,
            viewX,
            viewZ,
            mask,
            hasShip,
            shipBounds,
            roomTileIndex,
            requireInRoom: false,
            BoiledOneHauntPlacement.NightmareAnglesDegrees,
            BoiledOneHauntPlacement.NightmareDistances,
            useSightingRange: false,
            out var anyRoom))
        {
            WarpAndFace(anyRoom, targetPosition);
            var offset = anyRoom - targetPosition;
            var angle = Vector2.Angle(new Vector2(viewX, viewZ), new Vector2(offset.x, offset.z));
            Plugin.Log.LogInfo(
                $"[BoiledOne] Nightmare-aligned (fallback) for player {slot}: " +
                $"{offset.magnitude:F1} m away, {angle:F0} deg from eye facing.");
            return true;
        }

        return false;
    }

    // Stage 4 Reckoning placement: the Nightmare-flash placement first; only
    // when that fails and a fallback is allowed, an on-NavMesh point near the
    // victim outside the ship, else the victim's own position.
    private bool TryPlaceForStage4Execution(StartOfRound round, PlayerControllerB target, int slot, bool allowFallback)
    {
        // The Nightmare placement runs first with no room index, so only its room-free pass can
        // succeed.
        if (TryPlaceForNightmareFlash(round, target, slot, roomTileIndex: -1)) return true;
        if (!allowFallback) return false;

        var hasShip = round.shipBounds != null;
        var shipBounds = hasShip ? round.shipBounds!.bounds : default;
        var targetPosition = target.transform.position;
        // Looks for NavMesh within 4 m of the victim, rejecting points in the mineshaft elevator
        // or in the ship. The point is raised 0.25 m before the ship bounds test.
        if (NavMesh.SamplePosition(targetPosition, out var hit, 4f, agent.areaMask)
            && !IsInsideMineshaftElevator(hit.position)
            && (!hasShip || !shipBounds.Contains(hit.position + Vector3.up * 0.25f)))
        {
            WarpAndFaceWithFallback(hit.position, target);
            Plugin.Log.LogInfo($"[BoiledOne] Stage 4 reckoning fallback NavMesh placement for player {slot}.");
            return true;
        }

        // Last resort: place directly at the victim unless he is in the ship.
        if (hasShip && shipBounds.Contains(targetPosition + Vector3.up * 0.25f)) return false;
        WarpAndFaceWithFallback(targetPosition, target);
        Plugin.Log.LogInfo($"[BoiledOne] Stage 4 reckoning direct fallback placement for player {slot}.");
        return true;
    }

    // Server: is the target's view direction pointed straight at this body's
    // eye with a clear line of sight?
    private bool IsTargetLookingDirectlyAtMe(StartOfRound round, PlayerControllerB target)
    {
        TargetEye(target, out var viewFrom, out var eyeForward);

        // Without an eye transform, the eye is estimated from the height measured in Start.
        var bodyEyePosition = eye != null ? eye.position : transform.position + Vector3.up * _eyeHeight;

        var toward = bodyEyePosition - viewFrom;
        // The direction test comes first with lineClear assumed true; the physics linecast below
        // only runs when the direction passes.
        if (!BoiledOneHauntPlacement.IsLookingDirectlyAt(
                eyeForward.x, eyeForward.y, eyeForward.z,
                toward.x, toward.y, toward.z,
                lineClear: true))
        {
            return false;
        }

        return !Physics.Linecast(viewFrom, bodyEyePosition, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
    }

    // NavMesh sampling at a fan of angles and distances around the target.
    // Candidates must be off the mineshaft elevator and pass CheckSighting or
    // CheckNightmare, first on their flags, then with line-of-sight from the
    // target's eye and a body-fit capsule. Picks the first passing spot.
    private bool TryFindAlignedSpot(
        Vector3 targetPosition,
        Vector3 eyePosition,
        float viewX,
        float viewZ,
        int mask,
        bool hasShip,
        Bounds shipBounds,
        int roomTileIndex,
        bool requireInRoom,
        float[] angles,
        float[] distances,
        bool useSightingRange,
        out Vector3 point)
    {
        // Body capsule: just above the NavMesh point up to under head height.
        var bodyLow = agent.radius + 0.2f;
        // Example: radius 0.5 and height 2 give capsule centres 0.7 and 1.5 above the point; with
        // radius 0.5 the shape spans 0.2 to 2.0.
        var bodyHigh = agent.height - agent.radius;

        // Angles form the outer loop, so a passing spot at an earlier angle wins over every
        // distance at later angles.
        for (var angleIndex = 0; angleIndex < angles.Length; angleIndex++)
        {
            var angle = angles[angleIndex];
            for (var distanceIndex = 0; distanceIndex < distances.Length; distanceIndex++)
            {
                if (!BoiledOneHauntPlacement.NightmareCandidateOffset(viewX, viewZ, distances[distanceIndex], angle, out var offsetX, out var offsetZ)) continue;
                // The requested offset is snapped to the NavMesh within 1.905 m; a miss drops the
                // candidate.
                if (!NavMesh.SamplePosition(
                        targetPosition + new Vector3(offsetX, 0f, offsetZ),
                        out var hit,
                        1.905f,
                        agent.areaMask)) continue;

                var candidate = hit.position;
                if (IsInsideMineshaftElevator(candidate)) continue;
                // The offset is taken from the snapped point, not the requested one, so the checks
                // judge where the body would really stand.
                var offsetPoint = candidate - targetPosition;
                var inRoom = !requireInRoom || BoiledOneRoomMap.IsPointInTile(roomTileIndex, candidate);
                var inShip = hasShip && shipBounds.Contains(candidate + Vector3.up * 0.25f);

                // LineClear and BodyRoom start true so the first verdict rejects on offset and
                // flags alone, before any linecast or capsule query.
                var candidateCheck = new BoiledOneNightmareCandidate
                {
                    OffsetX = offsetPoint.x,
                    OffsetY = offsetPoint.y,
                    OffsetZ = offsetPoint.z,
                    OnNavMesh = true,
                    RequireInRoom = requireInRoom,
                    InRoom = inRoom,
                    InShip = inShip,
                    LineClear = true,
                    BodyRoom = true
                };
                if ((useSightingRange ? BoiledOneHauntPlacement.CheckSighting(candidateCheck) : BoiledOneHauntPlacement.CheckNightmare(candidateCheck))
                    != BoiledOneNightmareVerdict.Accepted)
                    continue;

                // The line runs from the target's eye to this body's eye height above the
                // candidate.
                candidateCheck.LineClear = !Physics.Linecast(eyePosition, candidate + Vector3.up * _eyeHeight, mask, QueryTriggerInteraction.Ignore);
                if (!candidateCheck.LineClear) continue;

                candidateCheck.BodyRoom = !Physics.CheckCapsule(
                    candidate + Vector3.up * bodyLow,
                    candidate + Vector3.up * bodyHigh,
                    agent.radius,
                    mask,
                    QueryTriggerInteraction.Ignore);
                // The second verdict repeats the check with the real line-of-sight and capsule
                // results.
                if (((useSightingRange ? BoiledOneHauntPlacement.CheckSighting(candidateCheck) : BoiledOneHauntPlacement.CheckNightmare(candidateCheck))
                    != BoiledOneNightmareVerdict.Accepted))
                    continue;

                point = candidate;
                return true;
            }
        }
        point = default;
        return false;
    }

    // Face the target; when standing on top of him, face against his view
    // direction.
    private void WarpAndFaceWithFallback(Vector3 point, PlayerControllerB target)
    {
        var toward = target.transform.position - point;
        float yaw;
        // Squared planar distance below 0.0001 means within 1 cm. Example: a victim looking along
        // +Z gives atan2(-0, -1) = 180°, so the body faces back along -Z towards the victim.
        if (toward.x * toward.x + toward.z * toward.z < 0.0001f)
        {
            TargetEye(target, out _, out var fallbackForward);
            TargetPlanarFacing(target, fallbackForward, out var fallbackViewX, out var fallbackViewZ);
            yaw = Mathf.Atan2(-fallbackViewX, -fallbackViewZ) * Mathf.Rad2Deg;
        }
        else
        {
            yaw = YawTowards(point, target.transform.position);
        }
        WarpWithYaw(point, yaw);
    }

    // Server: re-enable the agent, Warp onto the NavMesh (direct transform
    // move if that fails), held still, facing the target position.
    private void WarpAndFace(Vector3 point, Vector3 targetPosition)
    {
        WarpWithYaw(point, YawTowards(point, targetPosition));
    }

    private void WarpWithYaw(Vector3 point, float yaw)
    {
        // The agent is enabled before warping; on failure it is disabled and the transform is
        // moved directly, so placement always lands on the given point.
        if (!agent.enabled) agent.enabled = true;
        if (!agent.Warp(point))
        {
            agent.enabled = false;
            transform.position = point;
        }
        else if (agent.isOnNavMesh)
        {
            agent.isStopped = true;
        }
        // serverPosition, rotation and the recorded placement are set in both cases.
        serverPosition = point;
        transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        // keep the vanilla yaw bookkeeping in step with the warp
        VanillaEnemyYaw.Previous.Invoke(this) = transform.eulerAngles.y;
        _placedPosition = point;
        _placedYaw = yaw;
    }

    // Server: smooth steering towards the victim while haunting and present,
    // only with a clear line from this body's eye to the victim's eye.
    private void TurnTowards(StartOfRound round, PlayerControllerB target)
    {
        var state = _logic!.State;
        // Turning only happens while haunting and present, and only with a clear line from this
        // eye to the target's eye.
        if (state.Phase != BoiledOnePhase.Haunting || !state.IsPresent) return;

        TargetEye(target, out var targetEyePosition, out _);
        if (Physics.Linecast(eye.position, targetEyePosition, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) return;

        var desired = YawTowards(transform.position, target.transform.position);
        // Turns at most 160 degrees per second. Example: at 60 frames per second that is about 2.7
        // degrees per frame.
        var next = Mathf.MoveTowardsAngle(transform.eulerAngles.y, desired, 160f * Time.deltaTime);
        transform.rotation = Quaternion.Euler(0f, next, 0f);
    }

    // target's eye in world space (the look sense)
    private static void TargetEye(PlayerControllerB target, out Vector3 eyePosition, out Vector3 eyeForward)
    {
        // Fallback order: the player eye, then the gameplay camera, then a point 1.6 m above the
        // root with the body's forward.
        var eye = target.playerEye;
        if (eye != null)
        {
            eyePosition = eye.position;
            eyeForward = eye.forward;
            return;
        }
        if (target.gameplayCamera != null)
        {
            var camera = target.gameplayCamera.transform;
            eyePosition = camera.position;
            eyeForward = camera.forward;
            return;
        }
        eyePosition = target.transform.position + Vector3.up * 1.6f;
        eyeForward = target.transform.forward;
    }

    // planar facing (eye direction, body fallback)
    private static void TargetPlanarFacing(PlayerControllerB target, Vector3 eyeForward, out float viewX, out float viewZ)
    {
        // A squared planar length below 0.0001, as when looking straight up or down, falls back to
        // the body's forward. Values are not normalized, and callers use only the direction.
        if (eyeForward.x * eyeForward.x + eyeForward.z * eyeForward.z >= 0.0001f)
        {
            viewX = eyeForward.x;
            viewZ = eyeForward.z;
            return;
        }
        var bodyForward = target.transform.forward;
        viewX = bodyForward.x;
        viewZ = bodyForward.z;
    }

    // true when the point lies inside the current mineshaft elevator's bounds
    private static bool IsInsideMineshaftElevator(Vector3 point)
    {
        var manager = RoundManager.Instance;
        var elevator = manager != null ? manager.currentMineshaftElevator : null;
        return elevator != null && elevator.elevatorBounds != null && elevator.elevatorBounds.bounds.Contains(point);
    }

    // yaw (degrees) that turns from 'from' towards 'to' on the XZ plane
    private static float YawTowards(Vector3 from, Vector3 to)
    {
        // Yaw 0 points along +Z. Example: from the origin to (1, 0, 0) gives atan2(1, 0) = 90°.
        return Mathf.Atan2(to.x - from.x, to.z - from.z) * Mathf.Rad2Deg;
    }

    // vanilla calls this with tamperWithMeshes: true for essential enemies,
    // which would force our hidden meshes back on every tick
    public override void EnableEnemyMesh(bool enable, bool overrideDoNotSet = false, bool tamperWithMeshes = false)
    {
        // The arguments are ignored; after Start, every call reasserts this script's own
        // visibility.
        if (_started) ApplyMeshVisibility();
    }

    private void ApplyMeshVisibility()
    {
        // The base call hides through its own mesh handling only when hiding. The loops then force
        // every renderer to match _shown either way.
        base.EnableEnemyMesh(enable: _shown, overrideDoNotSet: true, tamperWithMeshes: !_shown);
        for (var i = 0; i < skinnedMeshRenderers.Length; i++) skinnedMeshRenderers[i].enabled = _shown;
        for (var i = 0; i < meshRenderers.Length; i++) meshRenderers[i].enabled = _shown;
    }

    private void OnSnapshotChanged(BoiledOneHauntSnapshot previous, BoiledOneHauntSnapshot current)
    {
        // The previous value is ignored; ApplySnapshot compares against its own _state instead.
        if (_started) ApplySnapshot(current);
    }

    // CLIENT: adopt the broadcast state.
    private void ApplySnapshot(BoiledOneHauntSnapshot snapshot)
    {
        var previous = _state;
        var first = _firstApply;
        _firstApply = false;

        _state = snapshot.State;
        var state = snapshot.State;
        _target = VictimRpc.FromSlot(state.TargetSlot);

        if (state.Placed)
        {
            // The first apply or a changed placement value re-positions the body; otherwise
            // clients keep following the per-frame copy in Update.
            var movedForPlayers = first || state.Placement != previous.Placement;
            if (movedForPlayers)
            {
                // The host skips this because WarpWithYaw already moved and turned the body there.
                if (!IsServer)
                {
                    transform.position = snapshot.Position;
                    serverPosition = snapshot.Position;
                    transform.rotation = Quaternion.Euler(0f, snapshot.Yaw, 0f);
                    VanillaEnemyYaw.Target.Invoke(this) = snapshot.Yaw;
                }
                if (!first)
                {
                    // A non-instant re-placement keeps the mesh hidden for 0.1 s; an instant one
                    // clears any pending delay.
                    _hiddenUntil = state.InstantPlacement ? 0f : Time.time + 0.1f;
                }
            }
        }

        if (_screen != null && (!state.Placed || state.Phase != BoiledOnePhase.Haunting))
            _screen.ClearVanishMeshLatch();

        // Instant placements and Placed flips refresh visibility at once; other changes wait for
        // the per-frame UpdatePresentation.
        if (state.InstantPlacement || previous.Placed != state.Placed) UpdatePresentation();
        RefreshAudio();
        if (first || previous.Phase != state.Phase || previous.TargetSlot != state.TargetSlot
            || previous.TargetInShip != state.TargetInShip || previous.IsPresent != state.IsPresent)
        {
            StateChanged?.Invoke();
        }
    }

    // only the local victim hears him
    private void RefreshAudio()
    {
        var mute = !IsLocalTarget;
        // Sources are refetched on each call, including inactive children, so sources added since
        // the last call are muted or unmuted as well.
        GetComponentsInChildren<AudioSource>(true, _audioSources);
        for (var i = 0; i < _audioSources.Count; i++) _audioSources[i].mute = mute;
    }

    internal void RefreshPresentation()
    {
        UpdatePresentation();
    }

    // CLIENT: flip the mesh renderers.
    private void UpdatePresentation()
    {
        var vanished = _state.Phase == BoiledOnePhase.Haunting
            && _screen != null
            && _screen.VanishHidesMeshFor(_state.Placement);
        // The ! on _target is backed by IsLocalTarget, which is only true with a non-null target,
        // and && stops there otherwise. The Killing phase bypasses the ship and death rule.
        var visible = IsLocalTarget && _state.IsPresent && !vanished
            && Time.time >= _hiddenUntil
            // hidden while the victim is in the ship or dead, except during the kill
            && (_state.Phase == BoiledOnePhase.Killing || (!_target!.isInHangarShipRoom && !_target.isPlayerDead));
        if (visible == _shown) return;
        _shown = visible;
        ApplyMeshVisibility();
        // The scan collider follows mesh visibility, so it is enabled only while the body is
        // shown.
        if (_scanCollider != null) _scanCollider.enabled = visible;
    }
}
