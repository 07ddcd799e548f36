/*
 * Pins a dead player's ragdoll to a needle socket on the creature's rig, then either flings it
 * with a supplied velocity or lets it drop gently. BeginPin arms a pin and ApplyFling ends it;
 * when the ragdoll does not exist yet, TickUpdate keeps retrying the attach or the queued fling
 * until a deadline passes. Each pin is identified by an attack and impale sequence byte pair. The
 * last closed pair and the last flung pair are remembered, so repeated calls for the same pair are
 * ignored. Flung bodies are handed to a thrown-corpse tracker, which is ticked from TickUpdate.
 */
using System;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;
using ObnoTec.Shared;

namespace SydeRio;

/// <summary>
/// Ragdoll pin for Locust standing kills.
/// </summary>
internal sealed class LocustRagdollImpale
{
    /// <summary>
    /// ResolveTorso uses this index only when the body part array is long enough and the entry is
    /// non-null. Otherwise it falls back to the first non-null part.
    /// </summary>
    private const int TorsoBodyPartIndex = 5;
    /// <summary>
    /// This is a squared distance, so it is compared with sqrMagnitude. The limit is 10 units,
    /// since 10 × 10 = 100.
    /// </summary>
    internal const float MaxVictimVerifyDistanceSq = 100f;
    /// <summary>
    /// A positive isInGameOverAnimation below this value is raised to it. For example 0.3 becomes
    /// 0.85, while 0 and 1.2 are left unchanged.
    /// </summary>
    private const float LocalDeathCameraMinSeconds = 0.85f;
    /// <summary>
    /// A post-fling snap happens only when the torso is more than 1.5 and less than 8 units from
    /// the release point. At 3 units the body is shifted; at 1 or 10 units it is not.
    /// </summary>
    private const float PostFlingMaxSyncSnapDistance = 8f;
    private const float PostFlingSnapThresholdMeters = 1.5f;
    private const float FlungRagdollMaxAngularVelocity = 7f;
    private const float FlungRagdollMaxDepenetrationVelocity = 5f;
    private const float FlungRagdollTumbleSpinSpeed = 4.5f;
    /// <summary>
    /// This is the Lerp factor for each new raw sample: smoothed = old + 0.55 × (raw − old). For
    /// example, old 0 and raw 10 gives 5.5.
    /// </summary>
    private const float SocketVelocitySmoothing = 0.55f;
    /// <summary>Server waits this long for AnimationEvent to confirm a fling before gently dropping.</summary>
    private const float FlingRpcGraceSeconds = 0.35f;

    private readonly Transform _locustRoot;
    /// <summary>
    /// Holds bodies that were already flung. It is ticked every TickUpdate while it has any active
    /// entries.
    /// </summary>
    private readonly LocustThrownCorpseTracker _thrownTracker = new();

    /// <summary>
    /// Once set, the bone lookup is skipped until a cached bone is destroyed or DropAll(dropBones:
    /// true) clears it.
    /// </summary>
    private bool _bonesSearched;
    private bool _bonesWarned;
    private Transform? _needleR;
    private Transform? _needleL;
    private Transform? _socketR;
    private Transform? _socketL;
    /// <summary>
    /// Velocity sampling restarts whenever the socket being sampled changes, for example when
    /// switching between the left and right needle.
    /// </summary>
    private Transform? _sampledSocket;
    private Vector3 _lastSocketPos;
    private Vector3 _smoothedSocketVelocity;
    private bool _hasSampledSocketPos;
    private bool _hasSocketVelocity;

    /// <summary>
    /// Pin state. _pinActive is already true while the pin is only armed and still waiting for a
    /// dead body; _pinnedBody stays null until the attach succeeds.
    /// </summary>
    private bool _pinActive;
    private int _pinSlot = -1;
    /// <summary>
    /// Records which client occupied the slot when the pin was armed, so a slot later reused by
    /// another player is not pinned.
    /// </summary>
    private ulong _pinExpectedClientId;
    private byte _pinAttackSeq;
    private byte _pinImpaleSeq;
    private Transform? _pinSocket;
    private DeadBodyInfo? _pinnedBody;
    private Rigidbody? _pinnedTorso;
    /// <summary>
    /// Time after which TryAttachPendingPin gives up waiting for the victim's dead body.
    /// </summary>
    private float _pinPendingDeadline;

    /// <summary>
    /// This flag is set only through MarkAwaitingFlingRpc. Once its deadline passes, TickUpdate
    /// drops the body gently.
    /// </summary>
    private bool _awaitingFlingRpc;
    private float _awaitingFlingDeadline;

    /// <summary>
    /// A fling that arrived before the victim's dead body existed. TickPendingFling replays it once
    /// the body appears, as long as it is still within its deadline.
    /// </summary>
    private bool _pendingFling;
    private int _pendingFlingSlot = -1;
    private ulong _pendingFlingClientId;
    private byte _pendingFlingAttackSeq;
    private byte _pendingFlingImpaleSeq;
    private Vector3 _pendingFlingReleasePos;
    private Vector3 _pendingFlingVelocity;
    private float _pendingFlingDeadline;

    /// <summary>
    /// Only one closed pair and one flung pair are kept. A newer pair overwrites the older one, and
    /// DropAll forgets both.
    /// </summary>
    private bool _hasClosedPinSeq;
    private byte _closedPinAttackSeq;
    private byte _closedPinImpaleSeq;
    private bool _hasAppliedFlingSeq;
    private byte _appliedFlingAttackSeq;
    private byte _appliedFlingImpaleSeq;

    internal LocustRagdollImpale(Transform locustRoot)
    {
        _locustRoot = locustRoot;
    }

    /// <summary>
    /// Also true while an armed pin still has no body attached.
    /// </summary>
    internal bool IsPinnedOrPending => _pinActive;
    internal int PinSlot => _pinActive ? _pinSlot : -1;
    internal byte PinAttackSeq => _pinAttackSeq;
    internal byte PinImpaleSeq => _pinImpaleSeq;
    internal bool HasSocketVelocity => _hasSocketVelocity;
    internal Vector3 SocketVelocity => _smoothedSocketVelocity;

    internal bool TryGetBladeSegment(in HuntAttackSpec spec, out Vector3 bladeBase, out Vector3 bladeTip)
    {
        EnsureBones();
        Transform? needle = spec.UsesLeftNeedle ? _needleL : _needleR;
        if (needle == null)
        {
            bladeBase = Vector3.zero;
            bladeTip = Vector3.zero;
            return false;
        }

        bladeBase = needle.position;
        // The tip lies along the needle's local Y axis. TransformPoint applies the needle's
        // rotation and scale to the catalog length.
        bladeTip = needle.TransformPoint(new Vector3(0f, HuntAttackCatalog.NeedleBladeLocalLength, 0f));
        return true;
    }

    internal Transform? GetSocket(in HuntAttackSpec spec)
    {
        EnsureBones();
        return spec.UsesLeftNeedle ? _socketL : _socketR;
    }

    internal void ResetSocketVelocitySample()
    {
        // Clearing the sampled socket forces the next SampleSocketVelocity call to record only a
        // starting position.
        _sampledSocket = null;
        _hasSampledSocketPos = false;
        _hasSocketVelocity = false;
        _smoothedSocketVelocity = Vector3.zero;
    }

    /// <summary>Sample socket world velocity while animating toward fling release.</summary>
    internal void SampleSocketVelocity(in HuntAttackSpec spec, float deltaTime)
    {
        Transform? socket = GetSocket(in spec);
        if (socket == null)
        {
            return;
        }

        Vector3 pos = socket.position;
        // A first sample, or a sample from a different socket, can only record a position. At
        // least two samples are needed to produce any velocity.
        if (_sampledSocket != socket || !_hasSampledSocketPos)
        {
            _sampledSocket = socket;
            _lastSocketPos = pos;
            _hasSampledSocketPos = true;
            _hasSocketVelocity = false;
            _smoothedSocketVelocity = Vector3.zero;
            return;
        }

        // A tiny, NaN or infinite deltaTime skips the velocity update, but the position is still
        // recorded below.
        if (deltaTime > 0.0001f && !float.IsNaN(deltaTime) && !float.IsInfinity(deltaTime))
        {
            Vector3 delta = pos - _lastSocketPos;
            Vector3 raw = delta / deltaTime;
            if (IsFinite(raw))
            {
                // The first valid velocity is taken as is; later ones are smoothed toward each new
                // raw value.
                _smoothedSocketVelocity = _hasSocketVelocity
                    ? Vector3.Lerp(_smoothedSocketVelocity, raw, SocketVelocitySmoothing)
                    : raw;
                _hasSocketVelocity = true;
            }
        }

        _lastSocketPos = pos;
    }

    /// <summary>Pin armed at release — body snaps to socket + pin state syncs.</summary>
    internal void BeginPin(
        int slot,
        in HuntAttackSpec spec,
        byte attackSeq,
        byte impaleSeq,
        float now,
        bool isServer)
    {
        if (slot < 0)
        {
            return;
        }

        // Pairs that were already closed or flung are never re-armed, so a late or duplicate begin
        // does not re-pin a released body.
        if ((_hasClosedPinSeq && _closedPinAttackSeq == attackSeq && _closedPinImpaleSeq == impaleSeq) ||
            (_hasAppliedFlingSeq && _appliedFlingAttackSeq == attackSeq && _appliedFlingImpaleSeq == impaleSeq))
        {
            return;
        }

        // The same pin already active for this slot is a no-op.
        if (_pinActive && _pinSlot == slot && _pinAttackSeq == attackSeq && _pinImpaleSeq == impaleSeq)
        {
            return;
        }

        // Any earlier pin is released gently and any queued fling is discarded before the new pin
        // takes over.
        ReleaseGentleDrop();
        ClearPendingFling();

        Transform? socket = GetSocket(in spec);
        if (socket == null)
        {
            return;
        }

        PlayerControllerB? expected = VictimRpc.FromSlot(slot);
        // If no player is in the slot, the id is 0. TryAttachPendingPin then finds no victim and
        // clears the pin.
        ulong expectedClientId = expected != null ? expected.actualClientId : 0UL;

        _pinActive = true;
        _pinSlot = slot;
        _pinExpectedClientId = expectedClientId;
        _pinAttackSeq = attackSeq;
        _pinImpaleSeq = impaleSeq;
        _pinSocket = socket;
        _pinnedBody = null;
        _pinnedTorso = null;
        _pinPendingDeadline = now + HuntAttackRules.MaxPendingBodyWaitSeconds;
        _awaitingFlingRpc = false;
        _awaitingFlingDeadline = 0f;

        // If the body is not ready yet, TickUpdate keeps retrying until _pinPendingDeadline.
        TryAttachPendingPin(now, isServer);
    }

    /// <summary>Server: AnimationEvent closed — wait for ApplyFling RPC before gentle drop.</summary>
    internal void MarkAwaitingFlingRpc(byte attackSeq, byte impaleSeq, float now)
    {
        // Only the currently active pin with a matching pair can start the grace timer; any other
        // call is ignored.
        if (!_pinActive || _pinAttackSeq != attackSeq || _pinImpaleSeq != impaleSeq)
        {
            return;
        }

        _awaitingFlingRpc = true;
        _awaitingFlingDeadline = now + FlingRpcGraceSeconds;
    }

    internal void ApplyFling(
        int slot,
        byte attackSeq,
        byte impaleSeq,
        Vector3 releasePos,
        Vector3 flingVelocity,
        float now,
        bool isServer)
    {
        // Non-finite positions or velocities are rejected before any state changes.
        if (slot < 0 || !IsFinite(releasePos) || !IsFinite(flingVelocity))
        {
            return;
        }

        if (_hasAppliedFlingSeq && _appliedFlingAttackSeq == attackSeq && _appliedFlingImpaleSeq == impaleSeq)
        {
            return;
        }

        // Marking the pair both flung and closed up front makes any later ApplyFling or BeginPin
        // for it a no-op, even if this call finds no body.
        MarkFlingApplied(attackSeq, impaleSeq);
        MarkPinClosed(attackSeq, impaleSeq);

        PlayerControllerB? victim = VictimRpc.FromSlot(slot);
        DeadBodyInfo? body = null;
        ulong expectedClientId = victim != null ? victim.actualClientId : 0UL;

        // The pinned body of the same slot is preferred, along with the client id captured when
        // the pin was armed. Otherwise the victim's current dead body is used.
        if (_pinActive && _pinSlot == slot && _pinnedBody != null)
        {
            body = _pinnedBody;
            expectedClientId = _pinExpectedClientId;
        }
        else if (victim != null && victim.isPlayerDead)
        {
            body = victim.deadBody;
        }

        // The socket is captured before ClearPinStateOnly nulls it, so the detach can release only
        // an attachment this pin made.
        Transform? ownedSocket = _pinActive && _pinSlot == slot ? _pinSocket : null;
        ClearPinStateOnly();
        ClearPendingFling();

        if (body != null)
        {
            ExecuteFlingOnBody(slot, expectedClientId, body, ownedSocket, releasePos, flingVelocity, isServer);
            return;
        }

        if (victim == null)
        {
            return;
        }

        // With no body yet, the fling is queued only if the victim is dead or still controlled
        // within 10 units of the release point. Any other case discards it.
        if (victim.isPlayerDead ||
            (victim.isPlayerControlled && (victim.transform.position - releasePos).sqrMagnitude <= MaxVictimVerifyDistanceSq))
        {
            _pendingFling = true;
            _pendingFlingSlot = slot;
            _pendingFlingClientId = expectedClientId;
            _pendingFlingAttackSeq = attackSeq;
            _pendingFlingImpaleSeq = impaleSeq;
            _pendingFlingReleasePos = releasePos;
            _pendingFlingVelocity = flingVelocity;
            _pendingFlingDeadline = now + HuntAttackRules.MaxPendingBodyWaitSeconds;
        }
    }

    /// <summary>No ApplyFling RPC arrived — release ragdoll gently so it does not clip the map.</summary>
    internal void ReleaseGentleDrop()
    {
        if (!_pinActive)
        {
            return;
        }

        DeadBodyInfo? body = _pinnedBody;
        Transform? socket = _pinSocket;
        // Marking the pair closed stops a repeated BeginPin from pinning the body again after the
        // drop.
        MarkPinClosed(_pinAttackSeq, _pinImpaleSeq);
        ClearPinStateOnly();

        if (body == null || body.deactivated || !body.gameObject.activeInHierarchy)
        {
            return;
        }

        // A body that someone else attached or is holding is left alone. The pin state has already
        // been cleared above.
        if (IsHeldBySomeoneElse(body, socket))
        {
            return;
        }

        DetachBodyFromSocket(body, socket, restoreGrab: true);

        HuntVec3 raw = new(_smoothedSocketVelocity.x, _smoothedSocketVelocity.y, _smoothedSocketVelocity.z);
        // The drop velocity is derived from the smoothed socket velocity. The flag tells the
        // helper whether any velocity was sampled at all.
        HuntVec3 gentle = HuntImpalePhysics.ComputeGentleDropVelocity(raw, _hasSocketVelocity);
        Vector3 dropVelocity = new Vector3(gentle.X, gentle.Y, gentle.Z);
        if (body.bodyParts != null)
        {
            for (int i = 0; i < body.bodyParts.Length; i++)
            {
                Rigidbody? part = body.bodyParts[i];
                if (part == null || part.isKinematic)
                {
                    continue;
                }

                // Only non-kinematic parts get the velocity. Spin is zeroed so the body falls
                // without tumbling.
                part.velocity = dropVelocity;
                part.angularVelocity = Vector3.zero;
            }
        }
    }

    internal void TickUpdate(float deltaTime, float now, bool isServer)
    {
        if (_pinActive)
        {
            // The order matters here. An expired fling grace period wins over everything else, an
            // unattached pin retries its attach, and an attached pin is validated before its grab
            // lock and death camera are reapplied.
            if (_awaitingFlingRpc && now >= _awaitingFlingDeadline)
            {
                ReleaseGentleDrop();
            }
            else if (_pinnedBody == null)
            {
                TryAttachPendingPin(now, isServer);
            }
            else if (!ValidatePinnedBody(isServer))
            {
                ReleaseGentleDrop();
            }
            else
            {
                EnforcePinConstraints(_pinnedBody);
                PreserveLocalVictimDeathCamera(_pinSlot, _pinnedBody);
            }
        }

        if (_pendingFling)
        {
            TickPendingFling(now, isServer);
        }

        // Thrown bodies keep being tracked after the pin and any queued fling are finished.
        if (_thrownTracker.HasActive)
        {
            _thrownTracker.Tick(deltaTime, isServer);
        }
    }

    internal void TickLateUpdate(bool isServer)
    {
        // Only an attached pin is checked here. Deadlines, attach retries and queued flings are
        // handled only in TickUpdate.
        if (!_pinActive || _pinnedBody == null)
        {
            return;
        }

        if (!ValidatePinnedBody(isServer))
        {
            ReleaseGentleDrop();
            return;
        }

        EnforcePinConstraints(_pinnedBody);
    }

    internal void DropAll(bool dropBones)
    {
        ReleaseGentleDrop();
        ClearPendingFling();
        _thrownTracker.ClearAll();
        ResetSocketVelocitySample();
        // Forgetting both sequence pairs lets a reused pair arm a pin again.
        _hasClosedPinSeq = false;
        _hasAppliedFlingSeq = false;

        if (dropBones)
        {
            // Clearing the flag and the cached bones forces EnsureBones to search again.
            // _bonesWarned is kept, so the warning is logged at most once per instance.
            _bonesSearched = false;
            _needleR = null;
            _needleL = null;
            _socketR = null;
            _socketL = null;
        }
    }

    internal void OnRoundReset()
    {
        // Keeps the cached bones, since the rig itself is unchanged.
        DropAll(dropBones: false);
    }

    /// <summary>
    /// Returns true when the victim is gone, has left, is gibbed, is alive but more than 10 units
    /// from the creature, or has a deactivated body. A missing body counts as lost only after
    /// contactElapsed exceeds the pending wait.
    /// </summary>
    internal bool IsPinnedBodyLostOnServer(int slot, float contactElapsed)
    {
        PlayerControllerB? victim = VictimRpc.FromSlot(slot);
        if (victim == null)
        {
            return true;
        }

        if (HuntCatchRules.VictimLeft(victim.isPlayerControlled, victim.isPlayerDead))
        {
            return true;
        }

        if (LocustBloodFxBridge.IsBodyGibbed(slot))
        {
            return true;
        }

        if (!victim.isPlayerDead && _locustRoot != null &&
            (victim.transform.position - _locustRoot.position).sqrMagnitude > MaxVictimVerifyDistanceSq)
        {
            return true;
        }

        DeadBodyInfo? body = victim.deadBody;
        if (body != null)
        {
            return body.deactivated || !body.gameObject.activeInHierarchy;
        }

        return contactElapsed > HuntAttackRules.MaxPendingBodyWaitSeconds;
    }

    internal static Rigidbody? ResolveTorso(DeadBodyInfo? body)
    {
        if (body == null || body.bodyParts == null || body.bodyParts.Length == 0)
        {
            return null;
        }

        // For example, a 3-part array cannot use index 5, so the first non-null part is returned.
        if (body.bodyParts.Length > TorsoBodyPartIndex && body.bodyParts[TorsoBodyPartIndex] != null)
        {
            return body.bodyParts[TorsoBodyPartIndex];
        }

        for (int i = 0; i < body.bodyParts.Length; i++)
        {
            if (body.bodyParts[i] != null)
            {
                return body.bodyParts[i];
            }
        }

        return null;
    }

    private void TryAttachPendingPin(float now, bool isServer)
    {
        // Only an armed pin without a body needs attaching.
        if (!_pinActive || _pinnedBody != null)
        {
            return;
        }

        Transform? socket = _pinSocket;
        if (socket == null || now > _pinPendingDeadline)
        {
            ClearPinStateOnly();
            return;
        }

        // A missing victim, or a different client in the slot, abandons the pin.
        PlayerControllerB? victim = VictimRpc.FromSlot(_pinSlot);
        if (victim == null || victim.actualClientId != _pinExpectedClientId)
        {
            ClearPinStateOnly();
            return;
        }

        if (HuntCatchRules.VictimLeft(victim.isPlayerControlled, victim.isPlayerDead))
        {
            ClearPinStateOnly();
            return;
        }

        if (isServer && LocustBloodFxBridge.IsBodyGibbed(_pinSlot))
        {
            ClearPinStateOnly();
            return;
        }

        // A live victim or a not-yet-spawned body keeps the pin waiting, without clearing it,
        // until the deadline.
        if (!victim.isPlayerDead)
        {
            return;
        }

        DeadBodyInfo? body = victim.deadBody;
        if (body == null)
        {
            return;
        }

        if (body.deactivated || !body.gameObject.activeInHierarchy)
        {
            ClearPinStateOnly();
            return;
        }

        if (IsHeldBySomeoneElse(body, socket))
        {
            ClearPinStateOnly();
            return;
        }

        Rigidbody? torso = ResolveTorso(body);
        if (torso == null)
        {
            ClearPinStateOnly();
            return;
        }

        // Makes the socket the body's attachment, with the torso as the attached limb and exact
        // position matching.
        _pinnedBody = body;
        _pinnedTorso = torso;
        body.attachedLimb = torso;
        body.attachedTo = socket;
        body.matchPositionExactly = true;
        body.lerpBeforeMatchingPosition = false;
        body.bodyBleedingHeavily = true;

        // Grab locks and the death camera are applied right away instead of waiting for the next
        // tick.
        EnforcePinConstraints(body);
        PreserveLocalVictimDeathCamera(_pinSlot, body);
    }

    private bool ValidatePinnedBody(bool isServer)
    {
        DeadBodyInfo? body = _pinnedBody;
        if (body == null || _pinSocket == null || body.deactivated || !body.gameObject.activeInHierarchy)
        {
            return false;
        }

        if (isServer && LocustBloodFxBridge.IsBodyGibbed(_pinSlot))
        {
            return false;
        }

        PlayerControllerB? victim = VictimRpc.FromSlot(_pinSlot);
        // The pin is invalid once the victim is alive again, the slot holds another client, or the
        // victim's dead body has been replaced.
        if (victim == null || victim.actualClientId != _pinExpectedClientId || !victim.isPlayerDead ||
            victim.deadBody != body)
        {
            return false;
        }

        // A null attachedTo is tolerated; only an attachment to some other transform fails
        // validation.
        if (body.attachedTo != null && body.attachedTo != _pinSocket)
        {
            return false;
        }

        return true;
    }

    private void EnforcePinConstraints(DeadBodyInfo body)
    {
        // Players, the item itself and enemies are all blocked from grabbing the body. The
        // hoarder-bug list entry removed here is added back by DetachBodyFromSocket.
        body.canBeGrabbedBackByPlayers = false;
        if (body.grabBodyObject != null)
        {
            body.grabBodyObject.grabbable = false;
            body.grabBodyObject.grabbableToEnemies = false;
            if (HoarderBugAI.grabbableObjectsInMap != null)
            {
                HoarderBugAI.grabbableObjectsInMap.Remove(body.grabBodyObject.gameObject);
            }
        }
    }

    private static void PreserveLocalVictimDeathCamera(int slot, DeadBodyInfo body)
    {
        GameNetworkManager? network = GameNetworkManager.Instance;
        PlayerControllerB? local = network != null ? network.localPlayerController : null;
        // This only affects the local player, and only when their client id equals the slot and
        // the given body is their own dead body.
        if (local == null || (int)local.playerClientId != slot || !local.isPlayerDead || local.deadBody != body)
        {
            return;
        }

        if (local.isInGameOverAnimation > 0f && local.isInGameOverAnimation < LocalDeathCameraMinSeconds)
        {
            local.isInGameOverAnimation = LocalDeathCameraMinSeconds;
        }
    }

    private void TickPendingFling(float now, bool isServer)
    {
        // An expired fling is dropped without touching the body.
        if (now > _pendingFlingDeadline)
        {
            ClearPendingFling();
            return;
        }

        PlayerControllerB? victim = VictimRpc.FromSlot(_pendingFlingSlot);
        if (victim == null || victim.actualClientId != _pendingFlingClientId)
        {
            ClearPendingFling();
            return;
        }

        if (HuntCatchRules.VictimLeft(victim.isPlayerControlled, victim.isPlayerDead))
        {
            ClearPendingFling();
            return;
        }

        if (isServer && LocustBloodFxBridge.IsBodyGibbed(_pendingFlingSlot))
        {
            ClearPendingFling();
            return;
        }

        // While the victim is still alive, the fling keeps waiting unless they have moved more
        // than 10 units from the release point.
        if (!victim.isPlayerDead)
        {
            if ((victim.transform.position - _pendingFlingReleasePos).sqrMagnitude > MaxVictimVerifyDistanceSq)
            {
                ClearPendingFling();
            }

            return;
        }

        DeadBodyInfo? body = victim.deadBody;
        if (body == null)
        {
            return;
        }

        Rigidbody? torso = ResolveTorso(body);
        // The torso must be within 10 units of the release point, so a body that spawned elsewhere
        // is not flung.
        if (torso == null || (torso.position - _pendingFlingReleasePos).sqrMagnitude > MaxVictimVerifyDistanceSq)
        {
            ClearPendingFling();
            return;
        }

        // Slot and client id are copied first because ClearPendingFling resets them.
        int slot = _pendingFlingSlot;
        ulong expectedClientId = _pendingFlingClientId;
        Vector3 releasePos = _pendingFlingReleasePos;
        Vector3 flingVelocity = _pendingFlingVelocity;
        ClearPendingFling();
        // No socket is passed, since a queued fling owns no pin. Any existing attachment therefore
        // counts as someone else's.
        ExecuteFlingOnBody(slot, expectedClientId, body, null, releasePos, flingVelocity, isServer);
    }

    private void ExecuteFlingOnBody(
        int slot,
        ulong expectedClientId,
        DeadBodyInfo body,
        Transform? ownedSocket,
        Vector3 releasePos,
        Vector3 flingVelocity,
        bool isServer)
    {
        if (body == null || body.deactivated || !body.gameObject.activeInHierarchy)
        {
            return;
        }

        if (isServer && LocustBloodFxBridge.IsBodyGibbed(slot))
        {
            return;
        }

        if (IsHeldBySomeoneElse(body, ownedSocket))
        {
            return;
        }

        Rigidbody? torso = ResolveTorso(body);
        if (torso == null)
        {
            return;
        }

        // Restores grabbing and makes kinematic parts dynamic, so the velocities below can take
        // effect.
        DetachBodyFromSocket(body, ownedSocket, restoreGrab: true);

        Vector3 towardRelease = releasePos - torso.position;
        float verifyDist = towardRelease.magnitude;
        if (verifyDist > PostFlingSnapThresholdMeters && verifyDist < PostFlingMaxSyncSnapDistance)
        {
            StartOfRound sor = StartOfRound.Instance;
            int occlusionMask = sor != null ? sor.collidersAndRoomMask : 0;
            // Without StartOfRound the mask is 0 and the snap happens without a line-of-sight
            // check. Otherwise, anything blocking the line between torso and release point cancels
            // the snap.
            if (occlusionMask == 0 ||
                !Physics.Linecast(torso.position, releasePos, occlusionMask, QueryTriggerInteraction.Ignore))
            {
                body.overrideSpawnPosition = true;
                if (body.bodyParts != null)
                {
                    for (int i = 0; i < body.bodyParts.Length; i++)
                    {
                        Rigidbody? part = body.bodyParts[i];
                        if (part != null)
                        {
                            // Every part moves by the same offset, which keeps the ragdoll's pose
                            // while bringing the torso to the release point.
                            part.position += towardRelease;
                        }
                    }
                }
            }
        }

        // The axis is horizontal and perpendicular to the fling, and its length equals the fling's
        // horizontal speed. For example, a fling of (0,0,10) gives (10,0,0), which becomes a spin
        // of (4.5,0,0). A near-vertical fling with horizontal speed of 0.1 or less gets no spin.
        Vector3 tumbleAxis = Vector3.Cross(Vector3.up, flingVelocity);
        Vector3 tumbleSpin = tumbleAxis.sqrMagnitude > 0.01f
            ? tumbleAxis.normalized * FlungRagdollTumbleSpinSpeed
            : Vector3.zero;
        if (body.bodyParts != null)
        {
            for (int i = 0; i < body.bodyParts.Length; i++)
            {
                Rigidbody? part = body.bodyParts[i];
                if (part == null)
                {
                    continue;
                }

                // The angular and depenetration caps are set on every part, including kinematic
                // ones. Velocity and spin are set only on dynamic parts.
                part.maxAngularVelocity = FlungRagdollMaxAngularVelocity;
                part.maxDepenetrationVelocity = FlungRagdollMaxDepenetrationVelocity;

                if (!part.isKinematic)
                {
                    part.velocity = flingVelocity;
                    part.angularVelocity = tumbleSpin;
                }

                part.WakeUp();
            }
        }

        PreserveLocalVictimDeathCamera(slot, body);

        // The client id is passed so the tracker can tie the body to the same player who was
        // thrown.
        _thrownTracker.Track(slot, expectedClientId, body, torso, flingVelocity);
    }

    private static void DetachBodyFromSocket(DeadBodyInfo body, Transform? ownedSocket, bool restoreGrab)
    {
        if (IsHeldBySomeoneElse(body, ownedSocket))
        {
            return;
        }

        // Only an attachment to the owned socket is cleared. A null owned socket leaves any
        // attachment in place.
        if (ownedSocket != null && body.attachedTo == ownedSocket)
        {
            body.attachedTo = null;
            body.attachedLimb = null;
            body.matchPositionExactly = false;
            body.lerpBeforeMatchingPosition = false;
        }

        if (restoreGrab)
        {
            body.canBeGrabbedBackByPlayers = true;
            GrabbableObject? grab = body.grabBodyObject;
            // Grabbing is re-enabled only while the body and its grab item are both active. The
            // hoarder-bug list is checked first, so the same object is never added twice.
            if (grab != null && !body.deactivated && body.gameObject.activeInHierarchy && !grab.deactivated)
            {
                grab.grabbable = true;
                grab.grabbableToEnemies = true;
                if (HoarderBugAI.grabbableObjectsInMap != null &&
                    !HoarderBugAI.grabbableObjectsInMap.Contains(grab.gameObject))
                {
                    HoarderBugAI.grabbableObjectsInMap.Add(grab.gameObject);
                }
            }
        }

        if (body.bodyParts != null)
        {
            for (int i = 0; i < body.bodyParts.Length; i++)
            {
                Rigidbody? part = body.bodyParts[i];
                if (part == null)
                {
                    continue;
                }

                // Parts that were kinematic are made dynamic again, and their mass properties are
                // reset.
                if (part.isKinematic)
                {
                    part.isKinematic = false;
                    part.freezeRotation = false;
                    part.ResetCenterOfMass();
                    part.ResetInertiaTensor();
                }

                Collider? col = part.GetComponent<Collider>();
                if (col != null && !body.deactivated)
                {
                    col.enabled = true;
                }

                part.WakeUp();
            }
        }
    }

    /// <summary>
    /// Counts as held when the body is attached to any transform other than the owned socket. It
    /// also counts as held when its grab item is held by a player, an enemy or the server,
    /// including the ragdoll-specific enemy hold.
    /// </summary>
    private static bool IsHeldBySomeoneElse(DeadBodyInfo body, Transform? ownedSocket)
    {
        if (body.attachedTo != null && body.attachedTo != ownedSocket)
        {
            return true;
        }

        GrabbableObject? grab = body.grabBodyObject;
        if (grab == null)
        {
            return false;
        }

        if (grab.isHeld || grab.isHeldByEnemy || grab.heldByPlayerOnServer)
        {
            return true;
        }

        return grab is RagdollGrabbableObject ragdoll && ragdoll.heldByEnemy;
    }

    private void EnsureBones()
    {
        // Bones that were never found stay null and do not trigger a new search. Only a cached
        // bone that has since been destroyed does.
        if (_bonesSearched && !IsDestroyed(_socketR) && !IsDestroyed(_socketL) && !IsDestroyed(_needleR) && !IsDestroyed(_needleL))
        {
            return;
        }

        _bonesSearched = true;
        if (_locustRoot == null)
        {
            return;
        }

        // The catalog path is tried first, then a recursive search by bone name. Each needle
        // defaults to its socket's parent.
        _socketR = _locustRoot.Find(HuntAttackCatalog.RightSocketPath)
            ?? PrefabPrep.FindChildRecursive(_locustRoot, HuntAttackCatalog.RightSocketBoneName, false);
        _socketL = _locustRoot.Find(HuntAttackCatalog.LeftSocketPath)
            ?? PrefabPrep.FindChildRecursive(_locustRoot, HuntAttackCatalog.LeftSocketBoneName, false);
        _needleR = _socketR != null && _socketR.parent != null
            ? _socketR.parent
            : PrefabPrep.FindChildRecursive(_locustRoot, HuntAttackCatalog.RightNeedleBoneName, false);
        _needleL = _socketL != null && _socketL.parent != null
            ? _socketL.parent
            : PrefabPrep.FindChildRecursive(_locustRoot, HuntAttackCatalog.LeftNeedleBoneName, false);

        if (_needleR == null || _needleL == null || _socketR == null || _socketL == null)
        {
            if (!_bonesWarned)
            {
                _bonesWarned = true;
                Plugin.Log?.LogWarning($"[Locust] Impale rig bones incomplete (Needle.R={_needleR != null}, Needle.L={_needleL != null}, ImpaleSocket={_socketR != null}, ImpaleSocket.L={_socketL != null}).");
            }
        }
    }

    private static bool IsDestroyed(UnityEngine.Object? value)
    {
        // Unity's overloaded == reports a destroyed object as null while the reference itself is
        // not null. This tells a destroyed bone apart from one that was never found.
        return !ReferenceEquals(value, null) && value == null;
    }

    /// <summary>
    /// Resets pin bookkeeping only. It neither touches the body nor marks the pair closed, so
    /// callers decide whether the pair is finished.
    /// </summary>
    private void ClearPinStateOnly()
    {
        _pinActive = false;
        _pinSlot = -1;
        _pinExpectedClientId = 0UL;
        _pinSocket = null;
        _pinnedBody = null;
        _pinnedTorso = null;
        _pinPendingDeadline = 0f;
        _awaitingFlingRpc = false;
        _awaitingFlingDeadline = 0f;
    }

    private void ClearPendingFling()
    {
        // Position, velocity and sequence fields are not reset here; they are read only while
        // _pendingFling is set.
        _pendingFling = false;
        _pendingFlingSlot = -1;
        _pendingFlingClientId = 0UL;
        _pendingFlingDeadline = 0f;
    }

    private void MarkPinClosed(byte attackSeq, byte impaleSeq)
    {
        _hasClosedPinSeq = true;
        _closedPinAttackSeq = attackSeq;
        _closedPinImpaleSeq = impaleSeq;
    }

    private void MarkFlingApplied(byte attackSeq, byte impaleSeq)
    {
        _hasAppliedFlingSeq = true;
        _appliedFlingAttackSeq = attackSeq;
        _appliedFlingImpaleSeq = impaleSeq;
    }

    private static bool IsFinite(Vector3 value)
    {
        // Used to reject NaN or infinite vectors from network input and from velocity sampling.
        return !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
               !float.IsNaN(value.y) && !float.IsInfinity(value.y) &&
               !float.IsNaN(value.z) && !float.IsInfinity(value.z);
    }
}
