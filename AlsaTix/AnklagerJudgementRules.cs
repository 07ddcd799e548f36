/*
 * Holds the arithmetic and decisions behind a judgement, plus two time-driven state machines. The
 * static rules pick a reaction to a crime, test whether a quick blast may fire or a blast hits,
 * and turn distance, facing and exposure into flash, damage, slowing and enemy outcomes.
 * AnklagerProtectSequence steps through face, pursue and stare against an aggressor.
 * AnklagerJudgeSequence steps through hunt and prelude against an accused. Both are fed seconds,
 * distances and sight, answer with event flags, and reset their phase timer on each change, so
 * time past a threshold is not carried into the next phase.
 */
using System;

namespace AlsaTix;

/// <summary>
/// The judgement's rules, kept apart from the game: which reaction a crime gets, how far a
/// blast reaches, what a hit is worth, and how much a guilty one is slowed.
/// </summary>
internal static class AnklagerJudgementRules
{
    internal const int CoverLines = 3;
    internal const float QuickReachShare = 0.85f;

    internal const float FeetLiftMetres = 0.2286f;

    internal const float FlashReachShare = 1.15f;

    private const float FullFalloffShare = 0.3f;
    private const float FalloffSpanShare = 0.7f;
    private const float MinFalloff = 0.35f;
    private const float FlashFacingBase = 0.35f;
    private const float DamageExposureBase = 0.4f;
    internal const float HitPointDamage = 62.5f;
    internal const float MaxDamageFactor = 4f;

    internal const float GuiltSlowFrom = 0.25f;
    internal const float GuiltSlowMost = 0.30f;

    internal const float MovementFactorStep = 0.01f;

    /// <summary>
    /// The order of checks matters. Unseen or busy always gives None, and murder gives GraveWitness
    /// even while the protect cooldown runs; only after that does the cooldown block. A favored
    /// victim, a serious injury, a repeat or an offender at Suspicious or later earns Protect if
    /// the victim is present. Anything else is a LightNotice unless a witness reaction is already
    /// queued.
    /// </summary>
    internal static AnklagerReactionChoice ChooseReaction(
        AnklagerCrimeKind kind,
        bool seen,
        bool repeat,
        bool victimFavored,
        bool busy,
        bool witnessQueued,
        bool protectReady,
        AnklagerStage offenderStage,
        bool victimPresent)
    {
        if (!seen || busy)
        {
            return AnklagerReactionChoice.None;
        }

        if (kind == AnklagerCrimeKind.Murder)
        {
            return AnklagerReactionChoice.GraveWitness;
        }

        if (!protectReady)
        {
            return AnklagerReactionChoice.None;
        }

        bool favoredRange = victimFavored || kind == AnklagerCrimeKind.SeriousInjury;
        if ((favoredRange || repeat || offenderStage >= AnklagerStage.Suspicious) && victimPresent)
        {
            return AnklagerReactionChoice.Protect;
        }

        return witnessQueued ? AnklagerReactionChoice.None : AnklagerReactionChoice.LightNotice;
    }

    /// Judging or attacking - the moments a new judgement is not started.
    internal static bool IsBusy(AnklagerState state) =>
        state == AnklagerState.Judging || state == AnklagerState.Attacking;

    private static readonly float[] StageGlows =
        [0.00f, 0.08f, 0.32f, 0.55f, 0.70f];

    /// <summary>
    /// Stages past the end of the table reuse its last glow, 0.70.
    /// </summary>
    internal static float StageGlow(AnklagerStage stage) =>
        (int)stage < StageGlows.Length ? StageGlows[(int)stage] : StageGlows[^1];

    /// <summary>
    /// Counts are clamped to 0..3 first, so two clear lines give 0.667.
    /// </summary>
    internal static float Exposure(int clearLines) => Math.Min(CoverLines, Math.Max(0, clearLines)) / (float)CoverLines;

    /// <summary>
    /// The quick blast needs the target strictly inside 85% of the range, for example 17 metres of
    /// 20. IsHit counts the whole range inclusive.
    /// </summary>
    internal static bool CanQuickBlast(bool blastReady, float distanceMetres, float rangeMetres, bool seen, float exposure) =>
        blastReady && distanceMetres < rangeMetres * QuickReachShare && seen && exposure > 0f;

    internal static bool IsHit(bool isTarget, bool knownGuilty, float distanceMetres, float rangeMetres, float exposure) =>
        (isTarget || knownGuilty) && distanceMetres <= rangeMetres && exposure > 0f;

    /// Full strength out to three tenths of the reach, then down to the floor at its edge.
    internal static float Falloff(float distanceMetres, float rangeMetres)
    {
        if (rangeMetres <= 0f)
        {
            return MinFalloff;
        }

        // With range 10, distance 3 gives 1 and distance 6.5 gives 1 − 3.5 / 7 = 0.5. Distance 10
        // gives 0, which is raised to the 0.35 floor.
        float falloff = 1f - (distanceMetres - rangeMetres * FullFalloffShare) / (rangeMetres * FalloffSpanShare);
        return Math.Min(1f, Math.Max(MinFalloff, falloff));
    }

    /// <summary>
    /// Flash reaches 15% past the blast range and is zero with no exposure. Facing away counts as
    /// zero facing, which leaves the 0.35 base. For example, facing 0, distance 6.5 of 10, exposure
    /// 2/3 and factor 0.9 give 0.35 × 0.5 × 0.667 × 0.9 ≈ 0.105. A close, full-on flash with factor
    /// 1.2 is capped at 1.
    /// </summary>
    internal static float FlashStrength(float facing, float distanceMetres, float rangeMetres, float exposure, float flashFactor)
    {
        if (exposure <= 0f || distanceMetres > rangeMetres * FlashReachShare)
        {
            return 0f;
        }

        float strength = (FlashFacingBase + 0.65f * Math.Max(0f, facing)) * Falloff(distanceMetres, rangeMetres) * Math.Min(1f, exposure) * flashFactor;
        return Math.Min(1f, Math.Max(0f, strength));
    }

    internal static float Damage(float baseDamage, float multiplier, float distanceMetres, float rangeMetres, float exposure)
    {
        // Exposure scales damage from 0.4 at none to 1 at full. Base 50, multiplier 2, falloff 0.5
        // and exposure 1/3 give 50 × 2 × 0.5 × 0.6 = 30. The result is capped at four times the
        // base (200 here) and is never negative.
        float damage = baseDamage * multiplier * Falloff(distanceMetres, rangeMetres) * (DamageExposureBase + 0.6f * Math.Min(1f, Math.Max(0f, exposure)));
        return Math.Max(0f, Math.Min(damage, baseDamage * MaxDamageFactor));
    }

    /// <summary>
    /// Rounds to whole points with Math.Round, which sends halves to the even number, so 30.5 gives
    /// 30. Enemies instead get a count of HitPointDamage units, which is at least one for any
    /// positive damage: 30 gives 1 and 200 gives 3.
    /// </summary>
    internal static int PlayerDamage(float damage) => Math.Max(0, (int)Math.Round(damage));

    /// Zero damage is a miss.
    internal static int EnemyForce(float damage) => damage <= 0f ? 0 : Math.Max(1, (int)Math.Round(damage / HitPointDamage));

    /// <summary>
    /// Removal Never spares every enemy, and an enemy that can die is killed or damaged depending
    /// on oneHitKill. One that cannot die is spared unless removeUnkillable is set. In that case it
    /// is removed if it can be destroyed or the removal is Audited.
    /// </summary>
    internal static AnklagerEnemyFate EnemyFate(bool oneHitKill, bool canDie, bool canBeDestroyed, AnklagerEnemyRemoval removal, bool removeUnkillable)
    {
        if (removal == AnklagerEnemyRemoval.Never)
        {
            return AnklagerEnemyFate.Spared;
        }

        if (canDie)
        {
            return oneHitKill ? AnklagerEnemyFate.Killed : AnklagerEnemyFate.Damaged;
        }

        if (!removeUnkillable)
        {
            return AnklagerEnemyFate.Spared;
        }

        return !canBeDestroyed && removal != AnklagerEnemyRemoval.Audited ?
            AnklagerEnemyFate.Spared :
            AnklagerEnemyFate.Removed;
    }

    /// <summary>
    /// oneHitKill only chooses between Killed and Damaged, and neither is Spared, so passing true
    /// does not change the answer.
    /// </summary>
    internal static bool CanBeJudged(bool canDie, bool canBeDestroyed, AnklagerEnemyRemoval removal, bool removeUnkillable) =>
        EnemyFate(true, canDie, canBeDestroyed, removal, removeUnkillable) != AnklagerEnemyFate.Spared;

    /// <summary>
    /// NaN or infinite guilt leaves speed at 1, and so does guilt at or below 0.25. Above that,
    /// speed falls linearly to 0.7 at guilt 1, and higher guilt is clamped to 1. For example, guilt
    /// 0.625 gives 1 − 0.3 × 0.375 / 0.75 = 0.85.
    /// </summary>
    internal static float GuiltSpeedFactor(float guiltIntensity)
    {
        if (!IsFinite(guiltIntensity))
        {
            return 1f;
        }

        float over = Math.Max(0f, Math.Min(1f, guiltIntensity) - GuiltSlowFrom);
        return 1f - GuiltSlowMost * over / (1f - GuiltSlowFrom);
    }

    /// The rebuke's slowing folds in as the lower of the two.
    internal static float MovementFactor(bool rebukeSlowing, float rebukeFactor, float guiltIntensity)
    {
        float guilt = GuiltSpeedFactor(guiltIntensity);
        // A non-finite rebuke factor is ignored. A guilt factor of 0.85 with an active rebuke of
        // 0.5 yields 0.5. The result is then snapped to hundredths, so 0.853 becomes 0.85, and
        // clamped to 0..1.
        float factor = rebukeSlowing && IsFinite(rebukeFactor) ? Math.Min(guilt, rebukeFactor) : guilt;
        factor = (float)Math.Round(factor / MovementFactorStep) * MovementFactorStep;
        return Math.Min(1f, Math.Max(0f, factor));
    }

    private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}

internal sealed class AnklagerProtectSequence
{
    internal const float FaceSeconds = 0.60f;

    internal const float TeleportBeyondMetres = 17.145f;

    internal const float PursueSeconds = 4.0f;

    internal const float CloseMetres = 8.001f;

    internal const float PursueToleranceMetres = 5.715f;

    internal const float RebukeReachMetres = 13.335f;

    internal const float GlowFloor = 0.45f;

    private float _seconds;

    internal AnklagerProtectPhase Phase { get; private set; }

    internal void Begin() => Enter(AnklagerProtectPhase.Face);

    internal AnklagerProtectEvents Advance(float dt, float distanceMetres, bool seen)
    {
        _seconds += Math.Max(0f, dt);

        switch (Phase)
        {
            case AnklagerProtectPhase.Face:
                if (_seconds < FaceSeconds)
                {
                    return AnklagerProtectEvents.None;
                }

                // A teleport is asked for only at the switch to pursuit, and only when the
                // aggressor is beyond 17.145 metres.
                Enter(AnklagerProtectPhase.Pursue);
                return distanceMetres > TeleportBeyondMetres
                    ? AnklagerProtectEvents.PursueBegins | AnklagerProtectEvents.WantsTeleport
                    : AnklagerProtectEvents.PursueBegins;

            case AnklagerProtectPhase.Pursue:
                // Pursuit ends at 4 seconds, or sooner once the aggressor is both within 8.001
                // metres and seen.
                if (_seconds < PursueSeconds && !(distanceMetres <= CloseMetres && seen))
                {
                    return AnklagerProtectEvents.None;
                }

                // An aggressor that outran the reach is not stared at, though the run ends the same.
                if (distanceMetres > RebukeReachMetres)
                {
                    Enter(AnklagerProtectPhase.Finished);
                    return AnklagerProtectEvents.Finished;
                }

                Enter(AnklagerProtectPhase.Stare);
                return AnklagerProtectEvents.Rebuke;

            case AnklagerProtectPhase.Stare:
                if (_seconds < StareSeconds)
                {
                    return AnklagerProtectEvents.None;
                }

                Enter(AnklagerProtectPhase.Finished);
                return AnklagerProtectEvents.Finished;
        }

        // Finished, or any phase not listed above, returns None.
        return AnklagerProtectEvents.None;
    }

    internal const float StareSeconds = 1.2f;

    /// Seconds before the same aggressor may be run again.
    internal const float CooldownSeconds = 15f;

    private void Enter(AnklagerProtectPhase phase)
    {
        Phase = phase;
        _seconds = 0f;
    }
}

internal sealed class AnklagerJudgeSequence
{
    internal const float ReachShare = 0.8f;
    internal const float GiveUpSeconds = 12f;
    internal const float TeleportAfterSeconds = 3f;

    internal const float HuntToleranceMetres = 3.81f;

    internal const float PreludeSeconds = 1.40f;

    internal const float FreezeSeconds = 1.00f;

    internal const float GuiltSpike = 0.95f;
    internal const float GuiltSpikeSeconds = 2.5f;

    internal const float Flash = 0.2f;

    internal const float TollPitch = 0.92f;

    private const float PreludeJudgementShare = 0.15f;

    private const float PreludeGlowFrom = 0.55f;
    private const float PreludeGlowRise = 0.25f;

    private float _seconds;
    private bool _watchingShip;

    internal AnklagerJudgePhase Phase { get; private set; }

    internal void Begin() => Enter(AnklagerJudgePhase.Hunt);

    /// <summary>
    /// Progress goes from 0 to 1 over the 1.4 second prelude and stays at 1 once Finished. The glow
    /// therefore climbs from 0.55 to 0.80 and the judgement share from 0 to 0.15; Hunt and GaveUp
    /// read 0.
    /// </summary>
    internal float PreludeProgress => Phase switch
    {
        AnklagerJudgePhase.Prelude => Math.Min(1f, _seconds / PreludeSeconds),
        AnklagerJudgePhase.Finished => 1f,
        _ => 0f,
    };

    internal bool Frozen => Phase == AnklagerJudgePhase.Prelude && _seconds < FreezeSeconds;

    internal float PreludeGlow => PreludeGlowFrom + PreludeGlowRise * PreludeProgress;

    internal float PreludeJudgement => PreludeJudgementShare * PreludeProgress;

    /// `accusedInShip` gives up the hunt once an accused watched inside the ship leaves it;
    /// `acrossWalls` asks for a crossing while the accused is inside the ship.
    internal AnklagerJudgeEvents Advance(float dt, float distanceMetres, float exposure, float blastRangeMetres, bool accusedInShip = false, bool acrossWalls = false)
    {
        _seconds += Math.Max(0f, dt);

        switch (Phase)
        {
            case AnklagerJudgePhase.Hunt:
                float reach = blastRangeMetres * AnklagerJudgeSequence.ReachShare;
                // Reaching the accused is checked before giving up, so a step that both arrives
                // and runs out of time still starts the prelude. With a blast range of 20, the
                // reach is 16 metres.
                if (distanceMetres < reach && exposure > 0f)
                {
                    Enter(AnklagerJudgePhase.Prelude);
                    return AnklagerJudgeEvents.PreludeBegins;
                }

                // _watchingShip holds whether the accused was in the ship on the previous hunt
                // step, so leaving the ship ends the hunt on the step it is first seen.
                if (_seconds > GiveUpSeconds || (_watchingShip && !accusedInShip))
                {
                    Enter(AnklagerJudgePhase.GaveUp);
                    return AnklagerJudgeEvents.GaveUp;
                }

                _watchingShip = accusedInShip;
                // Inside the ship no teleport is asked for; a crossing is asked for only when
                // acrossWalls is set.
                if (accusedInShip)
                {
                    return acrossWalls ? AnklagerJudgeEvents.WantsCrossing : AnklagerJudgeEvents.None;
                }

                // Outside the ship, a teleport is asked for on every step once the accused is
                // beyond reach or the hunt has passed 3 seconds.
                bool tooFar = distanceMetres > reach;
                bool due = _seconds > TeleportAfterSeconds;
                return !tooFar && !due ? AnklagerJudgeEvents.None : AnklagerJudgeEvents.WantsTeleport;

            case AnklagerJudgePhase.Prelude:
                if (_seconds < PreludeSeconds)
                {
                    return AnklagerJudgeEvents.None;
                }

                Enter(AnklagerJudgePhase.Finished);
                return AnklagerJudgeEvents.Finished;
        }

        return AnklagerJudgeEvents.None;
    }

    /// <summary>
    /// Tells the caller when exposure could start the prelude: during Hunt and within reach,
    /// whatever the exposure currently is.
    /// </summary>
    internal bool NeedsExposure(float distanceMetres, float blastRangeMetres) =>
        Phase == AnklagerJudgePhase.Hunt && distanceMetres < blastRangeMetres * AnklagerJudgeSequence.ReachShare;

    private void Enter(AnklagerJudgePhase phase)
    {
        Phase = phase;
        _seconds = 0f;
        _watchingShip = false;
    }
}
