using System;
using ObnoTec.Shared;

namespace RalraTec
{
    /// <summary>
    /// Feeds the Boiled One row of SpawnWeightTable into the shared contextual spawn weighting.
    /// </summary>
    internal sealed class BoiledOneSpawnWeights : ContextualSpawnWeights
    {
        internal BoiledOneSpawnWeights(
            Func<float> multiplier,
            Func<string> moonOverrides,
            Action<string> logWarning)
            : base(SpawnWeightTable.BoiledOne, "Boiled One", multiplier, moonOverrides, logWarning)
        {
        }
    }
}
