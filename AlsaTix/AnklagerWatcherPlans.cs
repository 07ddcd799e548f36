/*
 * Each plan class is a small state machine: called once per tick with the current view, the tick
 * length and the dice, it returns one AnklagerWatcherStep built from the Hold and Move factories,
 * and its own timers decide what comes next. Begin resets a plan's timers, and most plans run a
 * slice clock that raises EndSlice after 5 or 6 s until Begin is called again. AnklagerWatcherView
 * carries what the judge perceives, and its SoughtGoal switches from the last-known spot to Lead
 * once a blind teleport has happened. Visible acts such as Wander, Rebuke and Teleport are only
 * requested through the step's Act field.
 */
using System;

namespace AlsaTix;

// One moment of the judge: where to be, how to face, and what visible act, if any, to start.
internal struct AnklagerWatcherStep
{
    internal AnklagerWatcherGoal Goal;

    // Held this far from the goal; negative backs away.
    internal float Separation;

    internal float Tolerance;

    internal AnklagerWatcherPace Pace;

    // Share of the stage's walk speed, for the patrol that never runs.
    internal float SpeedShare;

    internal AnklagerWatcherFacing Facing;

    // Extra turn in degrees when holding still looking around.
    internal float TurnBy;

    internal AnklagerClip Clip;

    internal AnklagerWatcherAct Act;

    internal AnklagerTeleportMode TeleportMode;

    /// <summary>
    /// Raised by the sliced plans once their clock passes its limit; the stalk plan ORs it in, so a
    /// teleport step that already set it keeps it.
    /// </summary>
    internal bool EndSlice;

    /// <summary>
    /// Only the investigate plan sets this, once its look-around time has run out.
    /// </summary>
    internal bool Finished;

    /// <summary>
    /// Separation, Tolerance, SpeedShare and TurnBy stay zero, and Act and TeleportMode keep their
    /// defaults.
    /// </summary>
    internal static AnklagerWatcherStep Hold(
        AnklagerWatcherFacing facing, AnklagerClip clip = AnklagerClip.Locomotion) =>
        new() { Goal = AnklagerWatcherGoal.Hold, Facing = facing, Clip = clip };

    /// <summary>
    /// A moving step always faces Ahead with the locomotion clip; WatchShip and BackAway overwrite
    /// Facing afterwards.
    /// </summary>
    internal static AnklagerWatcherStep Move(
        AnklagerWatcherGoal goal, float tolerance, AnklagerWatcherPace pace,
        float speedShare, float separation = 0f) =>
        new()
        {
            Goal = goal,
            Separation = separation,
            Tolerance = tolerance,
            Pace = pace,
            SpeedShare = speedShare,
            Facing = AnklagerWatcherFacing.Ahead,
            Clip = AnklagerClip.Locomotion
        };

    // Looking around in place, now and then turning by up to 120 degrees either way.
    internal static AnklagerWatcherStep LookAround(
        IAnklagerWatcherDice dice, float dt, AnklagerClip clip)
    {
        AnklagerWatcherStep step = Hold(AnklagerWatcherFacing.LookAround, clip);
        // TurnBy is filled only on a step where the chance roll hits, so a turn is asked for on
        // single steps rather than held.
        if (AnklagerWatcherDice.Chance(dice, 0.02f, dt))
        {
            step.TurnBy = AnklagerWatcherDice.Range(dice, -120f, 120f);
        }

        return step;
    }

    // The ship rule: the judge never enters, so it holds outside and watches the accused.
    internal static AnklagerWatcherStep WatchShip(AnklagerWatcherPace pace)
    {
        // Goes for the accused at the pace given, with full speed share, counting 1.524 m as close
        // enough.
        AnklagerWatcherStep step = Move(
            AnklagerWatcherGoal.Subject,
            1.524f,
            pace,
            1f);
        step.Facing = AnklagerWatcherFacing.Subject;
        return step;
    }

    // Stepping out of the accused's personal space while keeping it in sight.
    internal static AnklagerWatcherStep BackAway(float tolerance, float speedShare, float separation)
    {
        AnklagerWatcherStep step = Move(
            AnklagerWatcherGoal.FollowSpot, tolerance, AnklagerWatcherPace.Peaceful, speedShare,
            separation);
        step.Facing = AnklagerWatcherFacing.SubjectWhileMoving;
        return step;
    }
}

// What the judge remembers of its quarry this moment, for a plan.
internal struct AnklagerWatcherView
{
    internal float Time;

    internal float Distance;

    internal bool Seeing;

    internal float LostSeconds;

    internal bool Watched;

    internal float LastKnownDistance;

    internal int BlindTeleports;

    internal float SinceTeleport;

    internal float LeadDistance;

    internal bool SubjectInShip;

    internal float PointDistance;

    internal bool PointUnreachable;

    internal bool CanTeleport;

    /// <summary>
    /// SoughtGoal and SoughtDistance must agree: after any blind teleport both point at Lead,
    /// before it both point at the last-known spot.
    /// </summary>
    internal readonly AnklagerWatcherGoal SoughtGoal => BlindTeleports > 0
            ? AnklagerWatcherGoal.Lead
            : AnklagerWatcherGoal.LastKnown;

    internal readonly float SoughtDistance => BlindTeleports > 0
            ? LeadDistance
            : LastKnownDistance;

    /// <summary>
    /// Uses this view's counts; for example, with 2 blind teleports and a 4 s base, the wait is
    /// over only once SinceTeleport exceeds 4 × 4 = 16 s.
    /// </summary>
    internal readonly bool BlindWaitOver(float lostSeconds) =>
        AnklagerWatcherMemory.BlindWaitOver(BlindTeleports, SinceTeleport, lostSeconds);
}

// Unseen backstage: resting where it last stood, and sometimes wandering off.
internal sealed class AnklagerWatcherDormantPlan
{
    private float _waitLeft;

    private bool _wandering;

    private float _wanderLeft;

    /// <summary>
    /// _wanderLeft is not reset here; it is set only when a wander starts.
    /// </summary>
    internal void Begin(IAnklagerWatcherDice dice)
    {
        _waitLeft = AnklagerWatcherDice.Range(dice, 3f, 6f);
        _wandering = false;
    }

    internal AnklagerWatcherStep Step(
        in AnklagerWatcherView view, float dt, IAnklagerWatcherDice dice)
    {
        if (_wandering)
        {
            _wanderLeft -= dt;
            // The wander ends as soon as the point is unreachable, within 0.9525 m, or 8 s have
            // passed, and then a fresh rest begins.
            if (!view.PointUnreachable
                && view.PointDistance > 0.9525f && _wanderLeft > 0f)
            {
                return AnklagerWatcherStep.Move(
                    AnklagerWatcherGoal.Point, 0.9525f,
                    AnklagerWatcherPace.Peaceful, 0.7f);
            }

            Begin(dice);
            return AnklagerWatcherStep.Hold(AnklagerWatcherFacing.Ahead);
        }

        _waitLeft -= dt;
        if (_waitLeft > 0f)
        {
            return AnklagerWatcherStep.Hold(AnklagerWatcherFacing.Ahead);
        }

        // A wander starts only when Next() returns below 0.35; otherwise the judge rests again for
        // a new 3–6 s.
        if (dice.Next() >= 0.35f)
        {
            Begin(dice);
            return AnklagerWatcherStep.Hold(AnklagerWatcherFacing.Ahead);
        }

        // This first wandering step only holds and raises the Wander act; the walk toward Point
        // starts on the next call.
        _wandering = true;
        _wanderLeft = 8f;
        AnklagerWatcherStep step = AnklagerWatcherStep.Hold(AnklagerWatcherFacing.Ahead);
        step.Act = AnklagerWatcherAct.Wander;
        return step;
    }
}

// Watching: follow at a distance while far or lost, back away while close, otherwise hold and
// watch with an occasional pause.
internal sealed class AnklagerWatcherObservePlan
{
    /// <summary>
    /// Counts up from Begin; both the 6 s slice end and _pauseUntil are measured on this clock.
    /// </summary>
    private float _sliceTime;

    private float _pauseUntil;

    internal void Begin()
    {
        _sliceTime = 0f;
        _pauseUntil = 0f;
    }

    internal AnklagerWatcherStep Step(
        in AnklagerWatcherView view, float dt, IAnklagerWatcherDice dice)
    {
        _sliceTime += dt;
        AnklagerWatcherStep step = Decide(view, dt, dice);
        // Since only Begin resets the clock, every step from 6 s on carries EndSlice.
        step.EndSlice = _sliceTime >= 6f;
        return step;
    }

    private AnklagerWatcherStep Decide(
        in AnklagerWatcherView view, float dt, IAnklagerWatcherDice dice)
    {
        if (_sliceTime < _pauseUntil)
        {
            return AnklagerWatcherStep.Hold(AnklagerWatcherFacing.Subject, AnklagerClip.Observe);
        }

        float distance = view.Distance;
        // A lost judge close by holds its ground; a far one walks back to its follow spot.
        if (distance > 24.765f
            || (distance > 15.24f && !view.Seeing))
        {
            // For example, at 20 m while unseen the judge walks back to its follow spot 17.145 m
            // out; at 20 m while seen it falls through and holds.
            return AnklagerWatcherStep.Move(
                AnklagerWatcherGoal.FollowSpot, 2.286f,
                AnklagerWatcherPace.Peaceful, 1f, 17.145f);
        }

        if (distance < 8.001f)
        {
            // Inside 8.001 m it backs off toward 12.3825 m at 0.8 of the walk speed.
            return AnklagerWatcherStep.BackAway(1.143f, 0.8f, 12.3825f);
        }

        if (AnklagerWatcherDice.Chance(dice, 0.006f, dt))
        {
            // A pause starts now and lasts 2 to 5 s of slice time, during which the first branch
            // holds with the observe clip.
            _pauseUntil = _sliceTime + AnklagerWatcherDice.Range(dice, 2f, 5f);
        }

        // The sine has a period of about 25.1 s and exceeds 0.35 for about 9.7 s of it, so the
        // observe clip shows for roughly that share of each cycle.
        bool looking = Math.Sin(view.Time * 0.25f) > 0.35f;
        return AnklagerWatcherStep.Hold(
            AnklagerWatcherFacing.Subject, looking ? AnklagerClip.Observe : AnklagerClip.Locomotion);
    }
}

// Suspicious: stiller than observing, with still spells spent staring. Keeps about 14 m: too
// close it backs away, lost it seeks the accused again.
internal sealed class AnklagerWatcherSuspiciousPlan
{
    private float _sliceTime;

    private float _stillUntil;

    internal void Begin(IAnklagerWatcherDice dice)
    {
        _sliceTime = 0f;
        // Every slice opens with a still spell of 1.5 to 3 s spent staring.
        _stillUntil = AnklagerWatcherDice.Range(dice, 1.5f, 3f);
    }

    internal AnklagerWatcherStep Step(
        in AnklagerWatcherView view, float dt, IAnklagerWatcherDice dice)
    {
        _sliceTime += dt;
        AnklagerWatcherStep step = Decide(view, dt, dice);
        step.EndSlice = _sliceTime >= 6f;
        return step;
    }

    private AnklagerWatcherStep Decide(
        in AnklagerWatcherView view, float dt, IAnklagerWatcherDice dice)
    {
        if (_sliceTime < _stillUntil)
        {
            return AnklagerWatcherStep.Hold(AnklagerWatcherFacing.Subject, AnklagerClip.Observe);
        }

        float distance = view.Distance;
        // Seen beyond 19.05 m it returns to the follow spot; unseen beyond 9.525 m it walks to the
        // sought goal. An unseen judge at, say, 9.3 m matches neither and stays put.
        if (distance > 19.050001f
            || (!view.Seeing && distance > 9.525001f))
        {
            return AnklagerWatcherStep.Move(
                view.Seeing ? AnklagerWatcherGoal.FollowSpot : view.SoughtGoal,
                1.905f, AnklagerWatcherPace.Stalking, 0.8f,
                14.2875f);
        }

        if (distance < 9.144f)
        {
            // Backing away here runs at full share, faster than the observe plan's 0.8.
            return AnklagerWatcherStep.BackAway(1.143f, 1f, 12.3825f);
        }

        if (AnklagerWatcherDice.Chance(dice, 0.01f, dt))
        {
            _stillUntil = _sliceTime + AnklagerWatcherDice.Range(dice, 1.5f, 3.5f);
        }

        // An ordinary hold keeps the default locomotion clip rather than the staring one.
        return AnklagerWatcherStep.Hold(AnklagerWatcherFacing.Subject);
    }
}

// Investigating: walk to the point, then look around a spell.
internal sealed class AnklagerWatcherInvestigatePlan
{
    private float _elapsed;

    private float _lookLeft;

    private bool _looking;

    /// <summary>
    /// _lookLeft is not reset here; it is set when the look-around begins.
    /// </summary>
    internal void Begin()
    {
        _elapsed = 0f;
        _looking = false;
    }

    internal AnklagerWatcherStep Step(
        in AnklagerWatcherView view, float dt, IAnklagerWatcherDice dice)
    {
        if (!_looking)
        {
            _elapsed += dt;
            // The walk ends at whichever comes first: the point is unreachable, within 2.286 m, or
            // 12 s have passed.
            if (!view.PointUnreachable
                && view.PointDistance > 2.286f
                && _elapsed < 12f)
            {
                return AnklagerWatcherStep.Move(
                    AnklagerWatcherGoal.Point, 2.286f,
                    AnklagerWatcherPace.Stalking, 1f);
            }

            // The switch happens within the same call, so this call already looks around and
            // counts down.
            _looking = true;
            _lookLeft = 3f;
        }

        _lookLeft -= dt;
        AnklagerWatcherStep step = AnklagerWatcherStep.LookAround(dice, dt, AnklagerClip.Observe);
        // Once looking has lasted 3 s, Finished stays true on every later call, since _lookLeft
        // only keeps falling.
        step.Finished = _lookLeft <= 0f;
        return step;
    }
}

// Wearing the target down: approaches with pauses, stares while watched, rebukes up close. Lost,
// it walks to where it seeks the target and looks around; lost long enough, it teleports.
internal sealed class AnklagerWatcherStalkPlan
{
    private float _sliceTime;

    private float _pauseUntil;

    /// <summary>
    /// Slice time after which the next pause may start; pauses are only scheduled on the long
    /// approach beyond 12.3825 m.
    /// </summary>
    private float _nextPause;

    private float _searchLeft;

    private bool _searching;

    internal void Begin(IAnklagerWatcherDice dice)
    {
        _sliceTime = 0f;
        _pauseUntil = 0f;
        _nextPause = AnklagerWatcherDice.Range(dice, 4f, 7f);
        _searching = false;
    }

    internal AnklagerWatcherStep Step(
        in AnklagerWatcherView view, float dt, IAnklagerWatcherDice dice)
    {
        _sliceTime += dt;
        // Once searching, every step is a look-around until Begin clears the flag; only EndSlice
        // changes, once _searchLeft runs out.
        if (_searching)
        {
            _searchLeft -= dt;
            AnklagerWatcherStep search = AnklagerWatcherStep.LookAround(dice, dt, AnklagerClip.Locomotion);
            search.EndSlice = _searchLeft <= 0f;
            return search;
        }

        AnklagerWatcherStep step = Decide(view, dice);
        // OR keeps a teleport step's own EndSlice.
        step.EndSlice |= _sliceTime >= 5f;
        return step;
    }

    private AnklagerWatcherStep Decide(in AnklagerWatcherView view, IAnklagerWatcherDice dice)
    {
        float distance = view.Distance;
        if (view.Seeing)
        {
            // Seen and watched within 17.145 m it always stares, so a rebuke only comes when the
            // accused is not looking and is within 5.715 m.
            if (_sliceTime < _pauseUntil
                || (view.Watched && distance < 17.145f))
            {
                return AnklagerWatcherStep.Hold(AnklagerWatcherFacing.Subject, AnklagerClip.Stare);
            }

            // For example, seen and unwatched at 20 m it approaches at full share; at 10 m it
            // creeps at 0.6; at 5 m it rebukes.
            if (distance > 12.3825f)
            {
                if (_sliceTime > _nextPause)
                {
                    _pauseUntil = _sliceTime + AnklagerWatcherDice.Range(dice, 1.2f, 2.5f);
                    _nextPause = _sliceTime
                        + AnklagerWatcherDice.Range(dice, 5f, 8f);
                }

                return AnklagerWatcherStep.Move(
                    AnklagerWatcherGoal.Subject, 5.715f,
                    AnklagerWatcherPace.Stalking, 1f);
            }

            if (distance > 5.715f)
            {
                return AnklagerWatcherStep.Move(
                    AnklagerWatcherGoal.Subject, 4.953f,
                    AnklagerWatcherPace.Stalking, 0.6f);
            }

            AnklagerWatcherStep rebuke = AnklagerWatcherStep.Hold(AnklagerWatcherFacing.Subject);
            rebuke.Act = AnklagerWatcherAct.Rebuke;
            return rebuke;
        }

        if (view.SubjectInShip)
        {
            return AnklagerWatcherStep.WatchShip(AnklagerWatcherPace.Stalking);
        }

        // With one blind teleport already made, the base of 25 s doubles, so the next needs more
        // than 50 s since the last teleport.
        if (view.LostSeconds > 25f
            && view.BlindWaitOver(25f) && view.CanTeleport)
        {
            // It disappears while standing still and reappears out of sight.
            return new AnklagerWatcherStep
            {
                Goal = AnklagerWatcherGoal.Hold,
                Facing = AnklagerWatcherFacing.Ahead,
                Clip = AnklagerClip.Locomotion,
                Act = AnklagerWatcherAct.Teleport,
                TeleportMode = AnklagerTeleportMode.Concealed,
                EndSlice = true
            };
        }

        if (view.SoughtDistance <= 1.524f)
        {
            // Reaching the sought spot starts a 2.5 s search; this step itself just holds and
            // looks around.
            _searching = true;
            _searchLeft = 2.5f;
            return AnklagerWatcherStep.Hold(AnklagerWatcherFacing.LookAround);
        }

        return AnklagerWatcherStep.Move(
            view.SoughtGoal, 1.524f, AnklagerWatcherPace.Stalking, 1f);
    }
}

// Hunting: committed run at the target, brief sweeps at the last-known spot.
internal sealed class AnklagerWatcherPursuePlan
{
    private float _sliceTime;

    private float _searchLeft;

    internal void Begin()
    {
        _sliceTime = 0f;
        _searchLeft = 0f;
    }

    internal AnklagerWatcherStep Step(
        in AnklagerWatcherView view, float dt, IAnklagerWatcherDice dice)
    {
        _sliceTime += dt;
        AnklagerWatcherStep step;
        // The search set by Pursue runs for 1 s before pursuit resumes.
        if (_searchLeft > 0f)
        {
            _searchLeft -= dt;
            step = AnklagerWatcherStep.LookAround(dice, dt, AnklagerClip.Locomotion);
        }
        else if (view.SubjectInShip)
        {
            step = AnklagerWatcherStep.WatchShip(AnklagerWatcherPace.Enraged);
        }
        else
        {
            step = Pursue(view);
            // The teleport rides on the moving step, so the goal is kept; seen, it aims Behind the
            // target, otherwise Concealed.
            if (view.CanTeleport && TeleportDue(view))
            {
                step.Act = AnklagerWatcherAct.Teleport;
                step.TeleportMode = view.Seeing ? AnklagerTeleportMode.Behind : AnklagerTeleportMode.Concealed;
            }
        }

        // Unlike the stalk plan, a teleport here does not itself end the slice.
        step.EndSlice = _sliceTime >= 5f;
        return step;
    }

    private static bool TeleportDue(in AnklagerWatcherView view)
    {
        if (view.Seeing)
        {
            return view.Distance > 28.575f;
        }

        // Lost, the wait doubles per blind teleport: with none it may go at once; after one it
        // needs more than 8 s since the last teleport, after two more than 16 s.
        return (view.Distance > 28.575f || view.LostSeconds > 4f)
            && view.BlindWaitOver(4f);
    }

    private AnklagerWatcherStep Pursue(in AnklagerWatcherView view)
    {
        if (view.Seeing)
        {
            return AnklagerWatcherStep.Move(
                AnklagerWatcherGoal.Subject, 4.191f,
                AnklagerWatcherPace.Enraged, 1f);
        }

        if (view.SoughtDistance <= 1.524f)
        {
            // A short 1 s sweep, then the step after it pursues again.
            _searchLeft = 1f;
            return AnklagerWatcherStep.Hold(AnklagerWatcherFacing.LookAround);
        }

        return AnklagerWatcherStep.Move(
            view.SoughtGoal, 1.524f,
            AnklagerWatcherPace.Enraged, 1f);
    }
}
