namespace SydeRio;

/// <summary>
/// Can the Locust's head see an eye point, occlusion aside (the caller line-casts). A point within
/// the capture range counts from any direction (proximity awareness); beyond it, the point must lie
/// within <see cref="HalfConeDegrees"/> of the horizontal forward and within <see cref="MaxRange"/>.
/// </summary>
internal static class HuntSight
{
    /// <summary>Half-angle of the view cone, measured on the ground plane.</summary>
    internal const float HalfConeDegrees = 60f;
    /// <summary>Farthest sighting in metres.</summary>
    internal const float MaxRange = 40f;

    internal static bool InView(float headX, float headY, float headZ, float fwdX, float fwdZ, float eyeX, float eyeY, float eyeZ, float captureRange, out float distance)
    {
        float dx = eyeX - headX, dy = eyeY - headY, dz = eyeZ - headZ;
        distance = (float)System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
        if (float.IsNaN(distance))
        {
            return false;
        }

        if (distance <= captureRange)
        {
            return true;
        }

        if (distance > MaxRange)
        {
            return false;
        }

        float flat = (float)System.Math.Sqrt(dx * dx + dz * dz);
        float fwdLength = (float)System.Math.Sqrt(fwdX * fwdX + fwdZ * fwdZ);
        // Straight above or below the head, or no usable forward: no cone to test against.
        if (flat < 1e-4f || fwdLength < 1e-4f)
        {
            return false;
        }

        float cos = (dx * fwdX + dz * fwdZ) / (flat * fwdLength);
        return cos >= (float)System.Math.Cos(HalfConeDegrees * System.Math.PI / 180.0);
    }
}
