// Stand-in for DunGen.RuntimeDungeon and DunGen.DungeonGenerator (DunGen, the game's dungeon generator): the scene component that holds the generator and its current dungeon.
using UnityEngine;

namespace DunGen
{
    public enum GenerationStatus
    {
        NotStarted,
        PreProcessing,
        TileInjection,
        MainPath,
        Branching,
        PostProcessing,
        Complete,
    }

    public class DungeonGenerator
    {
        public Dungeon CurrentDungeon;
        public GameObject Root;
        public int Seed;
        public GenerationStatus Status = GenerationStatus.NotStarted;
    }

    public class RuntimeDungeon : MonoBehaviour
    {
        public DungeonGenerator Generator = new DungeonGenerator();
        public GameObject Root;
    }
}
