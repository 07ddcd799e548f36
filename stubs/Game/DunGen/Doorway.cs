// Stand-in for DunGen.Doorway (DunGen, the game's dungeon generator): a connection point of a tile, linked to its partner on the next tile.
using UnityEngine;

namespace DunGen
{
    public class Doorway : MonoBehaviour
    {
        public Doorway ConnectedDoorway;
        public Vector2 Size = new Vector2(2f, 3f);

        private Tile _tile;

        public Tile Tile
        {
            get
            {
                if (_tile == null)
                {
                    _tile = gameObject.GetComponentInParent<Tile>();
                }
                return _tile;
            }
            internal set { _tile = value; }
        }
    }
}
