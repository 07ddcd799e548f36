using System;

namespace AlsaTix;

// The ship rule's geometry: the ship's footprint as a plain box with a margin.
internal static class AnklagerWatcherShip
{
    internal static readonly float[] SampleDrops = [0f, 5f, 10f];

    internal static bool OutsideFootprint(
        float minX, float minZ, float maxX, float maxZ, float margin, float x, float z) =>
        x < minX - margin || x > maxX + margin || z < minZ - margin || z > maxZ + margin;

    // The nearest point outside the margined footprint. A point already outside passes through;
    // inside, the wall of the shortest way out wins.
    internal static void OutsidePoint(
        float minX, float minZ, float maxX, float maxZ, float margin, float fromX, float fromZ,
        out float x, out float z)
    {
        minX -= margin;
        minZ -= margin;
        maxX += margin;
        maxZ += margin;
        // Outside or exactly on the margined edge, the point is clamped onto the margined box.
        if (!(fromX > minX && fromX < maxX && fromZ > minZ && fromZ < maxZ))
        {
            x = fromX < minX ? minX : fromX > maxX ? maxX : fromX;
            z = fromZ < minZ ? minZ : fromZ > maxZ ? maxZ : fromZ;
            return;
        }

        float west = fromX - minX;
        float east = maxX - fromX;
        float south = fromZ - minZ;
        float north = maxZ - fromZ;
        // Ties go west, then east, then south, then north. For a box from 0 to 10 with a margin of
        // 1 and a start at (2, 5), west is 3, so x becomes -1.
        float shortest = Math.Min(Math.Min(west, east), Math.Min(south, north));
        x = fromX;
        z = fromZ;
        if (shortest == west)
        {
            x = minX;
        }
        else if (shortest == east)
        {
            x = maxX;
        }
        else if (shortest == south)
        {
            z = minZ;
        }
        else
        {
            z = maxZ;
        }
    }
}
