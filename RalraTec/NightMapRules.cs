/*
 * Holds the Unity-free geometry and rules the room map is built from: a point with planar X/Z
 * distance, an axis-aligned box with inclusive containment and overlap volume, and static rules
 * that pick the tile for a point, choose the start-room tile and assign doors to tiles.
 * MapDoorsToTiles is the central step. It pairs mutual twin doors, filters them on values captured
 * at build time, and matches them to doorways within fixed tolerances. It then fills per-tile
 * lists of door indices, falling back to TileOf lookups when no doorway matches.
 */
using System;
using System.Collections.Generic;

namespace RalraTec;

/// <summary>
/// Minimal Unity-independent contract for a generated seed map. Boxes are inclusive metre
/// bounds: a point on a tile's wall belongs to both adjacent rooms. Doorway data records both
/// ends of every connection.
/// </summary>
internal readonly struct BoiledOnePoint
{
    public readonly float X;
    public readonly float Y;
    public readonly float Z;

    public BoiledOnePoint(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public static BoiledOnePoint Midpoint(BoiledOnePoint a, BoiledOnePoint b)
        => new BoiledOnePoint((a.X + b.X) * 0.5f, (a.Y + b.Y) * 0.5f, (a.Z + b.Z) * 0.5f);

    /// <summary>
    /// Ignores Y, so points stacked at the same X and Z are zero apart; (0,5,0) and (3,0,4) give
    /// 25.
    /// </summary>
    public static float PlanarDistanceSquared(BoiledOnePoint a, BoiledOnePoint b)
    {
        float dx = a.X - b.X;
        float dz = a.Z - b.Z;
        return dx * dx + dz * dz;
    }

    /// <summary>
    /// The same pair gives 5.
    /// </summary>
    public static float PlanarDistance(BoiledOnePoint a, BoiledOnePoint b)
        => (float)Math.Sqrt(PlanarDistanceSquared(a, b));
}

internal readonly struct BoiledOneBox
{
    public readonly float MinX;
    public readonly float MinY;
    public readonly float MinZ;
    public readonly float MaxX;
    public readonly float MaxY;
    public readonly float MaxZ;

    public BoiledOneBox(
        float minX, float minY, float minZ,
        float maxX, float maxY, float maxZ)
    {
        // Each axis is sorted, so swapped corners still form a valid box: (5,0,0,1,2,2) becomes X
        // from 1 to 5.
        MinX = Math.Min(minX, maxX);
        MinY = Math.Min(minY, maxY);
        MinZ = Math.Min(minZ, maxZ);
        MaxX = Math.Max(minX, maxX);
        MaxY = Math.Max(minY, maxY);
        MaxZ = Math.Max(minZ, maxZ);
    }

    /// <summary>
    /// Zero for a flat box, and never negative because the constructor orders the bounds.
    /// </summary>
    public float Volume => (MaxX - MinX) * (MaxY - MinY) * (MaxZ - MinZ);

    public BoiledOnePoint Center => new BoiledOnePoint(
        (MinX + MaxX) * 0.5f, (MinY + MaxY) * 0.5f, (MinZ + MaxZ) * 0.5f);

    /// <summary>
    /// Inclusive on every face, so a point on a shared wall is inside both boxes.
    /// </summary>
    public bool Contains(BoiledOnePoint point)
        => point.X >= MinX && point.X <= MaxX
            && point.Y >= MinY && point.Y <= MaxY
            && point.Z >= MinZ && point.Z <= MaxZ;

    /// <summary>
    /// Boxes whose faces only touch count as intersecting.
    /// </summary>
    public bool Intersects(in BoiledOneBox other)
        => MinX <= other.MaxX && MaxX >= other.MinX
            && MinY <= other.MaxY && MaxY >= other.MinY
            && MinZ <= other.MaxZ && MaxZ >= other.MinZ;

    /// <summary>
    /// Unlike Intersects, boxes that only touch give 0. X ranges 0–4 and 3–6 overlap by 1; with Y
    /// and Z overlaps of 2 and 3 the result is 6.
    /// </summary>
    public float OverlapVolume(in BoiledOneBox other)
    {
        float x = Math.Min(MaxX, other.MaxX) - Math.Max(MinX, other.MinX);
        if (x <= 0f)
            return 0f;
        float y = Math.Min(MaxY, other.MaxY) - Math.Max(MinY, other.MinY);
        if (y <= 0f)
            return 0f;
        float z = Math.Min(MaxZ, other.MaxZ) - Math.Max(MinZ, other.MinZ);
        return z <= 0f ? 0f : x * y * z;
    }
}

/// <summary>
/// Pure map math. The room map copies DunGen tile and doorway tables into these value types
/// once per seed.
/// </summary>
internal static class BoiledOneRoomMapRules
{
    /// <summary>
    /// Matched anywhere in a name, ignoring case.
    /// </summary>
    private const string ShowerDoorName = "BathroomShowerDoor";

    internal static bool IsExcludedDoorName(string? name)
    {
        return !string.IsNullOrEmpty(name)
            && name!.IndexOf(ShowerDoorName, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Returns the smallest box by volume among those holding the point; the strict comparison
    /// keeps the lower index on equal volumes. A 10×4×10 box (400) and a 5×4×5 box (100) both
    /// holding a point on their shared wall yield the 100 one. The start-room tile is returned only
    /// when no box holds the point.
    /// </summary>
    internal static int TileOf(
        BoiledOnePoint point,
        IReadOnlyList<BoiledOneBox> tileBoxes,
        bool hasStartRoomBounds,
        in BoiledOneBox startRoomBounds,
        int startRoomTileIndex)
    {
        int best = -1;
        float bestVolume = float.PositiveInfinity;
        for (int i = 0; i < tileBoxes.Count; i++)
        {
            BoiledOneBox box = tileBoxes[i];
            if (!box.Contains(point))
                continue;
            float volume = box.Volume;
            if (volume < bestVolume)
            {
                bestVolume = volume;
                best = i;
            }
        }

        if (best >= 0)
            return best;
        if (hasStartRoomBounds && startRoomTileIndex >= 0
            && startRoomTileIndex < tileBoxes.Count && startRoomBounds.Contains(point))
            return startRoomTileIndex;
        return -1;
    }

    internal static int FindStartRoomTile(
        IReadOnlyList<BoiledOneBox> tileBoxes,
        bool hasStartRoomBounds,
        in BoiledOneBox startRoomBounds)
    {
        if (!hasStartRoomBounds || tileBoxes.Count == 0)
            return -1;

        // Passes no start-room data, so this lookup cannot fall back to the tile being searched
        // for.
        int containingCenter = TileOf(startRoomBounds.Center, tileBoxes, false, default, -1);
        if (containingCenter >= 0)
            return containingCenter;

        // Otherwise the tile with the largest overlap wins, with ties going to the smaller tile.
        // With no overlap at all, tile 0 is used.
        int bestOverlap = -1;
        float bestOverlapVolume = 0f;
        float bestTileVolume = float.PositiveInfinity;
        for (int i = 0; i < tileBoxes.Count; i++)
        {
            BoiledOneBox box = tileBoxes[i];
            float overlap = box.OverlapVolume(startRoomBounds);
            if (overlap <= 0f)
                continue;
            float tileVolume = box.Volume;
            if (overlap > bestOverlapVolume
                || (overlap == bestOverlapVolume && tileVolume < bestTileVolume))
            {
                bestOverlapVolume = overlap;
                bestTileVolume = tileVolume;
                bestOverlap = i;
            }
        }

        return bestOverlap >= 0 ? bestOverlap : 0;
    }

    /// <summary>
    /// Requires a horizontal distance of at most 1.25 m and a vertical gap of at most 2 m,
    /// comparing squared values to avoid a root. A door at (0,0,0) matches a doorway at
    /// (1,1.5,0.5), since 1.25 ≤ 1.5625 and 1.5 ≤ 2.
    /// </summary>
    internal static bool DoorwayMatches(BoiledOnePoint doorPos, BoiledOnePoint doorwayPos)
    {
        const float horizontalTolerance = 1.25f;
        const float verticalTolerance = 2.0f;
        return BoiledOnePoint.PlanarDistanceSquared(doorPos, doorwayPos)
            <= horizontalTolerance * horizontalTolerance
            && Math.Abs(doorPos.Y - doorwayPos.Y) <= verticalTolerance;
    }

    /// <summary>
    /// Fills doors by tile. A reciprocal twin pair is mapped as one non-ship, networked,
    /// lockable unit: both sides are added together. A door matched to a doorway links the
    /// rooms on both sides of it.
    /// </summary>
    internal static void MapDoorsToTiles(
        IReadOnlyList<BoiledOneBox> tileBoxes,
        IReadOnlyList<BoiledOneDoorwayInfo> doorways,
        IReadOnlyList<BoiledOneMappedDoor> doors,
        bool hasStartRoomBounds,
        in BoiledOneBox startRoomBounds,
        int startRoomTileIndex,
        List<int>[] tileDoors)
    {
        // Only the first tileCount lists are cleared; the caller sizes tileDoors to the tile
        // count.
        int tileCount = tileBoxes.Count;
        for (int i = 0; i < tileCount; i++)
            tileDoors[i].Clear();

        for (int i = 0; i < doors.Count; i++)
        {
            // A mutual pair is handled once, from its lower index; the higher twin is skipped.
            int twin = MutualTwinOf(doors, i);
            if (twin >= 0 && twin < i)
                continue;
            BoiledOneMappedDoor first = doors[i];
            // Both halves of a pair must pass, otherwise neither is mapped.
            if (!StaticallyEligible(in first))
                continue;
            if (twin >= 0)
            {
                BoiledOneMappedDoor second = doors[twin];
                if (!StaticallyEligible(in second))
                    continue;
            }

            BoiledOnePoint position = doors[i].Position;
            BoiledOnePoint twinPosition = twin >= 0 ? doors[twin].Position : position;
            // Twins at (0,0,0) and (2,0,0) give the midpoint (1,0,0).
            BoiledOnePoint midpoint = twin >= 0
                ? BoiledOnePoint.Midpoint(position, twinPosition)
                : position;
            bool matched = false;
            // Every matching doorway adds the unit to both tiles it joins; the loop does not stop
            // at the first match.
            for (int d = 0; d < doorways.Count; d++)
            {
                BoiledOneDoorwayInfo doorway = doorways[d];
                if (!DoorwayMatches(position, doorway.Position)
                    && (twin < 0
                        || (!DoorwayMatches(twinPosition, doorway.Position)
                            && !DoorwayMatches(midpoint, doorway.Position))))
                    continue;
                matched = true;
                AddUnitToTile(tileDoors, tileCount, doorway.TileIndex, i, twin);
                AddUnitToTile(tileDoors, tileCount, doorway.PeerTileIndex, i, twin);
            }

            // Parent tiles are added whether or not a doorway matched.
            AddUnitToTile(tileDoors, tileCount, doors[i].ParentTileIndex, i, twin);
            if (twin >= 0)
                AddUnitToTile(tileDoors, tileCount, doors[twin].ParentTileIndex, i, twin);
            if (matched)
                continue;

            // Without a doorway match, fall back to the tiles holding the midpoint and each door.
            int midpointTile = TileOf(midpoint, tileBoxes, hasStartRoomBounds,
                startRoomBounds, startRoomTileIndex);
            AddUnitToTile(tileDoors, tileCount, midpointTile, i, twin);
            if (twin >= 0)
            {
                int positionTile = TileOf(position, tileBoxes, hasStartRoomBounds,
                    startRoomBounds, startRoomTileIndex);
                int twinTile = TileOf(twinPosition, tileBoxes, hasStartRoomBounds,
                    startRoomBounds, startRoomTileIndex);
                AddUnitToTile(tileDoors, tileCount, positionTile, i, twin);
                AddUnitToTile(tileDoors, tileCount, twinTile, i, twin);
            }
        }
    }

    /// <summary>
    /// All four values were captured when the map was built, not read live.
    /// </summary>
    private static bool StaticallyEligible(in BoiledOneMappedDoor door)
        => door.Networked && door.CanBeLocked && !door.InShip && !door.ExcludedName;

    /// <summary>
    /// Returns the partner only when both entries name each other and the index is in range and not
    /// self; otherwise it returns -1.
    /// </summary>
    private static int MutualTwinOf(IReadOnlyList<BoiledOneMappedDoor> doors, int index)
    {
        BoiledOneMappedDoor first = doors[index];
        if (!first.HasTwin || first.Twin == index || first.Twin < 0
            || first.Twin >= doors.Count)
            return -1;
        BoiledOneMappedDoor second = doors[first.Twin];
        return second.HasTwin && second.Twin == index ? first.Twin : -1;
    }

    private static void AddUnitToTile(List<int>[] tileDoors, int tileCount, int tileIndex,
        int first, int twin)
    {
        // Skips -1 and any out-of-range tile in one unsigned comparison.
        if ((uint)tileIndex >= (uint)tileCount)
            return;
        List<int> refs = tileDoors[tileIndex];
        // The Contains checks keep each door once per tile, so repeated matches for the same unit
        // add nothing, and first is always placed before its twin.
        if (!refs.Contains(first))
            refs.Add(first);
        if (twin >= 0 && !refs.Contains(twin))
            refs.Add(twin);
    }
}
