// Stand-in for BepInEx.Bootstrap.Chainloader (BepInEx): finds plug-in assemblies, orders them by dependency and starts each plug-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");

        /// <summary>Every plug-in loaded so far, by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Messages for plug-ins skipped for missing or too old dependencies or incompatibilities.</summary>
        public static List<string> DependencyErrors { get; } = new List<string>();

        /// <summary>The object the plug-ins live on.</summary>
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Loads the plug-ins of every *.dll under <paramref name="pluginsDirectory"/>, plus the
        /// stand-in's own replacement plug-ins (Dawn, the core mod), ordered so that each plug-in
        /// comes after its dependencies; a plug-in whose hard dependency is missing or too old is skipped.
        /// </summary>
        public static void LoadPlugins(string pluginsDirectory)
        {
            var candidates = new List<PluginInfo>();
            // The stand-in's replacement plug-ins are always available.
            candidates.AddRange(FindPlugins(typeof(Chainloader).Assembly));

            if (!string.IsNullOrEmpty(pluginsDirectory) && Directory.Exists(pluginsDirectory))
            {
                foreach (string path in Directory.GetFiles(pluginsDirectory, "*.dll", SearchOption.AllDirectories)
                             .OrderBy(p => p, StringComparer.Ordinal))
                {
                    // Each DLL is loaded by reflection before its types are checked, so every
                    // assembly in the folder ends up loaded; BepInEx instead reads plug-in types
                    // with Mono.Cecil and loads only the assemblies of plug-ins it starts.
                    Assembly assembly = LoadAssembly(path);
                    if (assembly == null || assembly == typeof(Chainloader).Assembly)
                    {
                        continue;
                    }
                    candidates.AddRange(FindPlugins(assembly));
                }
            }
            else
            {
                Log.LogWarning($"Plugin directory not found: {pluginsDirectory}");
            }

            // One candidate per GUID: the newest version wins; already loaded GUIDs are kept.
            var byGuid = new Dictionary<string, PluginInfo>();
            foreach (PluginInfo candidate in candidates)
            {
                string guid = candidate.Metadata.GUID;
                if (PluginInfos.ContainsKey(guid))
                {
                    continue;
                }
                if (byGuid.TryGetValue(guid, out PluginInfo existing))
                {
                    if (existing.Type == candidate.Type)
                    {
                        continue;
                    }
                    Log.LogWarning($"Skipping [{candidate}] because a newer or equal version of it was found ([{existing}])");
                    if ((candidate.Metadata.Version ?? new Version()) > (existing.Metadata.Version ?? new Version()))
                    {
                        byGuid[guid] = candidate;
                    }
                    continue;
                }
                byGuid[guid] = candidate;
            }

            List<PluginInfo> ordered = TopologicalOrder(byGuid);
            Log.LogInfo($"{ordered.Count} plugin{(ordered.Count == 1 ? "" : "s")} to load");

            if (ManagerObject == null)
            {
                // BepInEx also calls DontDestroyOnLoad on this object so plug-ins survive scene
                // changes; this stub does not.
                ManagerObject = new GameObject("BepInEx_Manager");
            }

            var invalid = new HashSet<string>();
            // No plug-in is filtered by BepInProcess here, unlike BepInEx, which skips plug-ins
            // not meant for the running game process.
            foreach (PluginInfo plugin in ordered)
            {
                string guid = plugin.Metadata.GUID;
                // A hard dependency that was found but failed to load is reported here as missing;
                // BepInEx reports it separately, with a warning that a dependency was not loaded.
                if (!DependenciesMet(plugin, invalid))
                {
                    invalid.Add(guid);
                    continue;
                }

                try
                {
                    Log.LogInfo($"Loading [{plugin}]");
                    PluginInfos[guid] = plugin;
                    plugin.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(plugin.Type);
                }
                catch (Exception ex)
                {
                    invalid.Add(guid);
                    PluginInfos.Remove(guid);
                    Exception inner = ex is TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : ex;
                    Log.LogError($"Error loading [{plugin}] : {inner.Message}");
                    Log.LogDebug(inner);
                }
            }

            Log.LogMessage("Chainloader startup complete");
        }

        private static bool DependenciesMet(PluginInfo plugin, HashSet<string> invalid)
        {
            var missing = new List<BepInDependency>();
            foreach (BepInDependency dependency in plugin.Dependencies)
            {
                bool hard = (dependency.Flags & BepInDependency.DependencyFlags.HardDependency) != 0;
                if (!hard)
                {
                    continue;
                }
                if (!PluginInfos.TryGetValue(dependency.DependencyGUID, out PluginInfo dep) || invalid.Contains(dependency.DependencyGUID)
                    || (dep.Metadata.Version ?? new Version()) < dependency.MinimumVersion)
                {
                    missing.Add(dependency);
                }
            }
            if (missing.Count > 0)
            {
                string message = $"Could not load [{plugin}] because it has missing dependencies: " +
                    string.Join(", ", missing.Select(d => d.MinimumVersion == null || d.MinimumVersion == new Version()
                        ? d.DependencyGUID
                        : $"{d.DependencyGUID} (v{d.MinimumVersion} or newer)"));
                DependencyErrors.Add(message);
                Log.LogError(message);
                return false;
            }

            foreach (BepInIncompatibility incompatibility in plugin.Incompatibilities)
            {
                if (PluginInfos.ContainsKey(incompatibility.IncompatibilityGUID))
                {
                    string message = $"Could not load [{plugin}] because it is incompatible with: {incompatibility.IncompatibilityGUID}";
                    DependencyErrors.Add(message);
                    Log.LogError(message);
                    return false;
                }
            }
            return true;
        }

        private static List<PluginInfo> TopologicalOrder(Dictionary<string, PluginInfo> byGuid)
        {
            var result = new List<PluginInfo>();
            var state = new Dictionary<string, int>();
            foreach (string guid in byGuid.Keys.OrderBy(g => g, StringComparer.Ordinal))
            {
                Visit(guid, byGuid, state, result);
            }
            return result;
        }

        private static void Visit(string guid, Dictionary<string, PluginInfo> byGuid, Dictionary<string, int> state, List<PluginInfo> result)
        {
            if (!byGuid.TryGetValue(guid, out PluginInfo plugin))
            {
                return;
            }
            state.TryGetValue(guid, out int mark);
            if (mark == 2)
            {
                return;
            }
            if (mark == 1)
            {
                // The cycle is logged and cut at this plug-in, so loading goes on; BepInEx's
                // topological sort throws on a cycle and its startup stops with an error.
                Log.LogError($"Cyclic dependency involving [{plugin}]");
                return;
            }
            state[guid] = 1;
            foreach (BepInDependency dependency in plugin.Dependencies.OrderBy(d => d.DependencyGUID, StringComparer.Ordinal))
            {
                Visit(dependency.DependencyGUID, byGuid, state, result);
            }
            state[guid] = 2;
            result.Add(plugin);
        }

        private static Assembly LoadAssembly(string path)
        {
            try
            {
                AssemblyName name = AssemblyName.GetAssemblyName(path);
                try
                {
                    // The same assembly the host already references, when it does.
                    return Assembly.Load(name);
                }
                catch (Exception)
                {
                    return Assembly.LoadFrom(path);
                }
            }
            catch (BadImageFormatException)
            {
                return null;
            }
            catch (Exception ex)
            {
                Log.LogWarning($"Could not load assembly {Path.GetFileName(path)}: {ex.Message}");
                return null;
            }
        }

        private static IEnumerable<PluginInfo> FindPlugins(Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null).ToArray();
            }

            var found = new List<PluginInfo>();
            foreach (Type type in types)
            {
                if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type))
                {
                    continue;
                }
                BepInPlugin metadata = MetadataHelper.GetMetadata(type);
                if (metadata == null)
                {
                    continue;
                }
                if (string.IsNullOrEmpty(metadata.GUID) || metadata.Version == null)
                {
                    Log.LogWarning($"Skipping type [{type.FullName}] because its metadata is invalid");
                    continue;
                }
                found.Add(new PluginInfo
                {
                    Metadata = metadata,
                    Dependencies = MetadataHelper.GetDependencies(type).ToList(),
                    Incompatibilities = MetadataHelper.GetAttributes<BepInIncompatibility>(type),
                    Location = assembly.Location,
                    TypeName = type.FullName,
                    Type = type,
                });
            }
            return found;
        }
    }
}
