using System;

namespace AlsaTix;

internal static class AnklagerWatcherGlow
{
    private static readonly float[] StageGlow = { 0f, 0.08f, 0.32f, 0.55f, 0.70f };

    /// <summary>
    /// Stages past the table take the top glow, 0.70.
    /// </summary>
    internal static float ForStage(AnklagerStage stage)
        => (int)stage < StageGlow.Length ? StageGlow[(int)stage] : StageGlow[StageGlow.Length - 1];

    // During an attack or a recovery the stage's own glow is what paces it,
    // so it is not driven here.
    internal static float? ForState(AnklagerState state) => state switch
    {
        AnklagerState.Dormant or AnklagerState.Observing => ForStage(AnklagerStage.Peaceful),
        AnklagerState.Suspicious => ForStage(AnklagerStage.Suspicious),
        AnklagerState.Stalking => ForStage(AnklagerStage.Angry),
        AnklagerState.Enraged => ForStage(AnklagerStage.Furious),
        _ => null,
    };

    /// <summary>
    /// Rises at 1.4 per second and falls at 0.6: 0 to 0.70 takes 0.5 s, back down about 1.17 s.
    /// </summary>
    internal static float Approach(float current, float target, float dt)
        => current < target
            ? Math.Min(target, current + 1.4f * dt)
            : Math.Max(target, current - 0.6f * dt);
}
