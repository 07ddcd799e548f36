using System;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace ObnoTec.Shared
{
    /// <summary>
    /// The first steps every plug-in's Awake takes: run the assembly's network initialisers and
    /// load the asset bundle that ships next to the plug-in's DLL.
    /// </summary>
    internal static class PluginBoot
    {
        /// <summary>
        /// Runs every static, parameterless method marked [RuntimeInitializeOnLoadMethod] in the
        /// assembly, as Unity would at load. These are the RPC and NetworkVariable registrations
        /// that a netcode patcher adds to each NetworkBehaviour. A failing initialiser is logged
        /// and the others still run.
        /// </summary>
        internal static void InitializeNetcodeRpcs(Assembly assembly, ManualLogSource log)
        {
            if (assembly == null)
            {
                log?.LogError("Netcode initialisers not run: no plug-in assembly was given.");
                return;
            }

            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException exception)
            {
                // The types that did load still get their initialisers.
                log?.LogWarning($"Some types of {assembly.GetName().Name} could not be loaded: {exception.LoaderExceptions?.Length ?? 0} failed.");
                types = exception.Types;
            }

            const BindingFlags Flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (Type type in types)
            {
                if (type == null || type.ContainsGenericParameters)
                {
                    continue;
                }

                foreach (MethodInfo method in type.GetMethods(Flags))
                {
                    if (method.ContainsGenericParameters
                        || method.GetParameters().Length != 0
                        || !method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false))
                    {
                        continue;
                    }

                    try
                    {
                        method.Invoke(null, null);
                    }
                    catch (Exception exception)
                    {
                        Exception cause = exception is TargetInvocationException { InnerException: not null } wrapped
                            ? wrapped.InnerException
                            : exception;
                        log?.LogError($"Netcode initialiser {type.FullName}.{method.Name} failed: {cause}");
                    }
                }
            }
        }

        /// <summary>
        /// Loads the bundle file that sits next to the plug-in's DLL. A missing or unreadable file
        /// is logged as an error and gives null.
        /// </summary>
        internal static AssetBundle LoadBundle(Assembly assembly, string fileName, ManualLogSource log)
        {
            string directory = assembly == null || string.IsNullOrEmpty(assembly.Location)
                ? null
                : Path.GetDirectoryName(assembly.Location);
            if (string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(fileName))
            {
                log?.LogError($"Asset bundle '{fileName}' not loaded: the plug-in's folder is unknown.");
                return null;
            }

            string path = Path.Combine(directory, fileName);
            if (!File.Exists(path))
            {
                log?.LogError($"Asset bundle '{fileName}' is missing; it belongs next to the plug-in at '{path}'.");
                return null;
            }

            try
            {
                AssetBundle bundle = AssetBundle.LoadFromFile(path);
                if (bundle == null)
                {
                    log?.LogError($"Asset bundle '{path}' could not be loaded.");
                }
                return bundle;
            }
            catch (Exception exception)
            {
                log?.LogError($"Asset bundle '{path}' could not be loaded: {exception.Message}");
                return null;
            }
        }
    }
}
