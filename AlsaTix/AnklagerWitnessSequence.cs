/*
 * Runs a witness's reaction as a phase timer fed with frame time and the remaining facing error.
 * Each phase restarts the timer when entered. Grave and light witnesses differ in turn speed,
 * stare length, guilt spike and glow floor. Callers read StareProgress, GuiltSpike and StareGlow
 * alongside the events that Advance returns.
 */
using System;

namespace AlsaTix;

/// <summary>
/// Turns in place until it faces the accused or runs out of time, then stares; a grave
/// one also approaches afterwards. A light one just stands and reads.
/// </summary>
internal sealed class AnklagerWitnessSequence
{
    internal const float TurnMaxSeconds = 3f;
    internal const float FacingDegrees = 8f;
    internal const float GraveTurnDegreesPerSecond = 55f;
    internal const float LightTurnDegreesPerSecond = 70f;
    internal const float GraveStareSeconds = 2f;
    internal const float LightStareSeconds = 1.5f;
    internal const float ApproachSeconds = 1.5f;
    internal const float ApproachToleranceMetres = 3.81f;
    internal const float GuiltSpikeSeconds = 3f;

    private const float LightGuiltSpike = AnklagerJudgementRules.GuiltSlowFrom;
    private const float GraveGuiltSpike = 0.35f;
    private const float GraveGuiltSpikePerStage = 0.12f;
    private const float LightGlowFloor = 0.06f;
    private const float GraveGlowFloor = 0.30f;
    private float _seconds;

    internal void Begin(bool grave)
    {
        Grave = grave;
        Enter(AnklagerWitnessPhase.Turn);
    }

    internal bool Grave { get; private set; }

    internal AnklagerWitnessPhase Phase { get; private set; }

    internal float TurnDegreesPerSecond => Grave ? GraveTurnDegreesPerSecond : LightTurnDegreesPerSecond;

    internal float StareSeconds => Grave ? GraveStareSeconds : LightStareSeconds;

    /// <summary>
    /// Relies on phase order: Turn and earlier read 0, and any phase after Turn other than Stare
    /// reads 1. One second into a 2 second stare reads 0.5.
    /// </summary>
    internal float StareProgress => Phase == AnklagerWitnessPhase.Stare
        ? Math.Min(1f, _seconds / StareSeconds)
        : Phase <= AnklagerWitnessPhase.Turn ? 0f : 1f;

    /// <summary>
    /// A grave spike grows with stage, so stage 2 gives 0.35 + 0.24 = 0.59. The light spike equals
    /// GuiltSlowFrom, where GuiltSpeedFactor starts slowing, so on its own it leaves speed at 1.
    /// </summary>
    internal float GuiltSpike(AnklagerStage offenderStage) =>
        Grave ? GraveGuiltSpike + GraveGuiltSpikePerStage * (int)offenderStage : LightGuiltSpike;

    /// <summary>
    /// Grave stage 1 gives max(0.08, 0.30) = 0.30, while stage 4 gives its own 0.70.
    /// </summary>
    internal float StareGlow(AnklagerStage offenderStage) =>
        Math.Max(AnklagerJudgementRules.StageGlow(offenderStage), Grave ? GraveGlowFloor : LightGlowFloor);

    internal AnklagerWitnessEvents Advance(float dt, float facingErrorDegrees)
    {
        _seconds += Math.Max(0f, dt);

        switch (Phase)
        {
            case AnklagerWitnessPhase.Turn:
                // The turn ends once the error is under 8 degrees or after 3 seconds, whichever
                // comes first, so a witness that cannot face the accused still stares.
                if (facingErrorDegrees >= FacingDegrees && _seconds < TurnMaxSeconds)
                {
                    return AnklagerWitnessEvents.None;
                }

                Enter(AnklagerWitnessPhase.Stare);
                return AnklagerWitnessEvents.StareBegins;

            case AnklagerWitnessPhase.Stare:
                if (_seconds < StareSeconds)
                {
                    return AnklagerWitnessEvents.None;
                }

                if (!Grave)
                {
                    Enter(AnklagerWitnessPhase.Finished);
                    return AnklagerWitnessEvents.Finished;
                }

                Enter(AnklagerWitnessPhase.Approach);
                return AnklagerWitnessEvents.ApproachBegins;

            case AnklagerWitnessPhase.Approach:
                if (_seconds < ApproachSeconds)
                {
                    return AnklagerWitnessEvents.None;
                }

                Enter(AnklagerWitnessPhase.Finished);
                return AnklagerWitnessEvents.Finished;
        }

        return AnklagerWitnessEvents.None;
    }

    private void Enter(AnklagerWitnessPhase phase)
    {
        Phase = phase;
        _seconds = 0f;
    }
}
