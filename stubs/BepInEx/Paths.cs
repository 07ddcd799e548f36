// Stand-in for BepInEx.Paths (BepInEx): where configs and plug-ins live; settable by the host.
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        private static string s_BepInExRootPath = Path.Combine(AppContext.BaseDirectory, "BepInEx");
        private static string s_ConfigPath;
        private static string s_PluginPath;

        public static string BepInExRootPath
        {
            get => s_BepInExRootPath;
            set => s_BepInExRootPath = value;
        }

        /// <summary>The folder of the plug-ins' .cfg files (BepInEx/config by default).</summary>
        public static string ConfigPath
        {
            get => s_ConfigPath ?? Path.Combine(s_BepInExRootPath, "config");
            set => s_ConfigPath = value;
        }

        public static string PluginPath
        {
            get => s_PluginPath ?? Path.Combine(s_BepInExRootPath, "plugins");
            set => s_PluginPath = value;
        }

        public static string GameRootPath => AppContext.BaseDirectory;

        public static string BepInExConfigPath => Path.Combine(ConfigPath, "BepInEx.cfg");
    }
}
