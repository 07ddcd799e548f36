/*
 * Static helpers for the judge's teleports: Cooldown scales a base cooldown by stage with a 6 s
 * floor, and Ready checks that cooldown against the last and next times. Area builds a distance
 * ring around the target that is shaped by the teleport mode. Best then filters candidate spots
 * through InRange and ranks them with Score, which uses Front to reward spots in front of or
 * behind the target's aim.
 */
using System;

namespace AlsaTix;

// Teleport cooldowns, areas and spot scoring; later stages teleport more often.
internal static class AnklagerWatcherTeleport
{
    /// <summary>
    /// Indexed by the stage's byte value; stages past the table use a share of 1.
    /// </summary>
    private static readonly float[] StageCooldownShare = [1.5f, 1.3f, 1f, 0.6f, 0.45f];

    internal static float Cooldown(AnklagerStage stage, float baseSeconds)
    {
        float share = (byte)stage < StageCooldownShare.Length ? StageCooldownShare[(int)stage] : 1f;
        // For example, a base of 8 s at share 0.6 gives 4.8 s, which the floor lifts to 6 s.
        return Math.Max(6f, baseSeconds * share);
    }

    // Never sooner than 6 s after the last one; an urgent teleport may come half a base cooldown
    // early.
    internal static bool Ready(float now, float last, float next, float baseSeconds, bool urgent)
    {
        if (now - last < 6f)
        {
            return false;
        }

        // Urgent with next at 30 s and base 20 s: ready from 20 s on, provided 6 s have passed
        // since the last teleport.
        return now >= (urgent ? next - baseSeconds * 0.5f : next);
    }

    internal static AnklagerWatcherTeleportArea Area(
        AnklagerTeleportMode mode,
        float targetX, float targetY, float targetZ,
        bool hasVictim, float victimX, float victimY, float victimZ,
        float minRange, float maxRange, float blastRange)
    {
        // Want sits a little inside the ring's middle; for min 5 and max 20 it is 11.25.
        AnklagerWatcherTeleportArea area = new()
        {
            CenterX = targetX,
            CenterY = targetY,
            CenterZ = targetZ,
            Min = minRange,
            Max = maxRange,
            Want = (minRange + maxRange) * 0.45f
        };

        switch (mode)
        {
            case AnklagerTeleportMode.Protect:
                if (hasVictim)
                {
                    // Only with a victim does the ring move to the midpoint between target and
                    // victim and shrink to 1.143–6.096 m; without one the default ring stays.
                    area.CenterX = 0.5f * (targetX + victimX);
                    area.CenterY = 0.5f * (targetY + victimY);
                    area.CenterZ = 0.5f * (targetZ + victimZ);
                    area.Min = 1.143f;
                    area.Max = 6.096f;
                    area.Want = 3.048f;
                }

                break;
            case AnklagerTeleportMode.Judgement:
                // For example, min 3, max 30 and blast 20 give min 6.6675, max max(8.5725, 14) =
                // 14, and want about 10.33.
                area.Min = Math.Max(minRange, 6.6675f);
                area.Max = Math.Max(
                    area.Min + 1.905f,
                    Math.Min(maxRange, blastRange * 0.7f));
                area.Want = 0.5f * (area.Min + area.Max);
                break;
            case AnklagerTeleportMode.Behind:
                area.Want = Math.Max(minRange, 8.5725f);
                break;
        }

        // Keeps the ring at least 0.9525 m wide whatever the mode produced.
        area.Max = Math.Max(area.Max, area.Min + 0.9525f);
        return area;
    }

    internal static bool InRange(
        in AnklagerWatcherTeleportArea area, float targetY, in AnklagerWatcherSpot spot)
    {
        double dx = spot.X - area.CenterX;
        double dy = spot.Y - area.CenterY;
        double dz = spot.Z - area.CenterZ;
        double distance = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        // The distance is measured in 3D from the ring's centre, and the height must also lie
        // within 4.953 m of the target's.
        return distance >= area.Min && distance <= area.Max
            && Math.Abs(spot.Y - targetY) < 4.953f;
    }

    internal static float Score(
        AnklagerTeleportMode mode,
        in AnklagerWatcherTeleportArea area, float targetX, float targetZ, float aimX, float aimZ, in AnklagerWatcherSpot spot)
    {
        if (!spot.Clear || spot.InShip || spot.InElevator)
        {
            // Since Best only takes scores above negative infinity, such spots are never chosen,
            // and if all are like this Best returns -1.
            return float.NegativeInfinity;
        }

        double dx = spot.X - area.CenterX;
        double dy = spot.Y - area.CenterY;
        double dz = spot.Z - area.CenterZ;
        // The base is 0 at exactly Want and -1 at the centre or at twice Want.
        double score = -Math.Abs(Math.Sqrt(dx * dx + dy * dy + dz * dz) - area.Want)
            / Math.Max(area.Want, 0.01905f);
        double front = Front(targetX, targetZ, aimX, aimZ, spot.X, spot.Z);
        switch (mode)
        {
            case AnklagerTeleportMode.Behind:
                score += (front < -0.2 ? 2.5 : 0.0)
                    + (spot.Seen ? 0.0 : 1.5)
                    + (spot.Narrow ? 1.0 : 0.0);
                break;
            case AnklagerTeleportMode.Concealed:
                score += (spot.Seen ? -2.0 : 2.0)
                    + (front < 0.0 ? 1.0 : 0.0)
                    + (spot.Narrow ? 1.5 : 0.0);
                break;
            case AnklagerTeleportMode.Protect:
                score += (spot.Seen ? 2.0 : -2.0)
                    + (front > 0.3 ? 1.5 : 0.0);
                break;
            case AnklagerTeleportMode.Judgement:
                score += (spot.Exposed ? 3.0 : -5.0)
                    + (front < -0.2 ? 0.5 : 0.0);
                break;
        }

        return (float)score;
    }

    // The best scoring spot in range; at most 28 in-range spots are scored.
    internal static int Best(
        AnklagerTeleportMode mode,
        in AnklagerWatcherTeleportArea area, float targetX, float targetY, float targetZ, float aimX, float aimZ,
        AnklagerWatcherSpot[] spots, int count)
    {
        int best = -1;
        float bestScore = float.NegativeInfinity;
        // Only the first 28 in-range spots in array order are scored; on equal scores the earliest
        // wins.
        for (int i = 0, inRange = 0; i < count && inRange < 28; i++)
        {
            if (!InRange(area, targetY, spots[i]))
            {
                continue;
            }

            inRange++;
            float score = Score(mode, area, targetX, targetZ, aimX, aimZ, spots[i]);
            if (score > bestScore)
            {
                best = i;
                bestScore = score;
            }
        }

        return best;
    }

    internal static double Front(float targetX, float targetZ, float aimX, float aimZ, float x, float z)
    {
        double dx = x - targetX;
        double dz = z - targetZ;
        double distance = Math.Sqrt(dx * dx + dz * dz);
        double magnitude = Math.Sqrt((double)aimX * aimX + (double)aimZ * aimZ);
        // This is the XZ cosine between the aim and the target-to-spot direction: positive in
        // front, negative behind, 0 when the spot is on the target or the aim is zero.
        return distance > 0 && magnitude > 0 ? (aimX * dx + aimZ * dz) / (distance * magnitude) : 0.0;
    }
}
