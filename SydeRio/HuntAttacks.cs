/*
 * Holds the attack data and the attack choice. HuntAttackSpec is a read-only record of one
 * attack's animation, needle and socket bindings, timings and release numbers. HuntAttackCatalog
 * holds four authored specs and picks a kind with Select, which HuntAttackStateMachine.Begin then
 * resolves to a spec through GetOrFallback. Timings are frame numbers divided by 60, except clip
 * length, which is given in seconds.
 */
namespace SydeRio;

internal readonly struct HuntAttackSpec
{
    internal HuntAttackSpec(
        HuntAttackKind kind,
        HuntClip clip,
        string stateName,
        bool usesLeftNeedle,
        string needleBoneName,
        string socketBoneName,
        string socketPath,
        bool isCrouched,
        float activeHitStartSeconds,
        float activeHitEndSeconds,
        float releaseSeconds,
        float clipSeconds,
        float releaseTangentLocalX,
        float releaseTangentLocalY,
        float releaseTangentLocalZ,
        float releaseSpeedMps,
        float maxHeightMeters)
    {
        Kind = kind;
        Clip = clip;
        StateName = stateName;
        UsesLeftNeedle = usesLeftNeedle;
        NeedleBoneName = needleBoneName;
        SocketBoneName = socketBoneName;
        SocketPath = socketPath;
        IsCrouched = isCrouched;
        ActiveHitStartSeconds = activeHitStartSeconds;
        ActiveHitEndSeconds = activeHitEndSeconds;
        ReleaseSeconds = releaseSeconds;
        ClipSeconds = clipSeconds;
        ReleaseTangentLocalX = releaseTangentLocalX;
        ReleaseTangentLocalY = releaseTangentLocalY;
        ReleaseTangentLocalZ = releaseTangentLocalZ;
        ReleaseSpeedMps = releaseSpeedMps;
        MaxHeightMeters = maxHeightMeters;
    }

    internal readonly HuntAttackKind Kind;
    internal readonly HuntClip Clip;
    internal readonly string StateName;
    internal readonly bool UsesLeftNeedle;
    internal readonly string NeedleBoneName;
    internal readonly string SocketBoneName;
    internal readonly string SocketPath;
    internal readonly bool IsCrouched;
    /// <summary>
    /// These four times drive HuntAttackStateMachine.Step. The hit window runs from start to end,
    /// both ends inclusive. Reaching ReleaseSeconds while a victim is pinned fires ReleaseFling.
    /// Reaching ClipSeconds ends the attack with FinishKill or FinishWhiff.
    /// </summary>
    internal readonly float ActiveHitStartSeconds;
    internal readonly float ActiveHitEndSeconds;
    internal readonly float ReleaseSeconds;
    internal readonly float ClipSeconds;
    internal readonly float ReleaseTangentLocalX;
    internal readonly float ReleaseTangentLocalY;
    internal readonly float ReleaseTangentLocalZ;
    internal readonly float ReleaseSpeedMps;
    internal readonly float MaxHeightMeters;
}

// Authored attack bindings: timings, needle bones and release data per attack.
internal static class HuntAttackCatalog
{
    /// <summary>
    /// Authored frame numbers divide by this to give seconds; for example, frame 15 of ImpaleThrow
    /// is 0.25 s.
    /// </summary>
    internal const float Fps = 60f;
    internal const float NeedleBladeLocalLength = 1.0668f;
    internal const float SocketLocalY = 0.6934f;
    internal const float CrouchCeilingLimitMeters = 2.04f;

    internal const string RightNeedleBoneName = "Needle.R";
    internal const string LeftNeedleBoneName = "Needle.L";
    internal const string RightSocketBoneName = "ImpaleSocket";
    internal const string LeftSocketBoneName = "ImpaleSocket.L";
    // Transform paths from the prefab root to each impale socket.
    internal const string RightSocketPath =
        "VisualRoot/Locust_Rig/Locust/Root/SMILE/LowerTorso/MiddleTorso/UpperTorso/" +
        "UpperArm.R/LowerArm.R/Needle.R/ImpaleSocket";
    internal const string LeftSocketPath =
        "VisualRoot/Locust_Rig/Locust/Root/SMILE/LowerTorso/MiddleTorso/UpperTorso/" +
        "UpperArm.L/LowerArm.L/Needle.L/ImpaleSocket.L";

    /// <summary>
    /// Begin uses this to decide whether to record the last standing attack, and Select uses it to
    /// decide whether to exclude one. None and CrouchStab return false.
    /// </summary>
    internal static bool IsStanding(HuntAttackKind kind)
    {
        return kind == HuntAttackKind.ImpaleThrow ||
               kind == HuntAttackKind.ImpaleSlam ||
               kind == HuntAttackKind.ImpaleSweep;
    }

    /// <summary>
    /// None or any other unlisted kind yields false and a default spec.
    /// </summary>
    internal static bool TryGet(HuntAttackKind kind, out HuntAttackSpec spec)
    {
        switch (kind)
        {
            case HuntAttackKind.ImpaleThrow: spec = ImpaleThrow; return true;
            case HuntAttackKind.ImpaleSlam: spec = ImpaleSlam; return true;
            case HuntAttackKind.ImpaleSweep: spec = ImpaleSweep; return true;
            case HuntAttackKind.CrouchStab: spec = CrouchStab; return true;
            default:
                spec = default;
                return false;
        }
    }

    // An unknown kind falls back to the default attack for the current stance.
    internal static HuntAttackSpec GetOrFallback(HuntAttackKind kind, bool crouched)
    {
        if (TryGet(kind, out HuntAttackSpec spec))
        {
            return spec;
        }

        // None, or any kind TryGet rejects, gets the stance's default: CrouchStab when crouched,
        // ImpaleThrow when standing.
        return crouched ? CrouchStab : ImpaleThrow;
    }

    internal static HuntClip ClipFor(HuntAttackKind kind, bool crouched)
    {
        return GetOrFallback(kind, crouched).Clip;
    }

    // Crouch -> stab; standing picks among the three without repeating the last
    // one back-to-back. nextInt(bound) returns 0..bound-1; when the last attack was not a
    // standing one bound is 3, otherwise 2 over the ordered remainder.
    internal static HuntAttackKind Select(bool crouched, HuntAttackKind lastStanding, System.Func<int, int> nextInt)
    {
        if (crouched)
        {
            return HuntAttackKind.CrouchStab;
        }

        bool lastWasStanding = IsStanding(lastStanding);
        // After a standing attack only two kinds remain eligible, so the pick is drawn from 0..1;
        // otherwise it is drawn from 0..2.
        int bound = lastWasStanding ? StandingAttacks.Length - 1 : StandingAttacks.Length;
        // With no random source, the first eligible kind in StandingAttacks order wins.
        int pick = nextInt == null ? 0 : nextInt(bound);
        // Out-of-range results are folded back into range: a negative pick becomes 0, and with
        // bound 2 a pick of 5 becomes 1.
        if (pick < 0)
        {
            pick = 0;
        }
        else if (pick >= bound)
        {
            pick %= bound;
        }

        int seen = 0;
        for (int i = 0; i < StandingAttacks.Length; i++)
        {
            HuntAttackKind candidate = StandingAttacks[i];
            // The last attack is skipped without counting, so seen indexes only the eligible
            // kinds. With last = ImpaleSlam and pick = 1, Throw takes seen 0 and Sweep is
            // returned.
            if (lastWasStanding && candidate == lastStanding)
            {
                continue;
            }

            if (seen == pick)
            {
                return candidate;
            }

            seen++;
        }

        return HuntAttackKind.ImpaleThrow;
    }

    /// <summary>
    /// Hit window 15/60 = 0.25 s to 27/60 = 0.45 s, release at 107/60 ≈ 1.78 s, and the clip ends
    /// at 2.4 s.
    /// </summary>
    internal static readonly HuntAttackSpec ImpaleThrow = new HuntAttackSpec(
        HuntAttackKind.ImpaleThrow, HuntClip.ImpaleThrow, "ImpaleThrow", false,
        RightNeedleBoneName, RightSocketBoneName, RightSocketPath, false,
        15f / Fps, 27f / Fps, 107f / Fps, 2.4f,
        releaseTangentLocalX: -0.9270f, releaseTangentLocalY: -0.2650f, releaseTangentLocalZ: 0.2650f,
        releaseSpeedMps: 15.463f, maxHeightMeters: 3.471f);

    /// <summary>
    /// The only spec that uses the left needle bone and left impale socket.
    /// </summary>
    internal static readonly HuntAttackSpec ImpaleSlam = new HuntAttackSpec(
        HuntAttackKind.ImpaleSlam, HuntClip.ImpaleSlam, "ImpaleSlam", true,
        LeftNeedleBoneName, LeftSocketBoneName, LeftSocketPath, false,
        21f / Fps, 33f / Fps, 93f / Fps, 2.4f,
        releaseTangentLocalX: 0.0610f, releaseTangentLocalY: -0.8100f, releaseTangentLocalZ: 0.5830f,
        releaseSpeedMps: 16.754f, maxHeightMeters: 3.472f);

    /// <summary>
    /// Release at 54/60 = 0.9 s comes just after the hit window closes at 51/60 = 0.85 s.
    /// </summary>
    internal static readonly HuntAttackSpec ImpaleSweep = new HuntAttackSpec(
        HuntAttackKind.ImpaleSweep, HuntClip.ImpaleSweep, "ImpaleSweep", false,
        RightNeedleBoneName, RightSocketBoneName, RightSocketPath, false,
        21f / Fps, 51f / Fps, 54f / Fps, 2.2f,
        releaseTangentLocalX: -0.9750f, releaseTangentLocalY: -0.1710f, releaseTangentLocalZ: 0.1430f,
        releaseSpeedMps: 15.456f, maxHeightMeters: 3.472f);

    /// <summary>
    /// The only spec with IsCrouched true, and the one Select returns whenever the caller is
    /// crouched.
    /// </summary>
    internal static readonly HuntAttackSpec CrouchStab = new HuntAttackSpec(
        HuntAttackKind.CrouchStab, HuntClip.CrouchStab, "CrouchStab", false,
        RightNeedleBoneName, RightSocketBoneName, RightSocketPath, true,
        17f / Fps, 31f / Fps, 53f / Fps, 1.8f,
        releaseTangentLocalX: -0.9660f, releaseTangentLocalY: -0.1710f, releaseTangentLocalZ: 0.1930f,
        releaseSpeedMps: 15.702f, maxHeightMeters: 1.955f);

    internal static readonly HuntAttackSpec[] All =
    {
        ImpaleThrow,
        ImpaleSlam,
        ImpaleSweep,
        CrouchStab,
    };

    /// <summary>
    /// Select counts through this array in order, so reordering it changes which kind each pick
    /// returns. IsStanding must list the same three kinds.
    /// </summary>
    private static readonly HuntAttackKind[] StandingAttacks =
    {
        HuntAttackKind.ImpaleThrow,
        HuntAttackKind.ImpaleSlam,
        HuntAttackKind.ImpaleSweep,
    };
}
