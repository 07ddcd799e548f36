// Stand-in for the core mod's BepInEx plug-in (ZENRIRIXCore replacement): makes "com.zenririx.core" a loaded plug-in.
using BepInEx;

namespace ZENRIRIXCore
{
    [BepInPlugin(GUID, "ZENRIRIX Core", "1.0.14")]
    public sealed class CorePlugin : BaseUnityPlugin
    {
        public const string GUID = "com.zenririx.core";
    }
}
