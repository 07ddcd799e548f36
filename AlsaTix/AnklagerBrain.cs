/*
 * A state machine picks one state at a time from queued reactions and per-tick inputs, and runs
 * the behaviour registered for that state. Each Tick drops reactions whose offender is absent,
 * decides what it wants, and enters that when nothing runs or when it outranks the current choice
 * and the running behaviour allows it. It then ticks the current behaviour. A finished behaviour
 * either chains into another state with the same subject and drive, or hands back so the brain
 * decides afresh.
 */
namespace AlsaTix;

/// <summary>Somebody it saw harming somebody.</summary>
internal readonly struct AnklagerReaction
{
    internal readonly AnklagerActor Offender;
    internal readonly AnklagerActor Victim;
    internal readonly bool Grave;

    internal AnklagerReaction(AnklagerActor offender, AnklagerActor victim, bool grave)
    {
        Offender = offender;
        Victim = victim;
        Grave = grave;
    }
}

/// <summary>The state it holds plus what it holds it about.</summary>
internal readonly struct AnklagerDecision
{
    internal readonly AnklagerState State;
    internal readonly AnklagerActor Subject;
    internal readonly AnklagerDrive Drive;

    /// The person whose harm a Witnessing came for.
    internal readonly AnklagerActor Victim;
    internal readonly bool Grave;

    internal AnklagerDecision(
        AnklagerState state,
        AnklagerActor subject,
        AnklagerDrive drive,
        AnklagerActor victim = default,
        bool grave = false)
    {
        State = state;
        Subject = subject;
        Drive = drive;
        Victim = victim;
        Grave = grave;
    }

    /// <summary>
    /// Keeps subject, drive, victim and gravity, so a chained state stays on the same target and
    /// drive.
    /// </summary>
    internal AnklagerDecision In(AnklagerState state)
    {
        return new AnklagerDecision(state, Subject, Drive, Victim, Grave);
    }
}

/// What a behaviour tick asks for: keep running, hand over, or ask the roster
/// what it wants now. Tick's return value, named.
internal readonly struct AnklagerStep
{
    private const byte RunningKind = 0;
    private const byte DoneKind = 1;
    private const byte ChainKind = 2;

    /// <summary>
    /// Zero is Running, so a default-constructed step means keep running.
    /// </summary>
    private readonly byte _kind;

    internal readonly AnklagerState Next;

    private AnklagerStep(byte kind, AnklagerState next)
    {
        _kind = kind;
        Next = next;
    }

    internal static AnklagerStep Running => default;
    internal static AnklagerStep Done => new(DoneKind, AnklagerState.Dormant);
    internal static AnklagerStep Chain(AnklagerState next) => new(ChainKind, next);

    internal bool IsRunning => _kind == RunningKind;
    internal bool IsChain => _kind == ChainKind;
}

/// <summary>
/// The Anklager's boss level: one state and its behaviour at a time.
/// </summary>
internal sealed class AnklagerBrain
{
    /// <summary>
    /// Indexed by the state's byte value; the constructor guarantees one non-null entry per state.
    /// </summary>
    private readonly IAnklagerBehaviour[] _behaviours;
    private readonly IAnklagerActorProbe _probe;

    /// <summary>
    /// Starts Dormant, so the first behaviour entered is told its previous state was Dormant.
    /// </summary>
    private AnklagerDecision _current = new(
        AnklagerState.Dormant, AnklagerActor.None, AnklagerDrive.Stage);
    /// <summary>
    /// Set only by Enter; chained states change _current but not this, so Outranks compares desired
    /// states against the chosen root, not a state the behaviour chained into.
    /// </summary>
    private AnklagerState _root;
    private bool _running;
    /// <summary>
    /// While set, a missing subject does not end the behaviour and same-drive Stage decisions
    /// cannot take over; Enter clears it, as does chaining into a state that lasts while chosen.
    /// </summary>
    private bool _heldWithoutSubject;

    /// <summary>
    /// One pending slot per kind of reaction; each stays pending until its drive is entered or its
    /// offender is no longer present.
    /// </summary>
    private AnklagerReaction _witness;
    private bool _hasWitness;
    private AnklagerReaction _protect;
    private bool _hasProtect;
    private AnklagerActor _provoker;

    internal AnklagerBrain(IAnklagerBehaviour[] behaviours, IAnklagerActorProbe probe)
    {
        if (behaviours == null || behaviours.Length != AnklagerStates.Count)
        {
            throw new System.ArgumentException(
                "One behaviour per state is required.", nameof(behaviours));
        }

        for (int i = 0; i < behaviours.Length; i++)
        {
            if (behaviours[i] == null)
            {
                throw new System.ArgumentException(
                    $"State {(AnklagerState)(byte)i} has no behaviour.", nameof(behaviours));
            }
        }

        _behaviours = behaviours;
        _probe = probe ?? throw new System.ArgumentNullException(nameof(probe));
    }

    internal AnklagerState State => _current.State;

    /// <summary>
    /// Reports no subject once a behaviour has been left, even though _current still holds the last
    /// one.
    /// </summary>
    internal AnklagerActor Subject => _running ? _current.Subject : AnklagerActor.None;

    internal AnklagerDrive Drive => _current.Drive;

    /// Tests: how many behaviour entries there have been.
    internal int Entries { get; private set; }

    internal bool HasQueuedWitness => _hasWitness;
    internal bool HasQueuedProtect => _hasProtect;
    internal bool HasQueuedJudgement => !_provoker.IsNone;

    internal void QueueWitness(in AnklagerReaction reaction)
    {
        if (reaction.Offender.IsNone)
        {
            return;
        }

        // A grave witness already queued is not replaced by a lesser one; a grave one replaces
        // anything, and otherwise the newest wins.
        if (_hasWitness && _witness.Grave && !reaction.Grave)
        {
            return;
        }

        _witness = reaction;
        _hasWitness = true;
    }

    internal void QueueProtect(in AnklagerReaction reaction)
    {
        if (reaction.Offender.IsNone)
        {
            return;
        }

        _protect = reaction;
        _hasProtect = true;
    }

    internal void QueueJudgement(AnklagerActor provoker)
    {
        _provoker = provoker;
    }

    internal void Tick(in AnklagerBrainInputs inputs, float dt)
    {
        DropQueuedAgainstAbsent();

        // Leaving sets _running false, so the lost subject's state is replaced by a fresh Enter
        // below rather than an outranking check.
        if (_running && !_heldWithoutSubject && !_current.Subject.IsNone
            && !_probe.IsPresent(_current.Subject))
        {
            Leave(AnklagerExit.SubjectLost);
        }

        AnklagerDecision desired = Decide(in inputs);

        if (!_running)
        {
            Enter(in desired);
        }
        else if (Outranks(in desired)
            && _behaviours[(byte)_current.State].CanBeInterrupted(in desired))
        {
            Leave(AnklagerExit.Interrupted);
            Enter(in desired);
        }

        AnklagerStep step = _behaviours[(byte)_current.State].Tick(dt);

        if (step.IsRunning)
        {
            return;
        }

        Leave(AnklagerExit.Completed);

        if (step.IsChain)
        {
            // Chaining into a state that lasts while chosen drops any hold, so its subject is
            // checked again on later ticks.
            if (AnklagerStates.LastsWhileChosen(step.Next))
            {
                _heldWithoutSubject = false;
            }

            // Start, not Enter: the root stays and no queued reaction is cleared.
            AnklagerDecision next = _current.In(step.Next);
            Start(in next);
            return;
        }

        // Decides again with the same inputs; any reaction entered earlier was already cleared by
        // Enter, so this can fall back to a stage or root state.
        AnklagerDecision after = Decide(in inputs);
        Enter(in after);
    }

    internal void HoldWithoutSubject()
    {
        if (!_running)
        {
            return;
        }

        _heldWithoutSubject = true;
    }

    /// <summary>
    /// Exits with Shutdown; a later Tick enters a fresh decision because nothing is running.
    /// </summary>
    internal void Shutdown()
    {
        if (!_running)
        {
            return;
        }

        Leave(AnklagerExit.Shutdown);
    }

    internal void Abort()
    {
        if (!_running)
        {
            return;
        }

        Leave(AnklagerExit.Faulted);
    }

    /// <summary>
    /// Checks in fixed priority: queued witness, protect, judgement, then the target's stage, then
    /// a root state with no subject.
    /// </summary>
    private AnklagerDecision Decide(in AnklagerBrainInputs inputs)
    {
        // The deeds outrank what anybody thinks of it: a crime under its nose
        // is answered whatever it is chasing.
        if (_hasWitness)
        {
            return new AnklagerDecision(
                AnklagerState.Witnessing, _witness.Offender, AnklagerDrive.Witness,
                _witness.Victim, _witness.Grave);
        }

        if (_hasProtect)
        {
            return new AnklagerDecision(
                AnklagerState.Protecting, _protect.Offender, AnklagerDrive.Protect,
                _protect.Victim, _protect.Grave);
        }

        if (!_provoker.IsNone)
        {
            return new AnklagerDecision(AnklagerState.Judging, _provoker, AnklagerDrive.Judgement);
        }

        if (_probe.IsPresent(inputs.Target))
        {
            switch (inputs.TargetStage)
            {
                case AnklagerStage.Suspicious:
                    return new AnklagerDecision(
                        AnklagerState.Observing, inputs.Target, AnklagerDrive.Stage);

                case AnklagerStage.Angry:
                    return new AnklagerDecision(
                        AnklagerState.Stalking, inputs.Target, AnklagerDrive.Stage);

                case AnklagerStage.Furious:
                    return new AnklagerDecision(
                        AnklagerState.Enraged, inputs.Target, AnklagerDrive.Stage);

                // Final judgement judges only when the blast is ready; until then it stays enraged
                // at the target.
                case AnklagerStage.FinalJudgement:
                    AnklagerState state = inputs.BlastReady
                        ? AnklagerState.Judging
                        : AnklagerState.Enraged;
                    return new AnklagerDecision(state, inputs.Target, AnklagerDrive.Stage);
            }
        }

        AnklagerState root = inputs.SomeoneNearby
            ? AnklagerState.Observing
            : AnklagerState.Dormant;

        return new AnklagerDecision(root, AnklagerActor.None, AnklagerDrive.Stage);
    }

    /// <summary>
    /// For example, running Stalking on A, a desired Stalking on B takes over; a desired Stalking
    /// on A does not, even after A's behaviour chained into another state.
    /// </summary>
    private bool Outranks(in AnklagerDecision desired)
    {
        // Different drives compare by their enum values, so the higher drive wins regardless of
        // state or subject.
        if (desired.Drive != _current.Drive)
        {
            return desired.Drive > _current.Drive;
        }

        // A deed drive never takes over itself: a new deed of the same kind waits in its queue
        // until the running one finishes.
        if (_current.Drive != AnklagerDrive.Stage || _heldWithoutSubject)
        {
            return false;
        }

        // Same drive: a new root state or a new subject takes over.
        return desired.State != _root || desired.Subject != _current.Subject;
    }

    private void Enter(in AnklagerDecision decision)
    {
        // A deed clears its own channel when it is taken over, so a redundant
        // copy can never queue itself up behind the one now running.
        switch (decision.Drive)
        {
            case AnklagerDrive.Witness:
                _hasWitness = false;
                break;

            case AnklagerDrive.Protect:
                _hasProtect = false;
                break;

            case AnklagerDrive.Judgement:
                _provoker = AnklagerActor.None;
                break;
        }

        _root = decision.State;
        _heldWithoutSubject = false;
        Start(in decision);
    }

    private void Start(in AnklagerDecision decision)
    {
        AnklagerState previous = _current.State;
        _current = decision;
        _running = true;
        Entries++;
        _behaviours[(byte)decision.State].Enter(in decision, previous);
    }

    /// <summary>
    /// Does not reset _current, so State and Drive keep reporting the last behaviour until
    /// something new starts.
    /// </summary>
    private void Leave(AnklagerExit reason)
    {
        _running = false;
        _behaviours[(byte)_current.State].Exit(reason);
    }

    /// <summary>
    /// Runs first each Tick so Decide never picks a reaction against an offender the probe no
    /// longer reports present.
    /// </summary>
    private void DropQueuedAgainstAbsent()
    {
        if (_hasWitness && !_probe.IsPresent(_witness.Offender))
        {
            _hasWitness = false;
        }

        if (_hasProtect && !_probe.IsPresent(_protect.Offender))
        {
            _hasProtect = false;
        }

        if (!_provoker.IsNone && !_probe.IsPresent(_provoker))
        {
            _provoker = AnklagerActor.None;
        }
    }
}
