using Dawn;

using Unity.Netcode;
using UnityEngine;

namespace ObnoTec.Shared
{
    // Shared tag keys. The tag namespace is the same for every creature.
    internal static class AnomalyTags
    {
        internal const string Namespace = "zenririx_monsters";

        /// <summary>
        /// Every creature builds this key from the same namespace, so they all share it.
        /// </summary>
        internal static readonly NamespacedKey AlarmImmune =
            NamespacedKey.From(Namespace, "alarm_immune");
    }
}
