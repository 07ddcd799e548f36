/*
 * Configures Locust spawn weights by passing the Locust table, the name and the supplied callbacks
 * to ContextualSpawnWeights.
 */
using System;
using ObnoTec.Shared;

namespace SydeRio
{
    internal sealed class LocustSpawnWeights : ContextualSpawnWeights
    {
        internal LocustSpawnWeights(
            Func<float> multiplier,
            Func<string> moonOverrides,
            Action<string> logWarning)
            : base(SpawnWeightTable.Locust, "Locust", multiplier, moonOverrides, logWarning)
        {
        }
    }
}
