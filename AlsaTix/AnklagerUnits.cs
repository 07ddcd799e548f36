/*
 * Converts source distance units to metres at 0.01905 m per unit.
 */
namespace AlsaTix;

internal static class AnklagerUnits
{
    internal const float MetresPerUnit = 0.01905f;

    internal static float Metres(float units) => units * MetresPerUnit;
}
