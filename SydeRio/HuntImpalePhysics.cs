namespace SydeRio;

/// <summary>
/// Pure physics of the impale: the blade-versus-player test, the fling and gentle-drop velocities
/// of a released body, and the life of a thrown corpse (how long it is followed, what its impacts
/// do). No UnityEngine here; the glue converts at the boundary.
/// </summary>
internal static class HuntImpalePhysics
{
    /// <summary>A hit point farther than this behind the Locust's own position does not count.</summary>
    internal const float BehindToleranceMeters = 0.5f;
    /// <summary>Share of the sampled socket velocity that bends the authored fling direction.</summary>
    internal const float SocketInheritance = 0.25f;
    /// <summary>Fastest fling, whatever the inputs.</summary>
    internal const float MaxReleaseSpeedMps = 20f;
    /// <summary>Socket speed needed before the socket alone gives the fling.</summary>
    internal const float MinSocketOnlySpeedMps = 1f;

    /// <summary>Share of the socket velocity a gently dropped body keeps.</summary>
    internal const float GentleDropCarry = 0.3f;
    internal const float GentleDropMaxHorizontalMps = 1.5f;
    internal const float GentleDropDownMps = 0.5f;
    internal const float GentleDropMaxDownMps = 3f;

    /// <summary>A thrown corpse is followed at most this long.</summary>
    internal const float MaxTrackSeconds = 6f;
    /// <summary>Below this speed the corpse counts as settling.</summary>
    internal const float SettleSpeedMps = 0.35f;
    /// <summary>Settling this long ends the tracking.</summary>
    internal const float SettleSeconds = 0.6f;
    /// <summary>Impact speed into the surface below which nothing happens.</summary>
    internal const float MinImpactSpeedMps = 2f;
    /// <summary>Impact speed into the surface that asks the host for a gib.</summary>
    internal const float GibImpactSpeedMps = 8f;
    /// <summary>Splatters per corpse; the last one disarms it.</summary>
    internal const int MaxSplatters = 3;
    /// <summary>Quiet time after a splatter, so one bounce does not splatter every frame.</summary>
    internal const float ImpactCooldownSeconds = 0.2f;
    internal const float MinSplatterScale = 0.5f;
    internal const float MaxSplatterScale = 1.2f;

    /// <summary>
    /// Blade segment (with its radius) against a player capsule: true when they touch. hitPoint is the
    /// contact point on the player's surface; distance is the axis-to-blade distance (smaller is a
    /// deeper hit). Points well behind the Locust are rejected.
    /// </summary>
    internal static bool TestBladeHit(HuntVec3 locustPos, HuntVec3 locustForward, HuntVec3 bladeBase, HuntVec3 bladeTip, float bladeRadius,
        HuntVec3 capsuleA, HuntVec3 capsuleB, float capsuleRadius, out HuntVec3 hitPoint, out float distance)
    {
        hitPoint = HuntVec3.Zero;
        distance = float.PositiveInfinity;
        if (!bladeBase.IsFinite || !bladeTip.IsFinite || !capsuleA.IsFinite || !capsuleB.IsFinite)
        {
            return false;
        }

        ClosestPoints(bladeBase, bladeTip, capsuleA, capsuleB, out HuntVec3 onBlade, out HuntVec3 onAxis);
        HuntVec3 gap = onBlade - onAxis;
        float d = gap.Magnitude;
        if (d > bladeRadius + capsuleRadius)
        {
            return false;
        }

        HuntVec3 contact = d > 1e-5f ? onAxis + gap * (System.Math.Min(capsuleRadius, d) / d) : onAxis;
        float fx = locustForward.X, fz = locustForward.Z;
        float fl = (float)System.Math.Sqrt(fx * fx + fz * fz);
        if (fl > 1e-4f)
        {
            float ahead = ((contact.X - locustPos.X) * fx + (contact.Z - locustPos.Z) * fz) / fl;
            if (ahead < -BehindToleranceMeters)
            {
                return false;
            }
        }

        hitPoint = contact;
        distance = d;
        return true;
    }

    /// <summary>
    /// Fling velocity: the authored tangent at the authored speed, bent by the sampled socket
    /// velocity when there is one (the speed stays the authored one), or the socket velocity alone
    /// when <paramref name="socketOnly"/> asks for it and the socket moved fast enough.
    /// </summary>
    internal static HuntVec3 ComputeReleaseVelocity(HuntVec3 tangentWorld, float releaseSpeedMps, HuntVec3 socketVelocity, bool hasSocketVelocity, bool socketOnly)
    {
        float speed = releaseSpeedMps > 0f ? System.Math.Min(releaseSpeedMps, MaxReleaseSpeedMps) : 0f;
        bool socketUsable = hasSocketVelocity && socketVelocity.IsFinite;
        if (socketOnly && socketUsable && socketVelocity.Magnitude >= MinSocketOnlySpeedMps)
        {
            return ClampLength(socketVelocity, MaxReleaseSpeedMps);
        }

        float tl = tangentWorld.IsFinite ? tangentWorld.Magnitude : 0f;
        if (tl < 1e-5f)
        {
            // No authored direction: the socket's own motion, or nothing.
            return socketUsable ? ClampLength(socketVelocity, MaxReleaseSpeedMps) : HuntVec3.Zero;
        }

        HuntVec3 authored = tangentWorld * (speed / tl);
        if (!socketUsable)
        {
            return authored;
        }

        HuntVec3 bent = authored + socketVelocity * SocketInheritance;
        float bl = bent.Magnitude;
        return bl < 1e-5f ? authored : bent * (speed / bl);
    }

    /// <summary>Small drop velocity for a body let go without a fling: a little of the socket's sideways motion and a slow fall.</summary>
    internal static HuntVec3 ComputeGentleDropVelocity(HuntVec3 socketVelocity, bool hasSocketVelocity)
    {
        if (!hasSocketVelocity || !socketVelocity.IsFinite)
        {
            return new HuntVec3(0f, -GentleDropDownMps, 0f);
        }

        HuntVec3 flat = ClampLength(new HuntVec3(socketVelocity.X * GentleDropCarry, 0f, socketVelocity.Z * GentleDropCarry), GentleDropMaxHorizontalMps);
        float down = System.Math.Min(socketVelocity.Y * GentleDropCarry, 0f) - GentleDropDownMps;
        down = System.Math.Max(down, -GentleDropMaxDownMps);
        return new HuntVec3(flat.X, down, flat.Z);
    }

    /// <summary>
    /// One tick of a thrown corpse: false ends the tracking (inactive, gibbed, disarmed, settled or
    /// followed too long); otherwise the clocks advance.
    /// </summary>
    internal static bool AdvanceThrownCorpse(ref HuntThrownCorpseState s, float dt, float speed, bool active, bool alreadyGibbed)
    {
        if (!active || alreadyGibbed || s.Disarmed)
        {
            return false;
        }

        if (!(dt > 0f))
        {
            dt = 0f;
        }

        s.ElapsedSeconds += dt;
        s.CooldownRemaining = System.Math.Max(0f, s.CooldownRemaining - dt);
        if (s.ElapsedSeconds > MaxTrackSeconds)
        {
            return false;
        }

        s.SettledSeconds = speed < SettleSpeedMps ? s.SettledSeconds + dt : 0f;
        return s.SettledSeconds < SettleSeconds;
    }

    /// <summary>
    /// What a corpse hitting a surface does: a splatter scaled by the speed into the surface (not
    /// during the cooldown, at most <see cref="MaxSplatters"/>), one gib request from the server on a
    /// hard enough hit, and disarming after the last splatter.
    /// </summary>
    internal static HuntCorpseImpactDecision EvaluateCorpseImpact(ref HuntThrownCorpseState s, HuntVec3 impactVelocity, HuntVec3 surfaceNormal, bool isServer, bool alreadyGibbed)
    {
        if (s.Disarmed || s.CooldownRemaining > 0f || !impactVelocity.IsFinite)
        {
            return default;
        }

        float nl = surfaceNormal.IsFinite ? surfaceNormal.Magnitude : 0f;
        float into = nl > 1e-5f ? -HuntVec3.Dot(impactVelocity, surfaceNormal) / nl : impactVelocity.Magnitude;
        if (into < MinImpactSpeedMps)
        {
            return default;
        }

        bool splatter = s.SplatterCount < MaxSplatters;
        float scale = 0f;
        if (splatter)
        {
            s.SplatterCount++;
            s.CooldownRemaining = ImpactCooldownSeconds;
            scale = System.Math.Clamp(MinSplatterScale + (into - MinImpactSpeedMps) / 10f, MinSplatterScale, MaxSplatterScale);
        }

        bool gib = isServer && !alreadyGibbed && !s.GibAttempted && into >= GibImpactSpeedMps;
        if (gib)
        {
            s.GibAttempted = true;
        }

        bool disarm = s.SplatterCount >= MaxSplatters;
        if (disarm)
        {
            s.Disarmed = true;
        }

        return new HuntCorpseImpactDecision(splatter, scale, gib, disarm);
    }

    private static HuntVec3 ClampLength(HuntVec3 v, float max)
    {
        float l = v.Magnitude;
        return l > max && l > 0f ? v * (max / l) : v;
    }

    /// <summary>Closest points between segments p1-q1 and p2-q2 (Ericson, Real-Time Collision Detection 5.1.9).</summary>
    private static void ClosestPoints(HuntVec3 p1, HuntVec3 q1, HuntVec3 p2, HuntVec3 q2, out HuntVec3 c1, out HuntVec3 c2)
    {
        HuntVec3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
        float a = HuntVec3.Dot(d1, d1), e = HuntVec3.Dot(d2, d2), f = HuntVec3.Dot(d2, r);
        float s, t;
        const float eps = 1e-8f;
        if (a <= eps && e <= eps)
        {
            c1 = p1; c2 = p2;
            return;
        }

        if (a <= eps)
        {
            s = 0f;
            t = System.Math.Clamp(f / e, 0f, 1f);
        }
        else
        {
            float c = HuntVec3.Dot(d1, r);
            if (e <= eps)
            {
                t = 0f;
                s = System.Math.Clamp(-c / a, 0f, 1f);
            }
            else
            {
                float b = HuntVec3.Dot(d1, d2);
                float denom = a * e - b * b;
                s = denom > eps ? System.Math.Clamp((b * f - c * e) / denom, 0f, 1f) : 0f;
                t = (b * s + f) / e;
                if (t < 0f)
                {
                    t = 0f;
                    s = System.Math.Clamp(-c / a, 0f, 1f);
                }
                else if (t > 1f)
                {
                    t = 1f;
                    s = System.Math.Clamp((b - c) / a, 0f, 1f);
                }
            }
        }

        c1 = p1 + d1 * s;
        c2 = p2 + d2 * t;
    }
}
