/*
 * Holds TV measurements as constants in two sets: private raw model values and internal values
 * scaled by 1.28, the same factor as LocustDimensions.Scale. There are also screen centres and
 * crawl-out bounds derived from the scaled values.
 */
namespace SydeRio.Broadcast;

internal static class TvGeometry
{
    /// <summary>
    /// Each of these times 1.28 gives its internal counterpart: for example, 1.3046875 × 1.28 =
    /// 1.67 and 0.9 × 1.28 = 1.152.
    /// </summary>
    private const float ModelStandTopShelfY = 1.3046875f;
    private const float ModelBodyCentreX = 0f;
    private const float ModelBodyCentreY = 1.140625f;
    private const float ModelBodyCentreZ = -0.00078125f;
    private const float ModelBodyWidth = 0.9f;
    private const float ModelBodyHeight = 2.28125f;
    private const float ModelBodyDepth = 0.66796875f;
    private const float ModelScreenLeft = -0.128125f;
    private const float ModelScreenRight = 0.346875f;
    private const float ModelScreenBottom = 1.366875f;
    private const float ModelScreenTop = 1.841875f;
    private const float ModelScreenZ = 0.29953125f;

    internal const float StandTopShelfY = 1.67f;
    internal const float BodyCentreX = 0f;
    internal const float BodyCentreY = 1.4599999f;
    internal const float BodyCentreZ = -0.001f;
    internal const float BodyWidth = 1.152f;
    internal const float BodyHeight = 2.9199998f;
    internal const float BodyDepth = 0.85499996f;
    internal const float ScreenLeft = -0.16399999f;
    internal const float ScreenRight = 0.444f;
    internal const float ScreenBottom = 1.7496f;
    internal const float ScreenTop = 2.3576f;
    internal const float ScreenZ = 0.3834f;
    /// <summary>
    /// These are midpoints of the screen edges: (−0.164 + 0.444) / 2 = 0.14 and (1.7496 + 2.3576) /
    /// 2 = 2.0536.
    /// </summary>
    internal const float ScreenCentreX = 0.14000002f;
    internal const float ScreenCentreY = 2.0536f;
    /// <summary>
    /// The half width is BodyWidth / 2. Near equals ScreenZ, and Far lies 1.024 (0.8 × 1.28) beyond
    /// it.
    /// </summary>
    internal const float CrawlOutHalfWidth = 0.576f;
    internal const float CrawlOutNear = 0.3834f;
    internal const float CrawlOutFar = 1.4074f;
}
