namespace SydeRio;

// Portable gait math for the hunt. Playback rate is moveSpeed / native speed, clamped;
// IsMoving is two-threshold movement-start/stop hysteresis, sitting still plays Idle.
// No UnityEngine here: the plugin layer supplies the actual locomotion speed and applies
// the result to the Animator.
internal static class HuntGait
{
    internal const float MinPlayback = 0.3f;
    internal const float MaxPlayback = 2.5f;

    private const float Fps = 60f;

    /// <summary>
    /// These arrays are returned to callers as shared instances. Writing into them changes every
    /// later call.
    /// </summary>
    private static readonly float[] NoSteps = System.Array.Empty<float>();
    // Footstep frames at 60 fps, turned into clip times in seconds.
    private static readonly float[] WalkSteps = Frames(40f, 80f, 120f, 160f, 200f, 240f, 280f, 320f);
    private static readonly float[] RunSteps = Frames(2f, 22f);
    private static readonly float[] CrouchWalkSteps = Frames(55f, 110f);
    internal static bool IsAttack(HuntClip clip)
    {
        // Jumpscare counts as an attack here so Choose passes it through in Catch, though it has
        // no catalog spec.
        return clip == HuntClip.ImpaleThrow || clip == HuntClip.ImpaleSlam || clip == HuntClip.ImpaleSweep || clip == HuntClip.CrouchStab || clip == HuntClip.Jumpscare;
    }

    // Animator state name for each hunt clip; null means "not a hunt state".
    internal static string StateName(HuntClip clip)
    {
        switch (clip)
        {
            case HuntClip.Idle: return "Idle";
            case HuntClip.Walk: return "Walk";
            case HuntClip.Run: return "Run";
            case HuntClip.CrouchIdle: return "CrouchIdle";
            case HuntClip.CrouchWalk: return "CrouchWalk";
            case HuntClip.Jumpscare: return "Jumpscare";
            case HuntClip.ImpaleThrow: return "ImpaleThrow";
            case HuntClip.ImpaleSlam: return "ImpaleSlam";
            case HuntClip.ImpaleSweep: return "ImpaleSweep";
            case HuntClip.CrouchStab: return "CrouchStab";
            default: return null;
        }
    }

    internal static HuntClip Choose(LocustState state, bool crouched, bool moving, bool stunned)
    {
        return Choose(state, crouched, moving, stunned, HuntClip.None);
    }

    // In Catch the given attack clip plays; without one the stance's default attack plays,
    // and a stun holds the idle pose.
    internal static HuntClip Choose(LocustState state, bool crouched, bool moving, bool stunned, HuntClip attackClip)
    {
        // Outside hunt states Choose returns None.
        if (!LocustStates.IsHunt(state))
        {
            return HuntClip.None;
        }

        if (state == LocustState.Catch)
        {
            if (stunned)
            {
                return crouched ? HuntClip.CrouchIdle : HuntClip.Idle;
            }

            if (IsAttack(attackClip))
            {
                return attackClip;
            }

            return crouched ? HuntClip.CrouchStab : HuntClip.ImpaleThrow;
        }

        if (stunned || !moving)
        {
            return crouched ? HuntClip.CrouchIdle : HuntClip.Idle;
        }

        if (crouched)
        {
            return HuntClip.CrouchWalk;
        }

        // Moving in Roam walks and moving in Chase runs.
        return state == LocustState.Chase ? HuntClip.Run : HuntClip.Walk;
    }

    // Two-threshold hysteresis, exclusive boundaries (equal holds the state).
    internal static bool UpdateMoving(bool wasMoving, float speed, in HuntBody body)
    {
        // At scale 1, movement starts above 0.35 and stops below 0.12. A speed of 0.2 holds
        // whichever state it was in.
        if (!wasMoving)
        {
            return speed > body.MoveStartSpeed;
        }

        return !(speed < body.MoveStopSpeed);
    }

    // 1 for attacks, idle, and an unknown clip: their authored speed is never remapped.
    internal static float PlaybackSpeed(HuntClip clip, float moveSpeed, in HuntBody body)
    {
        float native = body.NativeSpeed(clip);
        if (native <= 0f)
        {
            return 1f;
        }

        // A chase speed of 3.905 against the run speed 7.81 plays at 0.5. A speed of 30 clamps to
        // 2.5.
        return System.Math.Clamp(moveSpeed / native, MinPlayback, MaxPlayback);
    }

    // Clip lengths in seconds.
    internal static float ClipLength(HuntClip clip)
    {
        switch (clip)
        {
            // Attack lengths must match ClipSeconds in HuntAttackCatalog, and Jumpscare sets
            // HuntCatchRules.JumpscareSeconds.
            case HuntClip.Idle: return 10f;
            case HuntClip.Walk: return 5.3333335f;
            case HuntClip.Run: return 0.6666667f;
            case HuntClip.CrouchIdle: return 12.4f;
            case HuntClip.CrouchWalk: return 1.8333334f;
            case HuntClip.Jumpscare: return 1.7f;
            case HuntClip.ImpaleThrow: return 2.4f;
            case HuntClip.ImpaleSlam: return 2.4f;
            case HuntClip.ImpaleSweep: return 2.2f;
            case HuntClip.CrouchStab: return 1.8f;
            default: return 0f;
        }
    }

    // Locomotion footstep times within the clip. Idle, jumpscare, and attacks carry none.
    internal static float[] StepTimes(HuntClip clip)
    {
        switch (clip)
        {
            case HuntClip.Walk: return WalkSteps;
            case HuntClip.Run: return RunSteps;
            case HuntClip.CrouchWalk: return CrouchWalkSteps;
            default: return NoSteps;
        }
    }

    private static float[] Frames(params float[] frames)
    {
        float[] times = new float[frames.Length];
        for (int i = 0; i < frames.Length; i++)
        {
            times[i] = frames[i] / Fps;
        }

        return times;
    }
}
