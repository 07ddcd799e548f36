// Stand-in for DunGen.Dungeon (DunGen, the game's dungeon generator): the generated dungeon and the list of its tiles.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace DunGen
{
    public class Dungeon : MonoBehaviour
    {
        private readonly List<Tile> _allTiles = new List<Tile>();
        private readonly List<Doorway> _doors = new List<Doorway>();

        public ReadOnlyCollection<Tile> AllTiles => _allTiles.AsReadOnly();

        public void AddTile(Tile tile)
        {
            if (tile != null && !_allTiles.Contains(tile))
            {
                tile.Dungeon = this;
                _allTiles.Add(tile);
            }
        }

        // Joins two doorways of two tiles, as the generator does when it places the second tile.
        public void Connect(Doorway a, Doorway b)
        {
            a.ConnectedDoorway = b;
            b.ConnectedDoorway = a;
            foreach (Doorway doorway in new[] { a, b })
            {
                Tile tile = doorway.Tile;
                if (tile == null)
                {
                    continue;
                }
                if (!tile.AllDoorways.Contains(doorway))
                {
                    tile.AllDoorways.Add(doorway);
                }
                tile.UnusedDoorways.Remove(doorway);
                if (!tile.UsedDoorways.Contains(doorway))
                {
                    tile.UsedDoorways.Add(doorway);
                }
                if (!_doors.Contains(doorway))
                {
                    _doors.Add(doorway);
                }
            }
        }

        public void Clear()
        {
            _allTiles.Clear();
            _doors.Clear();
        }
    }
}
