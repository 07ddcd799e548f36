/*
 * Handles the anklager's recovery, either after a blast or without one. After Attacking it resumes
 * from the stored blast timing and the recorded fire time; from any other state it starts a
 * recovery with quick timing from now. Step advances the sequence by game time. When the release
 * ends, Step starts the blast cooldown from that end time and switches to the calm recovery look,
 * and Finished ends the behaviour.
 */
namespace AlsaTix;

internal sealed class AnklagerJudgementRecovering(AnklagerAI anklager) : IAnklagerBehaviour
{
    private const float RecoverGlow = 0.12f;
    private const float RecoverVolume = 0.8f;

    private readonly AnklagerAI _anklager = anklager;
    private readonly AnklagerRecoverySequence _sequence = new();

    public void Enter(in AnklagerDecision decision, AnklagerState previous)
    {
        double now = UnityEngine.Time.timeAsDouble;
        _anklager.HostStop();
        AnklagerBlastTimes times;
        if (previous == AnklagerState.Attacking)
        {
            times = _anklager.JudgementLastBlast;
            _sequence.BeginAfterBlast(in times, _anklager.JudgementFiredAt);
            _anklager.HostSetEyeMode(AnklagerEyeMode.Charging);
        }
        else
        {
            times = AnklagerAI.JudgementBlastTimes(AnklagerBlastKind.Quick);
            _sequence.BeginRecover(in times, now);
        }

        // Stepping at once applies any event already due on entry, instead of waiting for the
        // first tick.
        Step(now);
    }

    public AnklagerStep Tick(float dt) => Step(UnityEngine.Time.timeAsDouble) ? AnklagerStep.Done : AnklagerStep.Running;

    public void Exit(AnklagerExit reason)
    {
        double now = UnityEngine.Time.timeAsDouble;
        AnklagerBlastTimes times = _sequence.Times;
        // The cooldown starts here only if the release never ended, because Step started it
        // otherwise; the slowed period starts on every exit.
        if (!_sequence.Released)
            _anklager.JudgementClock.StartBlastCooldown(now, in times);
        _anklager.JudgementClock.StartSlowedPeriod(now, in times);
        _anklager.HostPlayClip(AnklagerClip.Locomotion);
    }

    public bool CanBeInterrupted(in AnklagerDecision by) => false;

    private bool Step(double now)
    {
        AnklagerRecoveryEvents events = _sequence.Advance(now);
        if ((events & AnklagerRecoveryEvents.ReleaseEnds) != 0)
        {
            AnklagerBlastTimes times = _sequence.Times;
            _anklager.JudgementClock.StartBlastCooldown(_sequence.ReleaseEndedAt, in times);
            _anklager.HostSetEyeMode(AnklagerEyeMode.Calm);
            _anklager.HostPlayClip(AnklagerClip.Recover, times.RecoverClipSpeed);
            _anklager.HostPlaySound(AnklagerSound.Recover, RecoverVolume, 1f);
            _anklager.HostSetGlow(RecoverGlow);
        }

        return (events & AnklagerRecoveryEvents.Finished) != 0;
    }
}
