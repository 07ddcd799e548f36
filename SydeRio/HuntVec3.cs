namespace SydeRio;

// Minimal portable vector for the hunt's direction and facing math, kept free of UnityEngine
// so the logic runs headless; the Unity boundary converts at the glue.
internal readonly struct HuntVec3
{
    internal static readonly HuntVec3 Zero = new HuntVec3(0f, 0f, 0f);

    internal readonly float X;
    internal readonly float Y;
    internal readonly float Z;

    internal HuntVec3(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    internal bool IsFinite => !float.IsNaN(X) && !float.IsInfinity(X) && !float.IsNaN(Y) && !float.IsInfinity(Y) && !float.IsNaN(Z) && !float.IsInfinity(Z);
    /// <summary>
    /// Lets callers compare lengths without a square root.
    /// </summary>
    internal float SqrMagnitude => X * X + Y * Y + Z * Z;
    /// <summary>
    /// A zero vector gives 0, so any division by this must check for it first.
    /// </summary>
    internal float Magnitude => (float)System.Math.Sqrt(SqrMagnitude);

    internal static float Dot(HuntVec3 a, HuntVec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    public static HuntVec3 operator +(HuntVec3 a, HuntVec3 b) => new HuntVec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static HuntVec3 operator -(HuntVec3 a, HuntVec3 b) => new HuntVec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    // Scale by a float.
    public static HuntVec3 operator *(HuntVec3 a, float s) => new HuntVec3(a.X * s, a.Y * s, a.Z * s);

    // Linear interpolation.
    internal static HuntVec3 Lerp(HuntVec3 a, HuntVec3 b, float t) => new HuntVec3(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);
}
