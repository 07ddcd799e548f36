// The example host's question to the Dawn replacement: which enemies are registered and how much each weighs inside on a moon.
using System.Collections.Generic;
using Dawn;

namespace ObnoTec.Example
{
    internal static class DawnQuery
    {
        /// <summary>The moon as Dawn knows it: Experimentation, a free moon.</summary>
        internal static DawnMoonInfo Moon(SelectableLevel level) =>
            new DawnMoonInfo(MoonKeys.Experimentation, level, new[] { Tags.Free });

        /// <summary>The interior as Dawn knows it: the facility.</summary>
        internal static DawnDungeonInfo Dungeon() =>
            new DawnDungeonInfo(DungeonKeys.FacilityFlow, new[] { Tags.Factory, Tags.Industrial });

        internal static IEnumerable<InsideEnemyWeight> InsideWeights(SpawnWeightContext context)
        {
            foreach (KeyValuePair<DawnEnemyInfo, int> entry in DawnLib.GetInsideWeights(context))
            {
                yield return new InsideEnemyWeight(entry.Key.Key.ToString(), entry.Key.EnemyType, entry.Value);
            }
        }
    }
}
