using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Looks up other plug-ins the Chainloader has loaded, for optional bridges that bind to
    /// them by reflection.
    /// </summary>
    internal static class LoadedPlugins
    {
        /// <summary>
        /// The assembly of the loaded plug-in with this GUID; false when it is not loaded.
        /// </summary>
        internal static bool TryGetAssembly(string guid, out Assembly assembly)
        {
            assembly = null;
            if (string.IsNullOrEmpty(guid)
                || Chainloader.PluginInfos == null
                || !Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info)
                || info == null
                || info.Instance == null)
            {
                return false;
            }

            assembly = info.Instance.GetType().Assembly;
            return true;
        }
    }
}
