// Stand-in for the core mod's interior placement service (ZENRIRIXCompany replacement): builds poses from the current dungeon's tiles.
using System;
using System.Collections;
using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace ZENRIRIXCompany.Facility.Interior.Placement
{
    public static class InteriorPlacementService
    {
        /// <summary>
        /// Walks the current dungeon's tiles and reports one pose through <paramref name="onPlan"/>
        /// (false and null when no tile can take the fixture). Yields whenever
        /// <paramref name="shouldYield"/> says the caller's frame budget is spent.
        /// Rules: excluded tiles are never offered; the room holding the main entrance only when
        /// the request allows it; with JudgeTileByFloor the footprint plus its clearance must fit
        /// the tile's floor. The preferred tile comes first, then the tiles in dungeon order; a
        /// tile must lie at least MinEntranceDistance along the doorway path from the main
        /// entrance (tier 0). When none does, the farthest usable tile is offered as tier 1.
        /// </summary>
        public static IEnumerator TryBuildPlanBudgeted(InteriorPlacementRequest request, Action<bool, InteriorPlacementPlan> onPlan,
            Func<bool> shouldYield)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            Dungeon dungeon = CurrentDungeon();
            if (dungeon == null || dungeon.AllTiles.Count == 0)
            {
                onPlan?.Invoke(false, null);
                yield break;
            }

            IList<Tile> tiles = dungeon.AllTiles;
            Vector3 entrance;
            Tile entranceTile = FindEntrance(tiles, out entrance);
            Dictionary<Tile, List<KeyValuePair<Vector3, float>>> reach = EntranceReach(tiles, entranceTile, entrance);

            var order = new List<Tile>(tiles.Count);
            if (request.PreferredTile != null && tiles.Contains(request.PreferredTile))
            {
                order.Add(request.PreferredTile);
            }
            foreach (Tile tile in tiles)
            {
                if (tile != null && tile != request.PreferredTile)
                {
                    order.Add(tile);
                }
            }

            PlacementPose? fallback = null;
            foreach (Tile tile in order)
            {
                if (shouldYield != null && shouldYield())
                {
                    yield return null;
                }
                if (tile == null || (request.ExcludedTiles != null && request.ExcludedTiles.Contains(tile)))
                {
                    continue;
                }
                if (!request.AllowEntranceRoom && tile == entranceTile)
                {
                    continue;
                }
                if (!TryPose(request, tile, reach, entrance, out PlacementPose pose))
                {
                    continue;
                }
                if (pose.EntrancePathDistance >= request.MinEntranceDistance)
                {
                    onPlan?.Invoke(true, new InteriorPlacementPlan(pose, 0, request));
                    yield break;
                }
                if (fallback == null || pose.EntrancePathDistance > fallback.Value.EntrancePathDistance)
                {
                    fallback = pose;
                }
            }

            if (fallback != null)
            {
                onPlan?.Invoke(true, new InteriorPlacementPlan(fallback.Value, 1, request));
            }
            else
            {
                onPlan?.Invoke(false, null);
            }
        }

        /// <summary>The current dungeon (RoundManager's generator), or null.</summary>
        public static Dungeon CurrentDungeon()
        {
            RoundManager manager = RoundManager.Instance;
            if (manager == null || manager.dungeonGenerator == null || manager.dungeonGenerator.Generator == null)
            {
                return null;
            }
            return manager.dungeonGenerator.Generator.CurrentDungeon;
        }

        /// <summary>
        /// The main entrance inside the dungeon (the inner door of entrance 0) and the tile holding
        /// it; without one, the dungeon's first tile and its floor centre.
        /// </summary>
        public static Tile FindEntrance(IList<Tile> tiles, out Vector3 entrance)
        {
            foreach (EntranceTeleport door in UnityEngine.Object.FindObjectsByType<EntranceTeleport>(FindObjectsSortMode.None))
            {
                if (door == null || door.isEntranceToBuilding || door.entranceId != 0)
                {
                    continue;
                }
                Vector3 point = door.transform.position;
                foreach (Tile tile in tiles)
                {
                    if (tile != null && Contains(tile.Bounds, point))
                    {
                        entrance = point;
                        return tile;
                    }
                }
            }
            Tile first = tiles.Count > 0 ? tiles[0] : null;
            entrance = first != null ? FloorCentre(first.Bounds) : Vector3.zero;
            return first;
        }

        private static bool Contains(Bounds bounds, Vector3 point)
        {
            // A door sits on the room's edge or floor, so the box is grown a little.
            Bounds grown = bounds;
            grown.Expand(0.5f);
            return grown.Contains(point);
        }

        private static Vector3 FloorCentre(Bounds bounds)
        {
            Vector3 c = bounds.center;
            return new Vector3(c.x, bounds.min.y, c.z);
        }

        /// <summary>
        /// For every tile, the points where a walker from the entrance first enters it (its
        /// doorways) with the path length to each: shortest paths over the doorway graph.
        /// </summary>
        private static Dictionary<Tile, List<KeyValuePair<Vector3, float>>> EntranceReach(IList<Tile> tiles, Tile entranceTile, Vector3 entrance)
        {
            var reach = new Dictionary<Tile, List<KeyValuePair<Vector3, float>>>();
            if (entranceTile == null)
            {
                return reach;
            }
            var best = new Dictionary<Doorway, float>();
            var queue = new List<KeyValuePair<Doorway, float>>();
            // Leaving the entrance room through each of its doorways.
            foreach (Doorway door in entranceTile.UsedDoorways)
            {
                if (door == null)
                {
                    continue;
                }
                Relax(best, queue, door, Vector3.Distance(entrance, door.transform.position));
            }
            while (queue.Count > 0)
            {
                int pick = 0;
                for (int i = 1; i < queue.Count; i++)
                {
                    if (queue[i].Value < queue[pick].Value)
                    {
                        pick = i;
                    }
                }
                KeyValuePair<Doorway, float> current = queue[pick];
                queue.RemoveAt(pick);
                if (best.TryGetValue(current.Key, out float known) && known < current.Value)
                {
                    continue;
                }
                Doorway through = current.Key.ConnectedDoorway;
                if (through == null || through.Tile == null)
                {
                    continue;
                }
                // Crossing the doorway pair costs their distance apart (usually nothing).
                float arrived = current.Value + Vector3.Distance(current.Key.transform.position, through.transform.position);
                Tile next = through.Tile;
                if (!reach.TryGetValue(next, out List<KeyValuePair<Vector3, float>> entries))
                {
                    entries = new List<KeyValuePair<Vector3, float>>();
                    reach[next] = entries;
                }
                entries.Add(new KeyValuePair<Vector3, float>(through.transform.position, arrived));
                foreach (Doorway onward in next.UsedDoorways)
                {
                    if (onward == null || onward == through)
                    {
                        continue;
                    }
                    Relax(best, queue, onward, arrived + Vector3.Distance(through.transform.position, onward.transform.position));
                }
            }
            reach[entranceTile] = new List<KeyValuePair<Vector3, float>> { new KeyValuePair<Vector3, float>(entrance, 0f) };
            return reach;
        }

        private static void Relax(Dictionary<Doorway, float> best, List<KeyValuePair<Doorway, float>> queue, Doorway door, float distance)
        {
            if (best.TryGetValue(door, out float known) && known <= distance)
            {
                return;
            }
            best[door] = distance;
            queue.Add(new KeyValuePair<Doorway, float>(door, distance));
        }

        /// <summary>
        /// The pose in one tile: on the floor, set back from the nearest used doorway as far as
        /// the room allows, front toward that doorway (a free-standing fixture stands in the
        /// middle). False when JudgeTileByFloor is set and the footprint with its clearance does
        /// not fit the floor.
        /// </summary>
        private static bool TryPose(InteriorPlacementRequest request, Tile tile, Dictionary<Tile, List<KeyValuePair<Vector3, float>>> reach,
            Vector3 entrance, out PlacementPose pose)
        {
            pose = default;
            Bounds bounds = tile.Bounds;
            Vector3 centre = FloorCentre(bounds);
            FixtureFootprint footprint = request.Footprint;
            float clearance = Mathf.Max(0f, request.FreeStandingClearanceRadiusMeters);

            Vector3 facing = Vector3.forward;
            Doorway nearest = NearestDoorway(tile, centre);
            if (nearest != null)
            {
                Vector3 toward = nearest.transform.position - centre;
                toward.y = 0f;
                if (toward.sqrMagnitude > 0.0001f)
                {
                    facing = toward.normalized;
                }
            }
            Quaternion rotation = Quaternion.LookRotation(facing, Vector3.up);

            // Half the room along the fixture's depth (facing) and width (right) axes.
            Vector3 extents = bounds.extents;
            Vector3 right = rotation * Vector3.right;
            float halfDepthRoom = Mathf.Abs(facing.x) * extents.x + Mathf.Abs(facing.z) * extents.z;
            float halfWidthRoom = Mathf.Abs(right.x) * extents.x + Mathf.Abs(right.z) * extents.z;
            float needDepth = footprint.Depth * 0.5f + clearance;
            float needWidth = footprint.Width * 0.5f + clearance;
            if (request.JudgeTileByFloor && (needDepth > halfDepthRoom || needWidth > halfWidthRoom || footprint.Height > bounds.size.y))
            {
                return false;
            }

            Vector3 position = centre;
            if (request.Role == InteriorPlacementRole.RoomScreen)
            {
                float setBack = Mathf.Max(0f, halfDepthRoom - needDepth);
                position = centre - facing * setBack;
            }

            pose = new PlacementPose(tile, position, rotation, EntrancePathDistance(tile, position, reach, entrance));
            return true;
        }

        private static Doorway NearestDoorway(Tile tile, Vector3 centre)
        {
            Doorway best = null;
            float bestSquaredDistance = float.PositiveInfinity;
            foreach (Doorway door in tile.UsedDoorways)
            {
                if (door == null)
                {
                    continue;
                }
                Vector3 toward = door.transform.position - centre;
                toward.y = 0f;
                float squared = toward.sqrMagnitude;
                if (squared < 0.0001f || squared >= bestSquaredDistance)
                {
                    continue;
                }
                bestSquaredDistance = squared;
                best = door;
            }
            return best;
        }

        private static float EntrancePathDistance(Tile tile, Vector3 position, Dictionary<Tile, List<KeyValuePair<Vector3, float>>> reach, Vector3 entrance)
        {
            if (reach.TryGetValue(tile, out List<KeyValuePair<Vector3, float>> entries) && entries.Count > 0)
            {
                float best = float.PositiveInfinity;
                foreach (KeyValuePair<Vector3, float> entry in entries)
                {
                    best = Mathf.Min(best, entry.Value + Vector3.Distance(entry.Key, position));
                }
                return best;
            }
            // A tile the doorway graph does not reach: the straight line.
            return Vector3.Distance(entrance, position);
        }
    }
}
