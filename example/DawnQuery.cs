// The example host's question to the Dawn replacement: which enemies are registered and how much each weighs inside on a moon.
using System.Collections.Generic;

namespace ObnoTec.Example
{
    internal static class DawnQuery
    {
        internal static IEnumerable<InsideEnemyWeight> InsideWeights(SelectableLevel moon, string moonKey, string dungeonKey)
        {
            yield break;
        }
    }
}
