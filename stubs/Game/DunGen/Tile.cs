// Stand-in for DunGen.Tile (DunGen, the game's dungeon generator): one room of the generated dungeon, its bounds and doorways.
using System.Collections.Generic;
using UnityEngine;

namespace DunGen
{
    public class Tile : MonoBehaviour
    {
        // The room's box in the tile's own space, as the dungeon's layout gave it.
        public Bounds LocalBounds = new Bounds(Vector3.zero, Vector3.one);
        public List<Doorway> AllDoorways = new List<Doorway>();
        public List<Doorway> UsedDoorways = new List<Doorway>();
        public List<Doorway> UnusedDoorways = new List<Doorway>();
        public Dungeon Dungeon;

        // The room's box in world space (an axis-aligned box around the turned local box).
        public Bounds Bounds
        {
            get
            {
                Vector3 c = LocalBounds.center;
                Vector3 e = LocalBounds.extents;
                Bounds world = new Bounds(transform.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = new Vector3(
                        (i & 1) == 0 ? c.x - e.x : c.x + e.x,
                        (i & 2) == 0 ? c.y - e.y : c.y + e.y,
                        (i & 4) == 0 ? c.z - e.z : c.z + e.z);
                    world.Encapsulate(transform.TransformPoint(corner));
                }
                return world;
            }
        }
    }
}
