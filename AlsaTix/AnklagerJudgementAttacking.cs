/*
 * Runs the charge and firing of a blast at the subject chosen on entry. Enter takes the judgement
 * timing when coming from Judging and the quick timing otherwise, stores it on the anklager and
 * starts the charge. Each Tick advances the blast sequence: during charge and hold it turns the
 * head toward the target and updates the glow, and it plays clips on phase events. On the fire
 * event it fires, ends the charge and chains into Recovering. After a completed run Exit only
 * stops; any other exit starts the cooldown and slowed period and clears the effects.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace AlsaTix;

internal sealed class AnklagerJudgementAttacking(AnklagerAI anklager) : IAnklagerBehaviour
{
    private const float HeadTurnDegreesPerSecond = 160f;

    private readonly AnklagerAI _anklager = anklager;
    private AnklagerActor _target;
    private AnklagerBlastTimes _times;
    private readonly AnklagerBlastSequence _sequence = new();

    public void Enter(in AnklagerDecision decision, AnklagerState previous)
    {
        _target = decision.Subject;
        _times = AnklagerAI.JudgementBlastTimes(previous == AnklagerState.Judging
            ? AnklagerBlastKind.Judgement
            : AnklagerBlastKind.Quick);
        _anklager.JudgementLastBlast = _times;
        _sequence.Begin(in _times);

        _anklager.HostStop();
        _anklager.HostPlayClip(AnklagerClip.Charge, _times.ChargeClipSpeed);
        _anklager.HostStartCharge(_times.FireAt);
        _anklager.HostPlaySound(AnklagerSound.Charge, 1f, _times.ChargePitch);
    }

    public AnklagerStep Tick(float dt)
    {
        AnklagerBlastEvents events = _sequence.Advance(dt);
        AnklagerBlastPhase phase = _sequence.Phase;
        bool player = _target.IsPlayer;
        if (phase is AnklagerBlastPhase.Charge or AnklagerBlastPhase.Hold)
        {
            if (AnklagerActors.TryGetPoints(_target, out _, out _, out Vector3 targetAt))
                _anklager.JudgementTurnTowards(targetAt, HeadTurnDegreesPerSecond, dt);
            _anklager.HostSetGlow(_times.Glow(_sequence.Elapsed));
            if (player)
                AnklagerSeams.LocalEffects.HostSetJudgement(_target, _times.JudgementProgress(_sequence.Elapsed));
        }

        if ((events & AnklagerBlastEvents.HoldBegins) != 0)
            _anklager.HostPlayClip(AnklagerClip.ChargeHold);
        if ((events & AnklagerBlastEvents.ReleaseBegins) != 0)
            _anklager.HostPlayClip(AnklagerClip.Release);
        if ((events & AnklagerBlastEvents.Fire) == 0)
            return AnklagerStep.Running;

        _anklager.Brain?.HoldWithoutSubject();
        // The fire time is backdated by how far the sequence overran FireAt this frame, so
        // Recovering times from the real moment of firing; for example, elapsed 2.05 with FireAt
        // 2.0 at time 100 records 99.95.
        _anklager.JudgementFiredAt = Time.timeAsDouble - (_sequence.Elapsed - _times.FireAt);
        _anklager.HostJudgementFire(_target, in _times);
        _anklager.HostEndCharge();
        if (player)
            AnklagerSeams.LocalEffects.HostSetJudgement(_target, 0f);
        return AnklagerStep.Chain(AnklagerState.Recovering);
    }

    public void Exit(AnklagerExit reason)
    {
        _anklager.HostStop();
        // A completed exit has already fired and chained into Recovering, which starts the
        // cooldown when the release ends.
        if (reason == AnklagerExit.Completed)
            return;

        double now = Time.timeAsDouble;
        _anklager.JudgementClock.StartBlastCooldown(now, in _times);
        _anklager.JudgementClock.StartSlowedPeriod(now, in _times);
        _anklager.HostEndCharge();
        _anklager.HostPlayClip(AnklagerClip.Locomotion);
        if (_target.IsPlayer)
            AnklagerSeams.LocalEffects.HostSetJudgement(_target, 0f);
    }

    public bool CanBeInterrupted(in AnklagerDecision by) => false;
}
