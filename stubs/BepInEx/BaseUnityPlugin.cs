// Stand-in for BepInEx.BaseUnityPlugin (BepInEx): the plug-in base; its constructor makes Logger and Config as BepInEx does.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = MetadataHelper.GetMetadata(this);
            if (metadata == null)
            {
                throw new InvalidOperationException("Can't create an instance of " + GetType().FullName +
                    " because it inherits from BaseUnityPlugin and the BepInPlugin attribute is missing.");
            }

            if (Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo pluginInfo))
            {
                Info = pluginInfo;
            }
            else
            {
                // The fallback PluginInfo built here has no BepInProcess filters, which BepInEx
                // also records when a plug-in is made outside the chainloader.
                Info = new PluginInfo
                {
                    Metadata = metadata,
                    Dependencies = MetadataHelper.GetDependencies(GetType()).ToList(),
                    Incompatibilities = MetadataHelper.GetAttributes<BepInIncompatibility>(GetType()),
                    Location = GetType().Assembly.Location,
                    TypeName = GetType().FullName,
                    Type = GetType(),
                };
            }
            Info.Instance = this;

            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            // As in BepInEx, the file is not written until a setting is bound (or Save is called).
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}
