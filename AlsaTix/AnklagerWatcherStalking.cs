/*
 * Drives a watcher that stalks one subject. Each tick, unless paused or waiting, a stalk plan
 * chooses a step; the step is applied and may also rebuke the subject or start a teleport. Unlike
 * the enraged behaviour, it never chains to an attack itself.
 */
using Unity.Netcode;
using UnityEngine;

namespace AlsaTix;

internal sealed class AnklagerWatcherStalking : IAnklagerBehaviour
{
    private readonly AnklagerAI _anklager;
    private readonly IAnklagerWatcherDice _dice;
    private AnklagerActor _subject;
    private readonly AnklagerWatcherStalkPlan _plan = new();

    internal AnklagerWatcherStalking(AnklagerAI anklager, IAnklagerWatcherDice dice)
    {
        _anklager = anklager;
        _dice = dice;
    }

    public void Enter(in AnklagerDecision decision, AnklagerState previous)
    {
        _subject = decision.Subject;
        // The stalk plan's Begin takes the dice as well, both here and at each new slice.
        _plan.Begin(_dice);
    }

    public AnklagerStep Tick(float dt)
    {
        if (AnklagerWatcherBehaviours.Paused(_anklager)) return AnklagerStep.Running;
        float now = Time.time;

        if (AnklagerWatcherBehaviours.WaitAcross(_anklager, _subject, now, dt)) return AnklagerStep.Running;

        AnklagerWatcherStep step = _plan.Step(_anklager.WatcherView(_subject, now), dt, _dice);
        _anklager.WatcherApply(in step, _subject, UnityEngine.Vector3.zero, dt);
        // A step carries one act, so a Rebuke step never teleports on the same tick.
        if (step.Act == AnklagerWatcherAct.Rebuke) AnklagerSeams.Judgement.TryRebuke(_anklager, _subject);
        else if (step.Act == AnklagerWatcherAct.Teleport)
            _anklager.WatcherTryTeleport(step.TeleportMode, _subject, AnklagerActor.None, false);
        if (step.EndSlice) _plan.Begin(_dice);
        return AnklagerStep.Running;
    }

    public void Exit(AnklagerExit reason) => AnklagerWatcherBehaviours.Leave(_anklager);

    /// <summary>
    /// Always interruptible, so any new decision may replace stalking.
    /// </summary>
    public bool CanBeInterrupted(in AnklagerDecision by) => true;

    void IAnklagerBehaviour.Enter(in AnklagerDecision decision, AnklagerState previous) => Enter(in decision, previous);
    bool IAnklagerBehaviour.CanBeInterrupted(in AnklagerDecision by) => CanBeInterrupted(in by);
}
