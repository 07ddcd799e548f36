// Stand-in for BepInEx.Paths (BepInEx): where configs live; settable by the host.
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        private static string s_BepInExRootPath = Path.Combine(AppContext.BaseDirectory, "BepInEx");
        private static string s_ConfigPath;

        /// <summary>The folder of the plug-ins' .cfg files (BepInEx/config by default).</summary>
        public static string ConfigPath
        {
            get => s_ConfigPath ?? Path.Combine(s_BepInExRootPath, "config");
            set => s_ConfigPath = value;
        }
    }
}
