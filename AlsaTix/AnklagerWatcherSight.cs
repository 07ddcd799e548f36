using System;

namespace AlsaTix;

internal static class AnklagerWatcherSight
{
    // Float tolerance on the cone edge; the narrow cone is 75 degrees, the wide glance 100.
    private const double CosineTolerance = 1E-06;

    /// <summary>
    /// These are angles measured from forward. 75 degrees either side makes a 150 degree cone. The
    /// glance's cosine is negative, so it reaches slightly behind the side.
    /// </summary>
    private static readonly double ConeCosine = Math.Cos(75.0 * Math.PI / 180.0);

    private static readonly double GlanceCosine = Math.Cos(100.0 * Math.PI / 180.0);

    // How far the judge perceives for a detection range of `detectionRange` against a target at
    // `witnessDistance`, stretched by a quarter.
    internal static float Range(float detectionRange, float witnessDistance) =>
        Math.Max(detectionRange, witnessDistance) * 1.25f;

    // The cone test: within range and within the cone around `forward` (only its XZ part counts;
    // the gaze is not pitched). A target close enough needs no cone.
    internal static bool InView(
        float dx, float dy, float dz, float forwardX, float forwardZ, float range, bool wide = false)
    {
        double distance = Math.Sqrt((double)dx * dx + (double)dy * dy + (double)dz * dz);
        if (distance > range)
        {
            return false;
        }

        // Within 7.239 m the target is always seen, even straight behind, as long as the range
        // allows it.
        if (distance <= 7.239f)
        {
            return true;
        }

        double facing = Math.Sqrt((double)forwardX * forwardX + (double)forwardZ * forwardZ);
        // A gaze with no horizontal part sees nothing beyond the close radius.
        if (facing <= 0)
        {
            return false;
        }

        // The divisor is the full 3D distance, so a target far above or below reads as further off
        // the cone.
        double cosine = ((double)forwardX * dx + (double)forwardZ * dz) / (facing * distance);
        return cosine >= (wide ? GlanceCosine : ConeCosine) - CosineTolerance;
    }

    // Looking at the eye: the aim within the narrow line tolerance of the aimer-to-eye direction.
    internal static bool LooksAt(float aimX, float aimY, float aimZ, float toEyeX, float toEyeY, float toEyeZ)
    {
        double magnitude = Math.Sqrt((double)aimX * aimX + (double)aimY * aimY + (double)aimZ * aimZ);
        double toEye = Math.Sqrt((double)toEyeX * toEyeX + (double)toEyeY * toEyeY + (double)toEyeZ * toEyeZ);
        if (magnitude <= 0 || toEye <= 0)
        {
            return false;
        }

        double dot = (double)aimX * toEyeX + (double)aimY * toEyeY + (double)aimZ * toEyeZ;
        // A cosine above 0.93 means the aim is within about 21.6 degrees of the eye. A zero vector
        // never counts.
        return dot / (magnitude * toEye) > 0.93f;
    }

    // Clear sight along a segment: each hit the caster lets through is stepped past by a sliver,
    // at most 32 times; any other hit blocks.
    internal static bool LineClear(IAnklagerWatcherLineCaster caster, float length)
    {
        float advanced = 0f;
        for (int guard = 0; guard < 32; guard++)
        {
            if (!caster.Nearest(advanced, length - advanced, out float nearest, out bool solid))
            {
                return true;
            }

            if (!solid)
            {
                return false;
            }

            // Stepping 0.01 past each let-through hit keeps the next cast from finding the same
            // surface again.
            advanced += nearest + 0.01f;
            if (advanced >= length)
            {
                return true;
            }
        }

        // Too many hits count as blocked.
        return false;
    }
}
