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
        Failed,
    }

    public class DungeonGenerator
    {
        public Dungeon CurrentDungeon;
        public GameObject Root;
        public int Seed;
        public bool ShouldRandomizeSeed = true;
        public GenerationStatus Status = GenerationStatus.NotStarted;
        public bool IsGenerating => Status != GenerationStatus.NotStarted
            && Status != GenerationStatus.Complete && Status != GenerationStatus.Failed;
    }

    public class RuntimeDungeon : MonoBehaviour
    {
        public DungeonGenerator Generator = new DungeonGenerator();
        public bool GenerateOnStart;
        public GameObject Root;
    }
}
