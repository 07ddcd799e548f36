// Stand-in for Dawn's DawnMoonInfo / DawnDungeonInfo (Dawn modding library replacement): a moon or dungeon with its key and tags.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Dawn
{
    public abstract class DawnTaggedInfo
    {
        private readonly HashSet<NamespacedKey> _tags;

        protected DawnTaggedInfo(IEnumerable<NamespacedKey> tags)
        {
            _tags = new HashSet<NamespacedKey>(tags ?? Enumerable.Empty<NamespacedKey>());
        }

        public IReadOnlyCollection<NamespacedKey> Tags => _tags;

        public bool HasTag(NamespacedKey tag) => tag != null && _tags.Contains(tag);

        public void AddTag(NamespacedKey tag)
        {
            if (tag != null)
            {
                _tags.Add(tag);
            }
        }
    }

    /// <summary>A moon: its key, the game's level and its tags.</summary>
    public sealed class DawnMoonInfo : DawnTaggedInfo, INamespaced<DawnMoonInfo>
    {
        private static readonly Regex LeadingNumber = new Regex(@"^\s*\d+\s*", RegexOptions.CultureInvariant);
        private static readonly Regex NotConfigSafe = new Regex(@"[=\n\t\\""'\[\]]", RegexOptions.CultureInvariant);

        public DawnMoonInfo(NamespacedKey<DawnMoonInfo> key, SelectableLevel level, IEnumerable<NamespacedKey> tags = null)
            : base(tags)
        {
            TypedKey = key ?? throw new ArgumentNullException(nameof(key));
            Level = level;
        }

        public NamespacedKey<DawnMoonInfo> TypedKey { get; }
        public NamespacedKey Key => TypedKey;
        public SelectableLevel Level { get; }

        /// <summary>The level's planet name as the game shows it, e.g. "41 Experimentation" (the key when there is no level).</summary>
        public string PlanetName => Level != null && !string.IsNullOrEmpty(Level.PlanetName) ? Level.PlanetName : TypedKey.Key;

        /// <summary>The planet name without its leading number: "41 Experimentation" gives "Experimentation".</summary>
        public string GetNumberlessPlanetName() => LeadingNumber.Replace(PlanetName, string.Empty).Trim();

        /// <summary>The numberless planet name without the characters a config key cannot hold.</summary>
        public string GetConfigName() => NotConfigSafe.Replace(GetNumberlessPlanetName(), string.Empty).Trim();

        public override string ToString() => TypedKey.ToString();
    }

    /// <summary>A dungeon (interior): its key and tags.</summary>
    public sealed class DawnDungeonInfo : DawnTaggedInfo, INamespaced<DawnDungeonInfo>
    {
        public DawnDungeonInfo(NamespacedKey<DawnDungeonInfo> key, IEnumerable<NamespacedKey> tags = null)
            : base(tags)
        {
            TypedKey = key ?? throw new ArgumentNullException(nameof(key));
        }

        public NamespacedKey<DawnDungeonInfo> TypedKey { get; }
        public NamespacedKey Key => TypedKey;

        public override string ToString() => TypedKey.ToString();
    }
}
