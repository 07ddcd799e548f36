// Stand-in for BepInEx.MetadataHelper (BepInEx): reads a plug-in type's attributes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace BepInEx
{
    public static class MetadataHelper
    {
        public static BepInPlugin GetMetadata(Type pluginType)
        {
            return pluginType.GetCustomAttributes(typeof(BepInPlugin), false).OfType<BepInPlugin>().FirstOrDefault();
        }

        public static BepInPlugin GetMetadata(object plugin) => GetMetadata(plugin.GetType());

        public static IEnumerable<BepInDependency> GetDependencies(Type plugin)
        {
            return plugin.GetCustomAttributes(typeof(BepInDependency), true).OfType<BepInDependency>();
        }

        public static T[] GetAttributes<T>(Type pluginType) where T : Attribute
        {
            return pluginType.GetCustomAttributes(typeof(T), true).OfType<T>().ToArray();
        }
    }
}
