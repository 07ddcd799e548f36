/*
 * Carries one corpse impact's outcome as four read-only values: whether to splatter and at what
 * scale, whether to request a gib, and whether to disarm.
 */
namespace SydeRio;

internal readonly struct HuntCorpseImpactDecision
{
    internal readonly bool ShouldSplatter;
    internal readonly float SplatterScale;
    internal readonly bool ShouldRequestGib;
    internal readonly bool ShouldDisarm;

    internal HuntCorpseImpactDecision(bool shouldSplatter, float splatterScale, bool shouldRequestGib, bool shouldDisarm)
    {
        ShouldSplatter = shouldSplatter;
        SplatterScale = splatterScale;
        ShouldRequestGib = shouldRequestGib;
        ShouldDisarm = shouldDisarm;
    }
}
