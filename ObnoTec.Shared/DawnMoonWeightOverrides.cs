using Dawn;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Bridges the Dawn-free <see cref="MoonWeightOverrides"/> catalogue to the contract's
    /// moon model by passing it the moon's key, config name and numberless planet name.
    /// </summary>
    internal static class DawnMoonWeightOverrides
    {
        internal static int Resolve(this MoonWeightOverrides overrides, DawnMoonInfo moon, int authoredWeight)
        {
            // Without overrides or a moon, the authored weight passes through unchanged.
            if (overrides == null || moon == null)
            {
                return authoredWeight;
            }

            // A moon with no typed key passes null for both key forms.
            return overrides.Resolve(
                moon.TypedKey?.ToString(),
                moon.TypedKey?.Key,
                moon.GetConfigName(),
                moon.GetNumberlessPlanetName(),
                authoredWeight);
        }
    }
}
