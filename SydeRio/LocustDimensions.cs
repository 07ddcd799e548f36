/*
 * Creature size constants. Scale 1.28 matches the factor TvGeometry applies to its model
 * measurements.
 */
namespace SydeRio;

internal static class LocustDimensions
{
    internal const float Scale = 1.28f;
    internal const float StandingTop = 3.447f;
    internal const float CrouchedTop = 2.042f;
    internal const float CrawlOutTop = 3.495f;
    internal const float BodyRadius = 0.512f;
}
