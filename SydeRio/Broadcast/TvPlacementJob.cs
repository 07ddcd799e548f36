using System;
using System.Collections.Generic;
using System.Diagnostics;
using ZENRIRIXCompany.Facility.Interior.Placement;
using DunGen;
using GameNetcodeStuff;
using UnityEngine;

namespace SydeRio.Broadcast;

internal readonly struct TvLadderStep
{
    public TvLadderStep(float minEntranceDistance, float minPlayerDistance, float ring)
    {
        MinEntranceDistance = minEntranceDistance;
        MinPlayerDistance = minPlayerDistance;
        Ring = ring;
    }

    /// <summary>Path distance from the main entrance, metres.</summary>
    public readonly float MinEntranceDistance;

    /// <summary>Straight-line distance from every living player, metres.</summary>
    public readonly float MinPlayerDistance;

    /// <summary>Open ring demanded around the body, metres.</summary>
    public readonly float Ring;
}

/// <summary>
/// One attempt to place the locust TVs: a budgeted walk of the interior
/// placement service over a ladder of relaxing thresholds, with the job's own
/// checks run on every offered pose and a reservation held for each accepted one.
/// </summary>
internal sealed class TvPlacementJob : IDisposable
{
    internal TvPlacementJob(Vector3 spawnPosition, bool fromPick, int targetCount)
    {
        LocustConfig config = Plugin.ModConfig;
        // Counts below 1 become 1 and counts above 6 become 6.
        _targetCount = Mathf.Clamp(targetCount, 1, BroadcastSettings.MaxTvSlots);
        // A pick never prefers a tile.
        Tile preferred = fromPick ? null : FindTile(spawnPosition);
        string coords = FormattableString.Invariant(
            $"({spawnPosition.x:0.0}, {spawnPosition.y:0.0}, {spawnPosition.z:0.0})");
        _origin = fromPick
            ? "pick at " + coords + ": no preferred tile"
            : "spawn " + coords + " in '" + (preferred != null ? preferred.name : "no tile") + "'";
        _ladder = TvPlacementRules.Ladder(
            config.MinEntranceDistance.Value,
            config.MinPlayerDistance.Value,
            config.ClearRadius.Value);
        _request = new InteriorPlacementRequest
        {
            Role = InteriorPlacementRole.RoomScreen,
            Footprint = FixtureFootprint.FreeStanding(BodySize.x, BodySize.y, BodySize.z),
            AllowEntranceRoom = false,
            JudgeTileByFloor = true,
            PreferredTile = preferred,
            ExcludedTiles = _excluded,
            DebugLabel = Label,
        };
        // This shares the Tick's stopwatch, so the service's yields and the loop in Advance spend
        // one common budget.
        _shouldYield = delegate { return _frame.Elapsed.TotalMilliseconds >= FrameBudgetMs; };
        // A walk that finds nothing leaves _plan null, which Advance treats as this ladder step
        // being exhausted.
        _onPlan = delegate(bool found, InteriorPlacementPlan plan) { _plan = found ? plan : null; };
        var minEntrance = new string[_ladder.Length];
        var minPlayer = new string[_ladder.Length];
        var ring = new string[_ladder.Length];
        // The ladder text is built once here for the give-up summary.
        for (int i = 0; i < _ladder.Length; i++)
        {
            minEntrance[i] = FormattableString.Invariant($"{_ladder[i].MinEntranceDistance:0.#}");
            minPlayer[i] = FormattableString.Invariant($"{_ladder[i].MinPlayerDistance:0.#}");
            ring[i] = FormattableString.Invariant($"{_ladder[i].Ring:0.00}");
        }
        _ladderText = FormattableString.Invariant(
            $"ladder entrance >= {string.Join("/", minEntrance)} m, players >= {string.Join("/", minPlayer)} m, ring {string.Join("/", ring)} m");
    }

    private const string Label = "LocustTV";
    private const float PlayerEyeHeight = 2.36f;
    private const float DoorwayInset = 1f;
    /// <summary>Clearance above the seat where the probes start, metres.</summary>
    private const float FloorGap = 0.05f;
    /// <summary>The upper edge of the open ring above the seat, metres.</summary>
    internal const float RingTop = 3f;
    /// <summary>Thickness of the overhead probe's slab, metres.</summary>
    private const float ProbeSlab = 0.05f;
    /// <summary>Per-Tick budget spent inside the budgeted build, milliseconds.</summary>
    private const double FrameBudgetMs = 3.0;
    private const int AllLayers = ~0;
    private static readonly Vector3 BodyCentre = new Vector3(TvGeometry.BodyCentreX, TvGeometry.BodyCentreY, TvGeometry.BodyCentreZ);
    private static readonly Vector3 BodySize = new Vector3(TvGeometry.BodyWidth, TvGeometry.BodyHeight, TvGeometry.BodyDepth);
    /// <summary>
    /// These are in the body's local space: a centre at (0.14, 2.0536) and four corners 0.304 m off
    /// it, a square 0.608 m on a side.
    /// </summary>
    private static readonly Vector3[] ScreenPoints =
    {
        new Vector3(TvGeometry.ScreenCentreX, TvGeometry.ScreenCentreY, TvGeometry.ScreenZ),
        new Vector3(TvGeometry.ScreenLeft, TvGeometry.ScreenBottom, TvGeometry.ScreenZ),
        new Vector3(TvGeometry.ScreenRight, TvGeometry.ScreenBottom, TvGeometry.ScreenZ),
        new Vector3(TvGeometry.ScreenLeft, TvGeometry.ScreenTop, TvGeometry.ScreenZ),
        new Vector3(TvGeometry.ScreenRight, TvGeometry.ScreenTop, TvGeometry.ScreenZ),
    };
    /// <summary>Free height required above the seat, metres.</summary>
    private static readonly float RequiredHeadroom = TvPlacementRules.RequiredHeadroom(LocustDimensions.CrawlOutTop);
    private const int MapHazardsMask = 1 << 21;
    /// <summary>
    /// The single slot is enough because the probes only need to know whether anything overlaps,
    /// plus one collider to name.
    /// </summary>
    private static readonly Collider[] Hits = new Collider[1];
    /// <summary>
    /// A shared buffer that is cleared after each use.
    /// </summary>
    private static readonly List<Component> Components = new List<Component>();

    /// <summary>
    /// This is the same list the request holds as ExcludedTiles, so it is only ever cleared and
    /// refilled in place; swapping in a new list would leave the service reading a stale one.
    /// </summary>
    private readonly List<Tile> _excluded = new List<Tile>();
    private readonly int _targetCount;
    private readonly string _origin;
    private readonly TvLadderStep[] _ladder;
    private readonly InteriorPlacementRequest _request;
    private readonly Func<bool> _shouldYield;
    private readonly Action<bool, InteriorPlacementPlan> _onPlan;
    private readonly string _ladderText;
    private readonly Stopwatch _frame = new Stopwatch();
    /// <summary>
    /// Indexed by (int)verdict, so it must stay larger than the highest verdict value.
    /// </summary>
    private readonly int[] _rejects = new int[8];
    private readonly HashSet<Tile> _offered = new HashSet<Tile>();
    private readonly HashSet<Tile> _ceilingOnly = new HashSet<Tile>();
    private readonly HashSet<Tile> _passed = new HashSet<Tile>();
    private readonly List<TvPose> _placedPoses = new List<TvPose>();
    private readonly List<Tile> _placedTiles = new List<Tile>();
    private readonly List<FixtureReservationHandle> _reservations = new List<FixtureReservationHandle>();
    private readonly List<string> _accepted = new List<string>();
    private readonly List<KeyValuePair<Tile, TvSpotVerdict>> _rejected = new List<KeyValuePair<Tile, TvSpotVerdict>>();
    private TvPlacementStatus _status;
    private System.Collections.IEnumerator _build;
    private InteriorPlacementPlan _plan;
    private bool _sweeping;
    /// <summary>
    /// NaN marks a job that has not run; the first Tick stamps its own time here.
    /// </summary>
    private double _startedAt = double.NaN;
    private double _retryAt;
    private int _step;
    private int _stepsLogged;
    private int _sweeps;
    private int _sweepOffers;
    private int _sweepPlayerRejects;
    private int _plans;
    private int _conflicts;
    private double _worstMs;
    private bool _deadline;
    private string _cause;
    private string _lastReject;

    /// <summary>Where the TVs were placed, in placement order, capped at the target.</summary>
    internal IReadOnlyList<TvPose> Poses { get { return _placedPoses; } }

    internal string Summary
    {
        get
        {
            string ceiling = FormattableString.Invariant(
                $"ceiling rule (headroom {RequiredHeadroom:0.00} m): tiles offered {_offered.Count}, passed all but it {_ceilingOnly.Count}, passed with it {_passed.Count}, TVs placed {_placedPoses.Count}/{_targetCount}");
            string effort = FormattableString.Invariant(
                $"plans {_plans}, sweeps {_sweeps}, worst single Tick {_worstMs:0.00} ms");
            if (_status == TvPlacementStatus.Placed)
            {
                return _origin + "; placed " + _placedPoses.Count + "/" + _targetCount + " TV(s) ["
                    + string.Join(" | ", _accepted) + "]; own checks rejected before them: "
                    + TvPlacementRules.RejectList(_rejects, _conflicts) + "; " + ceiling + "; " + effort;
            }
            string reason = TvPlacementRules.GiveUpReason(
                _deadline, _sweeps, _offered.Count, _rejects, _conflicts, _lastReject);
            return _origin + "; gave up: " + (_cause != null ? _cause + "; " : "")
                + reason + "; " + _ladderText + "; " + ceiling + "; " + effort;
        }
    }

    /// <summary>Drive the job. Cheap when there is nothing to do: a Tick that
    /// does not reach the build stepper resolves a verdict and returns.</summary>
    internal TvPlacementStatus Tick(double now)
    {
        // A settled job returns its verdict without doing any work.
        if (_status != TvPlacementStatus.Pending)
        {
            return _status;
        }
        _frame.Restart();
        try
        {
            Advance(now);
        }
        catch (Exception error)
        {
            // Something in the service or the probes misbehaved: settle instead
            // of failing every Tick.
            Settle(false, error.GetType().Name + ": " + error.Message);
        }
        // The worst time covers the whole Tick, including any settling after an exception.
        _worstMs = Math.Max(_worstMs, _frame.Elapsed.TotalMilliseconds);
        return _status;
    }

    /// <summary>
    /// Release every reservation the job holds and let go of the stepper's
    /// captured references.
    /// </summary>
    public void Dispose()
    {
        EndBuild();
        for (int i = 0; i < _reservations.Count; i++)
        {
            if (_reservations[i].IsValid)
            {
                FixtureReservationRegistry.Release(_reservations[i]);
            }
        }
        _reservations.Clear();
        // Reservations are released first; a job that has already settled keeps its verdict.
        if (_status == TvPlacementStatus.Pending)
        {
            // Abandoned while still searching: record it as a give-up.
            GiveUp(false, "disposed before a spot was found");
        }
    }

    /// <summary>
    /// Run until the frame budget is spent, a new sweep is scheduled, or a
    /// verdict lands.
    /// </summary>
    private void Advance(double now)
    {
        if (double.IsNaN(_startedAt))
        {
            _startedAt = now;
        }
        // Any step other than GiveUp or Search, such as waiting for a retry time, returns without
        // work.
        switch (TvPlacementRules.TickStep(_startedAt, now, _sweeping, _retryAt))
        {
            case TvTickStep.GiveUp:
                Settle(true, null);
                return;
            case TvTickStep.Search:
                break;
            default:
                return;
        }
        // A retry whose time has come starts a fresh sweep here.
        if (!_sweeping)
        {
            BeginSweep();
        }
        // The budget is checked between plans, so a walk that ends in time is judged within the
        // same Tick.
        while (_frame.Elapsed.TotalMilliseconds < FrameBudgetMs)
        {
            if (_build == null)
            {
                // _plan is reset before each walk, so a plan from an earlier walk is never judged
                // twice.
                _plan = null;
                _plans++;
                _build = InteriorPlacementService.TryBuildPlanBudgeted(_request, _onPlan, _shouldYield);
            }
            if (_build.MoveNext())
            {
                // Budget spent mid-plan: resume the same walk next Tick.
                return;
            }
            _build = null;
            if (_plan == null || _plan.Pose.Tile == null)
            {
                // False means the sweep is over: either a verdict was set or a retry is scheduled.
                if (!Relax(now))
                {
                    return;
                }
            }
            else if (TryAccept(_plan, now))
            {
                return;
            }
        }
    }

    private void BeginSweep()
    {
        _sweeping = true;
        _sweeps++;
        _sweepOffers = 0;
        _sweepPlayerRejects = 0;
        _step = 0;
        _excluded.Clear();
        for (int i = 0; i < _placedTiles.Count; i++)
        {
            _excluded.Add(_placedTiles[i]);
        }
        _rejected.Clear();
        UseStep();
    }

    /// <summary>
    /// Advance one ladder step; when none is left, either settle with
    /// whatever was accepted or schedule the next sweep. Returns whether
    /// placement searching should go on.
    /// </summary>
    private bool Relax(double now)
    {
        if (_step + 1 < _ladder.Length)
        {
            _step++;
            // The walk runs backwards because entries are removed inside the loop.
            for (int i = _rejected.Count - 1; i >= 0; i--)
            {
                // A tile comes back into play only if the new step loosens the rule that rejected
                // it; tiles rejected for other reasons stay excluded for the rest of the sweep.
                if (TvPlacementRules.Relaxes(_rejected[i].Value, _ladder[_step - 1], _ladder[_step]))
                {
                    _excluded.Remove(_rejected[i].Key);
                    _rejected.RemoveAt(i);
                }
            }
            UseStep();
            return true;
        }
        _sweeping = false;
        // At the end of the ladder, any accepted TV settles the job as placed, even below the
        // target.
        if (_placedPoses.Count > 0)
        {
            _status = TvPlacementStatus.Placed;
            return false;
        }
        if (!TvPlacementRules.ShouldRetry(_sweepOffers, _sweepPlayerRejects, _placedPoses.Count))
        {
            GiveUp(false, null);
            return false;
        }
        // The retry wait is 5 s, measured on the caller's clock.
        _retryAt = now + TvPlacementRules.RetryIntervalSeconds;
        // The retry notice is logged only on the first sweep.
        if (_sweeps == 1)
        {
            Plugin.Log.LogInfo(
                "Locust TV placement: players turned down at least one offered tile, retrying every 5 s for up to 90 s");
        }
        return false;
    }

    private void UseStep()
    {
        TvLadderStep step = _ladder[_step];
        _request.MinEntranceDistance = step.MinEntranceDistance;
        _request.FreeStandingClearanceRadiusMeters = step.Ring;
        // _stepsLogged holds the deepest step logged so far.
        if (_step < _stepsLogged)
        {
            // Each step is logged once: a later sweep re-walking the settled
            // ladder to exhaustion says nothing new.
            return;
        }
        _stepsLogged = _step + 1;
        Plugin.Log.LogInfo(FormattableString.Invariant(
            $"Locust TV placement step {_step + 1}/{_ladder.Length}: entrance path >= {step.MinEntranceDistance:0.#} m, players >= {step.MinPlayerDistance:0.#} m, ring {step.Ring:0.00} m; {_origin}"));
    }

    /// <summary>
    /// Judge one offered pose: place it if every check passes, or exclude its
    /// tile and describe the verdict. Returns whether placement is finished
    /// (the target was reached or the deadline ended the search).
    /// </summary>
    private bool TryAccept(InteriorPlacementPlan plan, double now)
    {
        PlacementPose pose = plan.Pose;
        Tile tile = pose.Tile;
        _offered.Add(tile);
        _sweepOffers++;
        TvLadderStep step = _ladder[_step];
        int staticMask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        float yaw = pose.Rotation.eulerAngles.y;
        // Only yaw is kept, so the body stands upright whatever tilt the pose carries.
        Quaternion rotation = Quaternion.Euler(0.0f, yaw, 0.0f);
        // Seat the body on the static geometry under the navigation point;
        // ringBase is the floor height the ring probe starts from.
        Vector3 position = SeatOnFloor(pose.Position, staticMask, out float ringBase);
        bool objectiveRoom = IsObjectiveRoom(tile);
        Doorway doorway = FacingDoorway(tile);
        bool seesScreen = DoorwaySeesScreen(doorway, position, rotation, out float yawOff, out int blocked);
        bool ringClear = RingClear(position, rotation, ringBase, step.Ring, out Collider ringBlocker);
        // Every probe runs before the verdict, so the log line describes the
        // whole spot.
        float headroom = FreeHeight(position, rotation, out Collider ceilingBlocker);
        float nearest = NearestPlayer(position, rotation, staticMask, out bool playerSees);
        TvSpotVerdict verdict = TvPlacementRules.Judge(
            objectiveRoom, seesScreen, ringClear, headroom, RequiredHeadroom,
            playerSees, pose.EntrancePathDistance, nearest, step);
        if (verdict == TvSpotVerdict.Accepted)
        {
            _passed.Add(tile);
        }
        else if (verdict == TvSpotVerdict.CeilingTooLow
            && TvPlacementRules.Judge(objectiveRoom, seesScreen, ringClear, RequiredHeadroom, RequiredHeadroom,
                playerSees, pose.EntrancePathDistance, nearest, step) == TvSpotVerdict.Accepted)
        {
            _ceilingOnly.Add(tile);
        }
        // Outcome can turn even an accepted verdict into a give-up once the deadline is passed.
        TvPlacementStatus outcome = TvPlacementRules.Outcome(verdict, _startedAt, now);
        if (outcome == TvPlacementStatus.GaveUp)
        {
            Settle(true, null);
            return true;
        }
        if (outcome == TvPlacementStatus.Placed)
        {
            // The reserved box is the body widened by the ring on each side. For example, with
            // ring 0.5 it is 2.152 × 2.92 × 1.855 m.
            FixtureFootprint ringBox = FixtureFootprint.FreeStanding(
                BodySize.x + 2f * step.Ring, BodySize.y, BodySize.z + 2f * step.Ring);
            if (FixtureReservationRegistry.TryReserve(
                    Label, ringBox, position, rotation,
                    out FixtureReservationHandle handle, out FixtureReservationConflict conflict))
            {
                _reservations.Add(handle);
                _placedPoses.Add(new TvPose(position, yaw));
                _placedTiles.Add(tile);
                _accepted.Add(FormattableString.Invariant(
                    $"#{_placedPoses.Count} tile '{pose.TileName}' tier {plan.FallbackTier}, entrance {pose.EntrancePathDistance:0.0} m, step {_step + 1}/{_ladder.Length}, ring {step.Ring:0.00} m, doorway '{doorway.name}' yaw {yawOff:0} deg, clear to {RingTop:0.0} m, nearest {nearest:0.0} m, headroom {headroom:0.00}/{RequiredHeadroom:0.00} m"));
                if (_placedPoses.Count >= _targetCount)
                {
                    _status = TvPlacementStatus.Placed;
                    _sweeping = false;
                    return true;
                }
                // Further TVs may go anywhere: drop the preferred tile, then
                // sweep the whole ladder again.
                _request.PreferredTile = null;
                // BeginSweep resets to ladder step 0 and re-excludes every placed tile, so later
                // TVs never share a tile.
                BeginSweep();
                return false;
            }
            // Another fixture already holds the ring: refuse the pose like
            // any other verdict.
            _conflicts++;
            // A reservation conflict is not entered in _rejected or _rejects, so no later step of
            // this sweep lets the tile back in.
            Reject(tile, FormattableString.Invariant(
                $"reservation conflict with '{conflict.ExistingLabel}'"));
            return false;
        }
        _rejects[(int)verdict]++;
        // Rejections that depend on players are counted so ShouldRetry can decide whether waiting
        // could help.
        if (TvPlacementRules.IsPlayerDependent(verdict))
        {
            _sweepPlayerRejects++;
        }
        // Kept so that Relax can readmit the tile when a later step loosens this verdict.
        _rejected.Add(new KeyValuePair<Tile, TvSpotVerdict>(tile, verdict));
        Reject(tile, Describe(
            verdict, plan, doorway, yawOff, blocked,
            ringClear ? ceilingBlocker : ringBlocker, headroom, nearest, step));
        return false;
    }

    private void Reject(Tile tile, string why)
    {
        _excluded.Add(tile);
        _lastReject = "tile '" + tile.name + "' " + why;
        Plugin.Log.LogDebug("Locust TV placement: rejected " + _lastReject);
    }

    private static string Describe(
        TvSpotVerdict verdict, InteriorPlacementPlan plan, Doorway doorway, float yawOff,
        int blocked, Collider blocker, float headroom, float nearest, TvLadderStep step)
    {
        switch (verdict)
        {
            case TvSpotVerdict.ObjectiveRoom:
                return "objective room";
            case TvSpotVerdict.DoorwayView:
                if (doorway == null)
                {
                    return "no used doorway";
                }
                return FormattableString.Invariant(
                    $"doorway '{doorway.name}' view: yaw off {yawOff:0} deg, {blocked}/{ScreenPoints.Length} lines blocked");
            case TvSpotVerdict.Cluttered:
                return "ring holds '" + blocker.name + "' (layer " + blocker.gameObject.layer
                    + (blocker.isTrigger ? ", trigger" : "") + ")";
            case TvSpotVerdict.CeilingTooLow:
                return FormattableString.Invariant(
                    $"headroom {headroom:0.00} m needs {RequiredHeadroom:0.00} m under '{(blocker != null ? blocker.name : "nothing")}' (layer {(blocker != null ? blocker.gameObject.layer : -1)})");
            case TvSpotVerdict.SeenByPlayer:
                return "a living player has line of sight";
            case TvSpotVerdict.TooNearEntrance:
                return FormattableString.Invariant(
                    $"entrance path {plan.Pose.EntrancePathDistance:0.0} m (tier {plan.FallbackTier}), needs {step.MinEntranceDistance:0.#} m");
            default:
                return FormattableString.Invariant(
                    $"nearest player {nearest:0.0} m, needs {step.MinPlayerDistance:0.#} m");
        }
    }

    private void Settle(bool deadline, string cause)
    {
        // With TVs already accepted the round settles as placed; otherwise
        // the job gives up.
        if (TvPlacementRules.SettleEarly(_placedPoses.Count) == TvPlacementStatus.Placed)
        {
            // The stepper is released before the status changes, so nothing from the walk outlives
            // the verdict.
            EndBuild();
            _sweeping = false;
            _status = TvPlacementStatus.Placed;
            return;
        }
        GiveUp(deadline, cause);
    }

    private void GiveUp(bool deadline, string cause)
    {
        EndBuild();
        _sweeping = false;
        _status = TvPlacementStatus.GaveUp;
        _deadline = deadline;
        _cause = cause;
    }

    /// <summary>Release the budgeted stepper's captured context now.</summary>
    private void EndBuild()
    {
        (_build as IDisposable)?.Dispose();
        _build = null;
    }

    /// <summary>
    /// Drop the navigation point onto the static geometry under it, looking
    /// half a metre up and down. When nothing is hit the point is kept. The
    /// ring base is the higher of the navigation point and the seat.
    /// </summary>
    private static Vector3 SeatOnFloor(Vector3 navPoint, int staticMask, out float ringBase)
    {
        Vector3 seat = navPoint;
        // The ray starts 0.5 m above the point and travels 1 m, covering half a metre either way;
        // triggers are ignored.
        if (Physics.Raycast(navPoint + Vector3.up * 0.5f, Vector3.down, out RaycastHit floorHit,
            1f, staticMask, QueryTriggerInteraction.Ignore))
        {
            seat.y = floorHit.point.y;
        }
        // If the floor is found below the navigation point, the ring starts at the navigation
        // point. For example, with nav 10.2 and floor 10.0 the seat is 10.0 and ringBase is 10.2.
        ringBase = Mathf.Max(navPoint.y, seat.y);
        return seat;
    }

    private static Tile FindTile(Vector3 point)
    {
        RoundManager manager = RoundManager.Instance;
        if (manager == null || manager.dungeonGenerator == null || manager.dungeonGenerator.Generator == null)
        {
            return null;
        }
        Dungeon dungeon = manager.dungeonGenerator.Generator.CurrentDungeon;
        if (dungeon == null)
        {
            return null;
        }
        for (int i = 0; i < dungeon.AllTiles.Count; i++)
        {
            Tile tile = dungeon.AllTiles[i];
            // The first tile in list order whose bounds contain the point wins.
            if (tile != null && tile.Bounds.Contains(point))
            {
                return tile;
            }
        }
        return null;
    }

    private static bool IsObjectiveRoom(Tile tile)
    {
        if (TvPlacementRules.IsObjectiveTileName(tile.name))
        {
            return true;
        }
        // Inactive children are searched too.
        tile.GetComponentsInChildren(true, Components);
        bool objective = false;
        for (int i = 0; i < Components.Count && !objective; i++)
        {
            objective = Components[i] != null
                && TvPlacementRules.IsObjectiveComponent(Components[i].GetType().FullName);
        }
        Components.Clear();
        return objective;
    }

    /// <summary>
    /// The tile's door a viewer would come through, for the view probe: the
    /// used doorway nearest the tile's bounds centre on the horizontal plane,
    /// skipping one that sits on the centre itself.
    /// </summary>
    private static Doorway FacingDoorway(Tile tile)
    {
        Vector3 centre = tile.Bounds.center;
        Doorway best = null;
        float bestDistance = float.PositiveInfinity;
        for (int i = 0; i < tile.UsedDoorways.Count; i++)
        {
            Doorway doorway = tile.UsedDoorways[i];
            if (doorway == null)
            {
                continue;
            }
            Vector3 toward = doorway.transform.position - centre;
            toward.y = 0f;
            float squared = toward.sqrMagnitude;
            // Comparisons use squared horizontal distance; below 0.0001 (1 cm) the doorway sits on
            // the centre and is skipped.
            if (squared < 0.0001f || squared >= bestDistance)
            {
                continue;
            }
            bestDistance = squared;
            best = doorway;
        }
        return best;
    }

    private static bool DoorwaySeesScreen(
        Doorway doorway, Vector3 position, Quaternion rotation, out float yawOff, out int blocked)
    {
        yawOff = float.NaN;
        blocked = 0;
        if (doorway == null)
        {
            return false;
        }
        Vector3 door = doorway.transform.position;
        Vector3 from = position - door;
        from.y = 0f;
        float distance = from.magnitude;
        if (distance < 0.01f)
        {
            return false;
        }
        from /= distance;
        // An angle of 0° means the TV's front points straight at the door.
        yawOff = Vector3.Angle(rotation * Vector3.forward, -from);
        // The eye is stepped into the room by min(1, distance / 2) and lifted 2.36 m. For example,
        // a door 1.5 m away gives an inset of 0.75 m.
        Vector3 eye = door + from * Mathf.Min(DoorwayInset, distance * 0.5f)
            + Vector3.up * PlayerEyeHeight;
        for (int i = 0; i < ScreenPoints.Length; i++)
        {
            if (Physics.Linecast(eye, position + rotation * ScreenPoints[i], AllLayers,
                QueryTriggerInteraction.Ignore))
            {
                blocked++;
            }
        }
        return TvPlacementRules.SeesScreen(yawOff, blocked);
    }

    /// <summary>
    /// Whether the box of the body widened by the ring, from just above the
    /// floor up to RingTop, is empty: no collider on any layer ignoring
    /// triggers, and nothing on the map hazards layer including triggers.
    /// </summary>
    private static bool RingClear(Vector3 position, Quaternion rotation, float ringBase, float ring, out Collider blocker)
    {
        // The half extents are 0.576 + ring, 1.475 and 0.4275 + ring. Vertically the box spans
        // ringBase + 0.05 up to ringBase + 3.0.
        Vector3 half = new Vector3(BodySize.x * 0.5f + ring, (RingTop - FloorGap) * 0.5f, BodySize.z * 0.5f + ring);
        Vector3 centre = new Vector3(position.x, ringBase + FloorGap + half.y, position.z)
            + rotation * new Vector3(BodyCentre.x, 0f, BodyCentre.z);
        // The second query includes triggers but only on layer 21, so hazard triggers block while
        // other triggers do not. It runs only when the first query finds nothing, so Hits[0] comes
        // from whichever query matched.
        bool overlaps = Physics.OverlapBoxNonAlloc(
            centre, half, Hits, rotation, AllLayers, QueryTriggerInteraction.Ignore) > 0
            || Physics.OverlapBoxNonAlloc(
                centre, half, Hits, rotation, mask: MapHazardsMask,
                queryTriggerInteraction: QueryTriggerInteraction.Collide) > 0;
        blocker = overlaps ? Hits[0] : null;
        // Clearing the shared slot keeps the static buffer from holding a collider past this call.
        Hits[0] = null;
        return !overlaps;
    }

    /// <summary>
    /// Free space above the body's seat; the caller's headroom budget turns
    /// that into the verdict. Triggers are ignored.
    /// The probes stay inside the body's own footprint (half-width 0.576,
    /// half-depth 0.512). One probe covers the whole required height; when it
    /// comes back occupied, a thin slab is cast upwards to measure the height
    /// that is actually free.
    /// </summary>
    private static float FreeHeight(Vector3 position, Quaternion rotation, out Collider blocker)
    {
        Vector3 probe = new Vector3(TvGeometry.CrawlOutHalfWidth, (RequiredHeadroom - FloorGap) * 0.5f, LocustDimensions.BodyRadius);
        Vector3 centre = rotation * new Vector3(0f, 0f, 0.8954f);
        Vector3 at = new Vector3(position.x + centre.x, position.y + FloorGap + probe.y, position.z + centre.z);
        blocker = null;
        if (Physics.OverlapBoxNonAlloc(at, probe, Hits, rotation, AllLayers,
            QueryTriggerInteraction.Ignore) == 0)
        {
            // A clear probe reports exactly the requirement, not the real height, so logged
            // headroom never exceeds RequiredHeadroom.
            return RequiredHeadroom;
        }
        blocker = Hits[0];
        Hits[0] = null;
        Vector3 thin = new Vector3(probe.x, 0.5f * ProbeSlab, probe.z);
        at.y = position.y + FloorGap + thin.y;
        // The slab starts with its top at FloorGap + ProbeSlab and travels the rest of the way, so
        // its top stops exactly at RequiredHeadroom.
        if (!Physics.BoxCast(at, thin, Vector3.up, out RaycastHit ceiling, rotation,
            RequiredHeadroom - FloorGap - ProbeSlab,
            AllLayers, QueryTriggerInteraction.Ignore))
        {
            // The full probe was occupied but the slab hit nothing on the way up. Unity's BoxCast
            // does not report colliders the box already overlaps at its start, so the blocker lies
            // at the slab's start and only FloorGap counts as free.
            return FloorGap;
        }
        blocker = ceiling.collider;
        // For example, a hit 2.0 m up the cast gives 0.05 + 0.05 + 2.0 = 2.10 m of headroom.
        return FloorGap + ProbeSlab + ceiling.distance;
    }

    private static float NearestPlayer(Vector3 position, Quaternion rotation, int staticMask, out bool seen)
    {
        seen = false;
        float nearest = float.PositiveInfinity;
        Vector3 chest = position + rotation * BodyCentre;
        Vector3 head = position + rotation * new Vector3(BodyCentre.x, BodySize.y, BodyCentre.z);
        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
        {
            if (player == null || !player.isPlayerControlled || player.isPlayerDead)
            {
                continue;
            }
            // Distance is taken to every living controlled player, inside or not, but line of
            // sight is tested only for players inside.
            nearest = Mathf.Min(nearest, Vector3.Distance(player.transform.position, position));
            // Once one player sees the spot, the remaining linecasts are skipped.
            if (!seen && player.isInsideFactory)
            {
                Vector3 eye = player.playerEye != null
                    ? player.playerEye.position
                    : player.transform.position + Vector3.up * PlayerEyeHeight;
                // Only static geometry blocks the lines, so other players and props never hide the
                // TV. Either an open chest line or an open head line counts as seen.
                seen = !Physics.Linecast(eye, chest, staticMask, QueryTriggerInteraction.Ignore)
                    || !Physics.Linecast(eye, head, staticMask, QueryTriggerInteraction.Ignore);
            }
        }
        return nearest;
    }
}
