namespace SydeRio;

/// <summary>
/// Runs one attack at a time, from Begin to a finish or an abort. The cooldown and the last
/// standing pick persist across attacks until Reset.
/// </summary>
internal sealed class HuntAttackStateMachine
{
    private bool _active;
    private HuntAttackSpec _attack;
    private float _elapsed;
    private HuntAttackPhase _phase;
    private HuntAttackKind _lastStandingAttack;

    internal bool Active {
        get { return _active; }
    }
    internal HuntAttackSpec Attack {
        get { return _attack; }
    }
    internal int AimSlot {
        get { return _aimSlot; }
    }
    internal int ImpaledSlot {
        get { return _impaledSlot; }
    }
    internal float Elapsed {
        get { return _elapsed; }
    }
    internal HuntAttackPhase Phase {
        get { return _phase; }
    }
    internal float NextAllowedAttackTime {
        get { return _nextAllowedAttackTime; }
    }
    internal HuntAttackKind LastStandingAttack {
        get { return _lastStandingAttack; }
    }

    // Tracking facing: active Windup, elapsed < activeHitStart.
    internal bool IsTrackingFacing
    {
        get { return _active && _phase == HuntAttackPhase.Windup && HuntAttackRules.IsTrackingFacing(in _attack, _elapsed); }
    }

    internal bool IsHitWindowOpen
    {
        // Closes as soon as a victim is pinned, so one attack pins at most one victim.
        get { return _active && _impaledSlot < 0 && HuntAttackRules.IsActiveHitWindow(in _attack, _elapsed); }
    }

    internal bool HasPinnedVictim
    {
        // True only during the lift. After release an abort reports AbortClean, not AbortDrop.
        get { return _active && _impaledSlot >= 0 && _phase == HuntAttackPhase.ImpaledLift; }
    }

    internal bool CanInitiate(LocustState state, bool stunned, float now, bool crouched, bool targetAlive, bool targetTargetable, float horizontalDistance, float verticalDistance, in HuntBody body)
    {
        return HuntAttackRules.CanInitiate(state, stunned, _active, now, _nextAllowedAttackTime, crouched, targetAlive, targetTargetable, horizontalDistance, verticalDistance, in body);
    }

    // Begins one attack: crouch stab, else throw/slam/sweep without back-to-back repeats,
    // and resolves the spec. A standing pick records LastStandingAttack; a crouch stab
    // leaves that memory unchanged.
    internal HuntAttackSpec Begin(bool crouched, int aimSlot, System.Func<int, int> nextInt)
    {
        // Begin does not check CanInitiate or cooldown, so callers must check first.
        HuntAttackKind picked = HuntAttackCatalog.Select(crouched, _lastStandingAttack, nextInt);
        HuntAttackSpec spec = HuntAttackCatalog.GetOrFallback(picked, crouched);
        if (!crouched && HuntAttackCatalog.IsStanding(spec.Kind))
        {
            _lastStandingAttack = spec.Kind;
        }

        _active = true;
        _attack = spec;
        _aimSlot = aimSlot;
        // -1 means nobody is pinned, and valid slots are non-negative.
        _impaledSlot = -1;
        _elapsed = 0f;
        _phase = HuntAttackPhase.Windup;
        return spec;
    }

    // Registers the one victim pinned by this attack while the hit window is open and
    // nobody is pinned yet. Moves to ImpaledLift, or PostRelease when the release time
    // has already passed.
    internal bool TryRegisterContact(int victimSlot)
    {
        if (!IsHitWindowOpen || victimSlot < 0)
        {
            return false;
        }

        _impaledSlot = victimSlot;
        // A contact after the release time skips the lift, so that attack never reports
        // ReleaseFling.
        _phase = _elapsed >= _attack.ReleaseSeconds ? HuntAttackPhase.PostRelease : HuntAttackPhase.ImpaledLift;
        return true;
    }

    // Advances the attack clock and reports the event this step produced. Stun, a lost
    // aim victim during windup, or a lost pinned body abort the attack.
    internal HuntAttackEvent Step(float deltaTime, float now, bool stunned, bool aimVictimLostInWindup, bool impaledBodyLost)
    {
        if (!_active)
        {
            return HuntAttackEvent.None;
        }

        // Stun is checked before the clock moves, so a stunned step never finishes an attack.
        if (stunned)
        {
            return EndWithAbort(now, HuntAttackRules.AbortCooldownSeconds);
        }

        // Zero, negative, NaN or infinite deltas leave the clock as it is, so one bad frame cannot
        // rewind or skip the timeline.
        if (deltaTime > 0f && !float.IsNaN(deltaTime) && !float.IsInfinity(deltaTime))
        {
            _elapsed += deltaTime;
        }

        if (_impaledSlot >= 0)
        {
            // Pinned before release: losing the body aborts and drops it.
            if (_phase == HuntAttackPhase.ImpaledLift)
            {
                if (impaledBodyLost)
                {
                    return EndWithAbort(now, HuntAttackRules.AbortCooldownSeconds);
                }

                // The release returns at once. FinishKill comes on a later step even if the clip
                // end has also passed.
                if (_elapsed >= _attack.ReleaseSeconds)
                {
                    _phase = HuntAttackPhase.PostRelease;
                    return HuntAttackEvent.ReleaseFling;
                }
            }

            // With a victim pinned, reaching the clip end always ends as a kill with a 0.85 s
            // cooldown.
            if (_elapsed >= _attack.ClipSeconds)
            {
                ClearActive();
                _nextAllowedAttackTime = now + HuntAttackRules.KillCooldownSeconds;
                return HuntAttackEvent.FinishKill;
            }

            return HuntAttackEvent.None;
        }

        // No pin yet: before the active window starts the attack is in windup and watches
        // its aim target.
        if (_elapsed < _attack.ActiveHitStartSeconds)
        {
            _phase = HuntAttackPhase.Windup;
            if (aimVictimLostInWindup)
            {
                return EndWithAbort(now, HuntAttackRules.AbortCooldownSeconds);
            }

            return HuntAttackEvent.None;
        }

        // Past the window end with no contact, the attack sits in FollowThroughWhiff until the
        // clip ends. An ImpaleThrow whiff ends at 2.4 s with a 0.65 s cooldown.
        _phase = _elapsed <= _attack.ActiveHitEndSeconds ? HuntAttackPhase.ActiveSwing : HuntAttackPhase.FollowThroughWhiff;
        if (_elapsed >= _attack.ClipSeconds)
        {
            ClearActive();
            _nextAllowedAttackTime = now + HuntAttackRules.WhiffCooldownSeconds;
            return HuntAttackEvent.FinishWhiff;
        }

        return HuntAttackEvent.None;
    }

    // External cancel: an active attack yields immediately.
    internal HuntAttackEvent ForceAbort(float now)
    {
        if (!_active)
        {
            return HuntAttackEvent.None;
        }

        return EndWithAbort(now, HuntAttackRules.AbortCooldownSeconds);
    }

    internal void Reset()
    {
        ClearActive();
        // Negative infinity lets the first attack start at any time.
        _nextAllowedAttackTime = float.NegativeInfinity;
        _lastStandingAttack = HuntAttackKind.None;
    }

    private HuntAttackEvent EndWithAbort(float now, float cooldown)
    {
        // Read before ClearActive wipes the slot and phase.
        bool hadPinnedVictim = HasPinnedVictim;
        ClearActive();
        _nextAllowedAttackTime = now + cooldown;
        return hadPinnedVictim ? HuntAttackEvent.AbortDrop : HuntAttackEvent.AbortClean;
    }

    private void ClearActive()
    {
        _active = false;
        _attack = default;
        _aimSlot = -1;
        _impaledSlot = -1;
        _elapsed = 0f;
        _phase = HuntAttackPhase.Idle;
    }

    private int _aimSlot = -1;
    private int _impaledSlot = -1;
    private float _nextAllowedAttackTime = float.NegativeInfinity;
}
