// Stand-in for Dawn's DawnEnemyInfo (Dawn modding library replacement): one registered enemy with its weights, bestiary text, keyword and tags.
using System.Collections.Generic;
using UnityEngine;

namespace Dawn
{
    public sealed class DawnEnemyInfo : DawnTaggedInfo, INamespaced<DawnEnemyInfo>
    {
        internal DawnEnemyInfo(NamespacedKey<DawnEnemyInfo> key, EnemyType enemyType, IEnumerable<NamespacedKey> tags,
            DawnEnemyLocationInfo inside, string bestiaryText, string nameKeyword)
            : base(tags)
        {
            TypedKey = key;
            EnemyType = enemyType;
            Inside = inside;
            BestiaryText = bestiaryText;
            NameKeyword = nameKeyword;
        }

        public NamespacedKey<DawnEnemyInfo> TypedKey { get; }
        public NamespacedKey Key => TypedKey;
        public EnemyType EnemyType { get; }

        /// <summary>The enemy's prefab (its EnemyType's enemyPrefab).</summary>
        public GameObject Prefab => EnemyType != null ? EnemyType.enemyPrefab : null;

        /// <summary>Inside (dungeon) spawning, or null when the enemy was not defined inside.</summary>
        public DawnEnemyLocationInfo Inside { get; }

        /// <summary>The terminal bestiary text, or null.</summary>
        public string BestiaryText { get; }

        /// <summary>The terminal name keyword, or null.</summary>
        public string NameKeyword { get; }

        /// <summary>The inside spawn weight in this context; 0 when the enemy does not spawn inside.</summary>
        public int GetInsideWeight(SpawnWeightContext context) => Inside != null ? Inside.GetWeight(context) : 0;

        public override string ToString() => TypedKey.ToString();
    }

    /// <summary>Spawning in one kind of place (inside, outside, daytime): the weight provider.</summary>
    public sealed class DawnEnemyLocationInfo
    {
        internal DawnEnemyLocationInfo(IWeighted globalWeight, IReadOnlyDictionary<NamespacedKey, IWeighted> moonWeights)
        {
            GlobalWeight = globalWeight;
            MoonWeights = moonWeights ?? new Dictionary<NamespacedKey, IWeighted>();
        }

        /// <summary>The provider set with SetGlobalWeight (may also be contextual), or null.</summary>
        public IWeighted GlobalWeight { get; }

        /// <summary>Per-moon providers set with AddWeight; they win over the global one on their moon.</summary>
        public IReadOnlyDictionary<NamespacedKey, IWeighted> MoonWeights { get; }

        /// <summary>
        /// The weight for a context: a per-moon provider for the context's moon if any, else the
        /// global one; a provider that is contextual is asked with the context, any other gives
        /// its plain weight. Never below 0.
        /// </summary>
        public int GetWeight(SpawnWeightContext context)
        {
            IWeighted provider = GlobalWeight;
            if (context?.Moon != null && MoonWeights.TryGetValue(context.Moon.TypedKey, out IWeighted perMoon))
            {
                provider = perMoon;
            }
            if (provider == null)
            {
                return 0;
            }
            int weight = context != null && provider is IContextualWeighted<SpawnWeightContext> contextual
                ? contextual.GetWeight(context)
                : provider.GetWeight();
            return weight < 0 ? 0 : weight;
        }
    }
}
