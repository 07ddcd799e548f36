// Stand-in for Dawn's weight providers and spawn context (Dawn modding library replacement).
namespace Dawn
{
    /// <summary>A spawn weight that needs no context.</summary>
    public interface IWeighted
    {
        int GetWeight();
    }

    /// <summary>A spawn weight that depends on a context (for enemies: the moon and the dungeon).</summary>
    public interface IContextualWeighted<in TContext>
    {
        int GetWeight(TContext context);
    }

    /// <summary>A fixed weight.</summary>
    public sealed class FixedWeight : IWeighted
    {
        public FixedWeight(int weight)
        {
            Weight = weight;
        }

        public int Weight { get; }

        public int GetWeight() => Weight;
    }

    /// <summary>Where a spawn is being weighed: the moon and the dungeon (either may be null).</summary>
    public sealed class SpawnWeightContext
    {
        public SpawnWeightContext(DawnMoonInfo moon, DawnDungeonInfo dungeon)
        {
            Moon = moon;
            Dungeon = dungeon;
        }

        public DawnMoonInfo Moon { get; }
        public DawnDungeonInfo Dungeon { get; }
    }
}
