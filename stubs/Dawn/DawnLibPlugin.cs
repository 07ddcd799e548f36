// Stand-in for Dawn's BepInEx plug-in (Dawn modding library replacement): makes "com.github.teamxiaolan.dawnlib" a loaded plug-in.
using BepInEx;
using BepInEx.Logging;

namespace Dawn
{
    [BepInPlugin(DawnLib.PLUGIN_GUID, "DawnLib", "1.0.0")]
    public sealed class DawnLibPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log { get; private set; }

        private void Awake()
        {
            Log = Logger;
        }
    }
}
