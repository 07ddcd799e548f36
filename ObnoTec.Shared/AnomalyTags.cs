using Dawn;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Namespaced anomaly tags. Each entry is declared exactly once.
    /// </summary>
    internal static class AnomalyTags
    {
        /// <summary>
        /// The ZENRIRIX Monsters suite namespace.
        /// </summary>
        internal const string Namespace = "zenririx_monsters";

        /// <summary>
        /// Excludes the anomaly from the baseline emission cap's alarm accounting while not
        /// excluding it from the cap.
        /// </summary>
        internal static readonly NamespacedKey AlarmImmune = NamespacedKey.From(Namespace, "alarm_immune");
    }
}
