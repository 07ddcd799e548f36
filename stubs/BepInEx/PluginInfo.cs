// Stand-in for BepInEx.PluginInfo (BepInEx): what the Chainloader knows of one loaded plug-in.
using System.Collections.Generic;

namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        /// <summary>
        /// Both lists start empty in this stub, while BepInEx's Chainloader fills them from the
        /// plug-in's attributes.
        /// </summary>
        public IEnumerable<BepInDependency> Dependencies { get; internal set; } = new List<BepInDependency>();
        public IEnumerable<BepInIncompatibility> Incompatibilities { get; internal set; } = new List<BepInIncompatibility>();
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        internal string TypeName { get; set; }
        internal System.Type Type { get; set; }

        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }
}
