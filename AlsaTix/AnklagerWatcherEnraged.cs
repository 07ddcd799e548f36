/*
 * Drives a watcher that pursues one subject. Each tick it first chains to the Attacking state if a
 * blast is possible. Otherwise, unless paused or waiting, it asks a pursue plan for a step,
 * applies that step and carries out any teleport the step asks for. Enter stores the subject and
 * restarts the plan, and Exit hands cleanup to the shared watcher helper.
 */
using Unity.Netcode;
using UnityEngine;

namespace AlsaTix;

internal sealed class AnklagerWatcherEnraged : IAnklagerBehaviour
{
    private readonly AnklagerAI _anklager;
    private readonly IAnklagerWatcherDice _dice;
    private AnklagerActor _subject;
    private readonly AnklagerWatcherPursuePlan _plan = new();

    internal AnklagerWatcherEnraged(AnklagerAI anklager, IAnklagerWatcherDice dice)
    {
        _anklager = anklager;
        _dice = dice;
    }

    public void Enter(in AnklagerDecision decision, AnklagerState previous)
    {
        _subject = decision.Subject;
        _plan.Begin();
    }

    public AnklagerStep Tick(float dt)
    {
        // The blast check runs before the pause and wait checks, so even a paused or waiting
        // watcher can chain to Attacking; it is skipped only while a teleport is in progress.
        if (!_anklager.WatcherTeleporting && AnklagerSeams.Judgement.CanBlast(_anklager, _subject))
            return AnklagerStep.Chain(AnklagerState.Attacking);
        if (AnklagerWatcherBehaviours.Paused(_anklager)) return AnklagerStep.Running;
        float now = Time.time;

        if (AnklagerWatcherBehaviours.WaitAcross(_anklager, _subject, now, dt)) return AnklagerStep.Running;

        AnklagerWatcherStep step = _plan.Step(_anklager.WatcherView(_subject, now), dt, _dice);
        _anklager.WatcherApply(in step, _subject, UnityEngine.Vector3.zero, dt);
        if (step.Act == AnklagerWatcherAct.Teleport)
            _anklager.WatcherTryTeleport(step.TeleportMode, _subject, AnklagerActor.None, false);
        // When the plan marks the end of a slice, Begin starts a new one at once, and the same
        // subject is kept.
        if (step.EndSlice) _plan.Begin();
        return AnklagerStep.Running;
    }

    public void Exit(AnklagerExit reason) => AnklagerWatcherBehaviours.Leave(_anklager);

    public bool CanBeInterrupted(in AnklagerDecision by) => true;

    void IAnklagerBehaviour.Enter(in AnklagerDecision decision, AnklagerState previous) => Enter(in decision, previous);
    bool IAnklagerBehaviour.CanBeInterrupted(in AnklagerDecision by) => CanBeInterrupted(in by);
}
