using System;
using System.Collections.Generic;
using UnityEngine;

namespace SydeRio.Broadcast
{
    // The decision part of set dressing, kept in code with no game types in it.
    // Everything that only compares numbers lives here so it stays readable,
    // logs in words, and can be tested on its own.
    internal static class TvPlacementRules
    {
        /// <summary>
        /// Hard floor for the entrance distance. A lower or non-finite setting is raised to it, and
        /// the last ladder step always uses it.
        /// </summary>
        internal const float EntranceFloorMeters = 24f;
        /// <summary>
        /// This is the player distance used for a non-finite setting and the cap on the loosest
        /// step. A smaller setting is kept as is, never raised to it.
        /// </summary>
        internal const float PlayerFloorMeters = 8f;
        /// <summary>
        /// Lerp divides by LadderSteps - 1, so this must stay at least 2.
        /// </summary>
        internal const int LadderSteps = 3;

        internal const double RetryIntervalSeconds = 5.0;
        /// <summary>
        /// Counted from the search start. Expired and the give-up text both use it.
        /// </summary>
        internal const double GiveUpSeconds = 90.0;

        internal const float MaxDoorwayYawDegrees = 45f;

        internal const string WesleyObjectiveType =
            "WesleysInteriorTools.Features.OptionalObjectivePrefab";

        // Lift of the screen root above the surface it is placed on.
        internal const float RootFloorOffset = 0.06f;

        /// <summary>
        /// Example: a crawl-out top of 1.8 m needs 1.8 + 0.06 + 0.15 = 2.01 m of free height.
        /// </summary>
        internal const float HeadroomMargin = 0.15f;

        // Ring size used by the second ladder step.
        internal const float RingStepMeters = 1.25f;

        // Default ring, and the ring used by the last ladder step.
        internal const float RingFloorMeters = 1.00f;

        // Descending order: ladder[0] is the strictest step. The entrance
        // distance never drops under EntranceFloorMeters.
        internal static TvLadderStep[] Ladder(float entranceConfig, float playerConfig, float ringConfig)
        {
            float entranceTop = IsFinite(entranceConfig)
                ? Math.Max(entranceConfig, EntranceFloorMeters) : EntranceFloorMeters;
            float playerTop = IsFinite(playerConfig) ? Math.Max(playerConfig, 0f) : PlayerFloorMeters;
            // playerBottom never exceeds playerTop, so the ladder never raises the player distance
            // above the setting. A setting of 3 gives 3 on every step.
            float playerBottom = Math.Min(playerTop, PlayerFloorMeters);
            // A non-finite value falls back to the default, like the two
            // distances above.
            float ringTop = IsFinite(ringConfig) ? Math.Max(ringConfig, 0f) : RingFloorMeters;

            var ladder = new List<TvLadderStep>(LadderSteps);
            // Example with entrance 40, player 12 and ring 2: the steps are (40, 12, 2), (32, 10,
            // 1.25) and (24, 8, 1). The last step takes the floors directly rather than through
            // Lerp, so it lands on them exactly.
            for (int step = 0; step < LadderSteps; step++)
            {
                // The last step drops both distance lines to their floors.
                var candidate = step == LadderSteps - 1
                    ? new TvLadderStep(EntranceFloorMeters, playerBottom, RingAt(ringTop, step))
                    : new TvLadderStep(
                        Lerp(entranceTop, EntranceFloorMeters, step),
                        Lerp(playerTop, playerBottom, step),
                        RingAt(ringTop, step));
                // Adjacent equal steps are dropped. With the defaults (24, 8, 1) the ladder has a
                // single step, so callers must not count on LadderSteps entries.
                if (ladder.Count == 0 || !SameStep(ladder[ladder.Count - 1], candidate))
                {
                    ladder.Add(candidate);
                }
            }
            return ladder.ToArray();
        }

        // The lowest free height a spot must offer.
        internal static float RequiredHeadroom(float crawlOutTop)
        {
            return crawlOutTop + RootFloorOffset + HeadroomMargin;
        }

        // Structural checks come first, then the player and entrance distances.
        internal static TvSpotVerdict Judge(
            bool objectiveRoom,
            bool doorwaySeesScreen,
            bool ringClear,
            float freeHeightMeters,
            float requiredHeadroomMeters,
            bool seenByPlayer,
            float entrancePathMeters,
            float nearestPlayerMeters,
            TvLadderStep step)
        {
            // The order decides which verdict a spot reports when several apply. Because
            // structural checks come first, a spot that fails both ways reports the structural
            // reason and is not retried for players.
            if (objectiveRoom) return TvSpotVerdict.ObjectiveRoom;
            if (!doorwaySeesScreen) return TvSpotVerdict.DoorwayView;
            if (!ringClear) return TvSpotVerdict.Cluttered;
            // NaN < .. is false, so a non-finite gap would sail through; check it.
            if (!IsFinite(freeHeightMeters) || freeHeightMeters < requiredHeadroomMeters)
                return TvSpotVerdict.CeilingTooLow;
            if (seenByPlayer) return TvSpotVerdict.SeenByPlayer;
            // A non-finite path length, +Infinity included, counts as too near.
            if (!IsFinite(entrancePathMeters) || entrancePathMeters < step.MinEntranceDistance)
                return TvSpotVerdict.TooNearEntrance;
            // This is written as !(>=) so that a NaN player distance counts as too close.
            if (!(nearestPlayerMeters >= step.MinPlayerDistance)) return TvSpotVerdict.PlayerTooClose;
            return TvSpotVerdict.Accepted;
        }

        // True only when the next step actually loosens the rule that refused.
        internal static bool Relaxes(TvSpotVerdict verdict, TvLadderStep from, TvLadderStep to)
        {
            // SeenByPlayer also falls to false, since no ladder field governs it.
            switch (verdict)
            {
                case TvSpotVerdict.Cluttered:
                    return to.Ring < from.Ring;
                case TvSpotVerdict.TooNearEntrance:
                    return to.MinEntranceDistance < from.MinEntranceDistance;
                case TvSpotVerdict.PlayerTooClose:
                    return to.MinPlayerDistance < from.MinPlayerDistance;
                default:
                    // Structural verdicts do not loosen on a later step.
                    return false;
            }
        }

        /// <summary>
        /// These are the two verdicts that can change with the layout unchanged, as players move.
        /// </summary>
        internal static bool IsPlayerDependent(TvSpotVerdict verdict)
        {
            return verdict == TvSpotVerdict.SeenByPlayer || verdict == TvSpotVerdict.PlayerTooClose;
        }

        // Retry only when some offered tile actually failed AND at least one of
        // the failures was player-caused; if every failure was structural,
        // waiting for players solves nothing.
        internal static bool ShouldRetry(int offered, int playerRejects)
        {
            // When no tile was offered, this never retries.
            return offered > 0 && playerRejects > 0;
        }

        // Once one set is placed, further retries are waste.
        internal static bool ShouldRetry(int offered, int playerRejects, int placedCount)
        {
            return placedCount == 0 && ShouldRetry(offered, playerRejects);
        }

        // A placed TV settles the job as placed even when it ends early.
        internal static TvPlacementStatus SettleEarly(int placedCount)
        {
            return placedCount > 0 ? TvPlacementStatus.Placed : TvPlacementStatus.GaveUp;
        }

        // Plain words for "what did the Locust refuse".
        internal static string RejectList(IReadOnlyList<int> byVerdict, int reserved)
        {
            var parts = new List<string>();
            // Starting at 1 leaves out Accepted. Bounding by both lengths means a mismatched count
            // list or word table skips entries rather than throwing. Example: counts {0, 0, 2, 0,
            // 1} with 3 reserved give "view 2, ceiling 1, reserved 3".
            for (int verdict = 1; verdict < byVerdict.Count && verdict < VerdictWords.Length; verdict++)
            {
                if (byVerdict[verdict] > 0)
                    parts.Add(string.Format(
                        System.Globalization.CultureInfo.InvariantCulture,
                        "{0} {1}", VerdictWords[verdict], byVerdict[verdict]));
            }
            if (reserved > 0)
                parts.Add(string.Format(
                    System.Globalization.CultureInfo.InvariantCulture, "reserved {0}", reserved));
            return parts.Count == 0 ? "none" : string.Join(", ", parts);
        }

        // The give-up line names the step that actually refused, in plain words.
        internal static string GiveUpReason(
            bool deadline,
            int sweeps,
            int offeredTiles,
            IReadOnlyList<int> byVerdict,
            int reserved,
            string lastReject)
        {
            // A null lastReject prints as "none".
            string what = offeredTiles == 0
                ? "Core offered no tile at any step (Core's reasons are in its PLAN_FAIL lines)"
                : string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "Core offered {0} tile(s); the Locust's own checks rejected them: {1}; last reject {2}",
                    offeredTiles,
                    RejectList(byVerdict, reserved),
                    lastReject ?? "none");
            if (!deadline) return what;
            // "{0:0}" prints GiveUpSeconds with no decimals, as "90 s".
            return string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "the {0:0} s bound ended the search after {1} sweep(s); {2}",
                GiveUpSeconds,
                sweeps,
                what);
        }

        // The screen counts as seen from the doorway only within the yaw limit
        // and with no blocked sight line.
        internal static bool SeesScreen(float yawOffDegrees, int blockedLines)
        {
            // A NaN yaw fails the <= test and counts as not seen.
            return yawOffDegrees <= MaxDoorwayYawDegrees && blockedLines == 0;
        }

        internal static TvTickStep TickStep(double startedAt, double now, bool sweeping, double retryAt)
        {
            // The deadline is checked first, so an expired job gives up even in the middle of a
            // sweep.
            if (Expired(startedAt, now)) return TvTickStep.GiveUp;
            // A sweep in progress keeps searching whatever retryAt says.
            return sweeping || now >= retryAt ? TvTickStep.Search : TvTickStep.Wait;
        }

        internal static TvPlacementStatus Outcome(TvSpotVerdict verdict, double startedAt, double now)
        {
            // Past the deadline, even an accepted spot reports GaveUp.
            if (Expired(startedAt, now)) return TvPlacementStatus.GaveUp;
            return verdict == TvSpotVerdict.Accepted ? TvPlacementStatus.Placed : TvPlacementStatus.Pending;
        }

        internal static bool IsObjectiveTileName(string tileName)
        {
            // This is a case-insensitive substring match on the tile name. A null name is never an
            // objective.
            return tileName != null
                && tileName.IndexOf("Objective", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static bool IsObjectiveComponent(string typeFullName)
        {
            // Exact type name; containment would invite false positives from
            // mods that merely share the word "Objective".
            return string.Equals(typeFullName, WesleyObjectiveType, StringComparison.Ordinal);
        }

        private static float Lerp(float from, float to, int step)
        {
            // Example: going from 40 to 24 gives 40, 32 and 24 for steps 0, 1 and 2.
            return from + (to - from) * step / (LadderSteps - 1);
        }

        private static bool IsFinite(float value)
        {
            return !(float.IsNaN(value) || float.IsInfinity(value));
        }

        private static float RingAt(float ring, int step)
        {
            // Step 0 keeps the setting, and a ring of 1 or less is never shrunk. Larger rings cap
            // at 1.25 on step 1 and at 1 after that, so a ring of 2 gives 2, 1.25, 1.
            return step == 0 || ring <= RingFloorMeters ? ring : Math.Min(ring, step == 1 ? RingStepMeters : RingFloorMeters);
        }

        private static bool Expired(double startedAt, double now)
        {
            // The bound is inclusive: exactly GiveUpSeconds after the start already counts as
            // expired.
            return now >= startedAt + GiveUpSeconds;
        }

        private static bool SameStep(TvLadderStep left, TvLadderStep right)
        {
            // Exact float equality works here because equal inputs produce identical values.
            return left.MinEntranceDistance == right.MinEntranceDistance
                && left.MinPlayerDistance == right.MinPlayerDistance
                && left.Ring == right.Ring;
        }

        // Words for the give-up reason, in the same order as TvSpotVerdict.
        private static readonly string[] VerdictWords =
        {
            "accepted", "objective", "view", "clutter", "ceiling", "seen", "entrance", "near"
        };
    }
}
