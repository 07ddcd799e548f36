/*
 * Derives the timings of one blast from a few tuning values and plays them out over time.
 * AnklagerBlastTimes turns the judgement charge, escape and cooldown seconds into either a full
 * judgement or a shorter quick variant. It also answers phase, progress, glow and pitch for any
 * elapsed time. AnklagerBlastSequence adds frame steps against those marks and reports each mark
 * it crosses. AnklagerRecoverySequence uses absolute times from the caller and waits for the
 * release tail and then the recover to run out. Each sequence reads its times from Begin, so Begin
 * must come before Advance.
 */
using System;

namespace AlsaTix;

internal readonly struct AnklagerBlastTimes
{
    internal const float ChargeClipSeconds = 2.5f;
    internal const float ReleaseClipSeconds = 0.8f;
    internal const float RecoverClipSeconds = 2.4f;
    internal const float FireAtReleaseShare = 0.12f;
    internal const float QuickChargeShare = 0.6f;
    internal const float QuickHoldShare = 0.5f;
    internal const float JudgementCooldownFactor = 1.3f;
    internal const float QuickRecoverScale = 0.6f;
    internal const float SlowedSecondsAtScaleOne = 2.5f;
    internal const float FireSeconds = 0.096f;
    private const float MinPlayedSeconds = 0.01f;

    private const float ChargeGlowFrom = 0.35f;
    private const float ChargeJudgementShare = 0.85f;

    private const float MinRecoverScale = 0.3f;
    private const float RecoverPace = 0.8f;

    internal readonly AnklagerBlastKind Kind;
    internal readonly float ChargeSeconds;
    internal readonly float HoldSeconds;
    internal readonly float CooldownSeconds;
    internal readonly float DamageMultiplier;

    /// <summary>
    /// The quick kind scales the judgement inputs down, while the judgement kind keeps them and
    /// stretches the cooldown. With charge 2, escape 1 and cooldown 10, a judgement gets 2, 1 and
    /// 13 seconds and a quick blast gets 1.2, 0.5 and 10. Charge is floored at 0.01 so
    /// ChargeClipSpeed cannot divide by zero; the other values are floored at zero.
    /// </summary>
    internal AnklagerBlastTimes(AnklagerBlastKind kind, float judgementChargeSeconds, float judgementEscapeSeconds, float cooldownSeconds, float quickDamageMultiplier, float judgementDamageMultiplier)
    {
        bool judgement = kind == AnklagerBlastKind.Judgement;
        Kind = kind;
        ChargeSeconds = Math.Max(MinPlayedSeconds, judgementChargeSeconds * (judgement ? 1f : QuickChargeShare));
        HoldSeconds = Math.Max(0f, judgementEscapeSeconds * (judgement ? 1f : QuickHoldShare));
        CooldownSeconds = Math.Max(0f, cooldownSeconds * (judgement ? JudgementCooldownFactor : 1f));
        DamageMultiplier = Math.Max(0f, judgement ? judgementDamageMultiplier : quickDamageMultiplier);
    }

    internal bool IsJudgement => Kind == AnklagerBlastKind.Judgement;

    internal float ReleaseAt => ChargeSeconds + HoldSeconds;

    internal float ChargeClipSpeed => ChargeClipSeconds / ChargeSeconds;

    /// <summary>
    /// FireSeconds plus this tail equals ReleaseClipSeconds (0.096 + 0.704 = 0.8). A recovery begun
    /// from a fire at FireAt therefore sees its release end exactly at FinishedAt.
    /// </summary>
    internal float ReleaseTailSeconds => 0.704f;

    internal float RecoverScale => IsJudgement ? 1f : QuickRecoverScale;
    /// <summary>
    /// A judgement gives speed 0.8 and RecoverSeconds 2.4 / 0.8 = 3. A quick blast gives about 1.33
    /// and 1.8 seconds, and SlowedSeconds of 1.5 against 2.5.
    /// </summary>
    internal float RecoverClipSpeed => RecoverPace / Math.Max(RecoverScale, MinRecoverScale);
    internal float RecoverSeconds => RecoverClipSeconds / RecoverClipSpeed;
    internal float FireAt => ReleaseAt + FireSeconds;
    internal float FinishedAt => ReleaseAt + ReleaseClipSeconds;

    internal float SlowedSeconds => SlowedSecondsAtScaleOne * RecoverScale;

    internal float BurstScale => IsJudgement ? 1.6f : 1f;
    internal float FlashFactor => IsJudgement ? 1.2f : 0.9f;

    internal float BlastPitch => IsJudgement ? ChargeJudgementShare : 1f;

    /// <summary>
    /// Shorter charges give a higher pitch, in hundredths, held within 0.6 to 2. A 2 second charge
    /// gives 135 / 100 = 1.35, while a 1.2 second charge gives 2.25 and is held at 2.
    /// </summary>
    internal float ChargePitch => Math.Min(2f, Math.Max(0.6f, (float)Math.Round(270f / ChargeSeconds) / 100f));

    /// <summary>
    /// With charge 2 and hold 1, the phase is Charge before 2, Hold before 3, Release before 3.8
    /// and Finished after that. FireAt, at 3.096, falls inside Release.
    /// </summary>
    internal AnklagerBlastPhase PhaseAt(float elapsed)
    {
        if (elapsed < ChargeSeconds)
        {
            return AnklagerBlastPhase.Charge;
        }

        if (elapsed < ReleaseAt)
        {
            return AnklagerBlastPhase.Hold;
        }

        return elapsed < FinishedAt ? AnklagerBlastPhase.Release : AnklagerBlastPhase.Finished;
    }

    /// The judgement share: 0.85 of it over the charge, the rest over the hold.
    internal float JudgementProgress(float elapsed)
    {
        // With charge 2 and hold 1, elapsed 1 gives 0.85 × 0.5 = 0.425 and elapsed 2.5 gives 0.85
        // + 0.15 × 0.5 = 0.925.
        if (elapsed < ChargeSeconds)
        {
            return ChargeJudgementShare * Share(elapsed, ChargeSeconds);
        }

        return elapsed < ReleaseAt ? ChargeJudgementShare + (1f - ChargeJudgementShare) * Share(elapsed - ChargeSeconds, HoldSeconds) : 1f;
    }

    /// 0.35 + 0.65 * progress through the charge, full after it.
    internal float Glow(float elapsed) => elapsed < ChargeSeconds ? ChargeGlowFrom + 0.65f * Share(elapsed, ChargeSeconds) : 1f;

    /// <summary>
    /// A whole of zero or less counts as complete, and the ratio is clamped to 0..1 so early or
    /// late times stay in range.
    /// </summary>
    private static float Share(float part, float whole) => whole <= 0f ? 1f : Math.Min(1f, Math.Max(0f, part / whole));
}

internal sealed class AnklagerBlastSequence
{
    private float _elapsed;

    internal AnklagerBlastTimes Times { get; private set; }

    internal void Begin(in AnklagerBlastTimes times)
    {
        Times = times;
        _elapsed = 0f;
    }

    internal float Elapsed => _elapsed;

    internal AnklagerBlastPhase Phase => Times.PhaseAt(_elapsed);

    internal bool Fired => _elapsed >= Times.FireAt;

    /// <summary>
    /// Negative steps count as zero, and each flag is raised only on the step that first reaches
    /// its mark, so each event arrives once per Begin. A long step can raise several flags
    /// together, and a zero hold raises HoldBegins and ReleaseBegins in the same step. Once
    /// FinishedAt is reached the clock stops.
    /// </summary>
    internal AnklagerBlastEvents Advance(float dt)
    {
        float before = _elapsed;
        if (before >= Times.FinishedAt)
        {
            return AnklagerBlastEvents.None;
        }

        _elapsed = before + Math.Max(0f, dt);
        AnklagerBlastEvents events = AnklagerBlastEvents.None;

        if (Crossed(before, _elapsed, Times.ChargeSeconds))
        {
            events |= AnklagerBlastEvents.HoldBegins;
        }

        if (Crossed(before, _elapsed, Times.ReleaseAt))
        {
            events |= AnklagerBlastEvents.ReleaseBegins;
        }

        if (Crossed(before, _elapsed, Times.FireAt))
        {
            events |= AnklagerBlastEvents.Fire;
        }

        if (Crossed(before, _elapsed, Times.FinishedAt))
        {
            events |= AnklagerBlastEvents.Finished;
        }

        return events;
    }

    private static bool Crossed(float before, float after, float mark) => before < mark && after >= mark;
}

internal sealed class AnklagerRecoverySequence
{
    private double _recoverEndsAt;
    private bool _released;
    private bool _finished;

    internal AnklagerBlastTimes Times { get; private set; }

    internal double ReleaseEndedAt { get; private set; }

    /// From the fire: the release's tail first, then the recover.
    internal void BeginAfterBlast(in AnklagerBlastTimes times, double firedAt) =>
        Begin(times, firedAt + times.ReleaseTailSeconds);

    /// Straight into the recover.
    internal void BeginRecover(in AnklagerBlastTimes times, double now) => Begin(times, now);

    /// <summary>
    /// The recover deadline is counted from the now of the call that sees the release end, not from
    /// ReleaseEndedAt, so a late call pushes the finish later. RecoverSeconds is always 3 or 1.8,
    /// so ReleaseEnds and Finished never arrive in the same call. After finishing, every later call
    /// returns Finished again.
    /// </summary>
    internal AnklagerRecoveryEvents Advance(double now)
    {
        if (_finished)
        {
            return AnklagerRecoveryEvents.Finished;
        }

        AnklagerRecoveryEvents events = AnklagerRecoveryEvents.None;

        if (!_released)
        {
            if (now < ReleaseEndedAt)
            {
                return events;
            }

            _released = true;
            _recoverEndsAt = now + Times.RecoverSeconds;
            events |= AnklagerRecoveryEvents.ReleaseEnds;
        }

        if (now >= _recoverEndsAt)
        {
            _finished = true;
            events |= AnklagerRecoveryEvents.Finished;
        }

        return events;
    }

    internal bool Released => _released;

    private void Begin(in AnklagerBlastTimes times, double releaseEndsAt)
    {
        Times = times;
        ReleaseEndedAt = releaseEndsAt;
        _released = false;
        _finished = false;
    }
}
