// Stand-in for Dawn's enemy definition builders (Dawn modding library replacement): collect what DawnLib.DefineEnemy registers.
using System;
using System.Collections.Generic;

namespace Dawn
{
    public sealed class EnemyInfoBuilder
    {
        private readonly NamespacedKey<DawnEnemyInfo> _key;
        private readonly EnemyType _enemyType;
        private readonly List<NamespacedKey> _tags = new List<NamespacedKey>();
        private DawnEnemyLocationInfo _inside;
        private string _bestiaryText;
        private string _nameKeyword;

        internal EnemyInfoBuilder(NamespacedKey<DawnEnemyInfo> key, EnemyType enemyType)
        {
            _key = key;
            _enemyType = enemyType;
        }

        public EnemyInfoBuilder DefineInside(Action<EnemyLocationBuilder> callback)
        {
            _inside = BuildLocation(callback);
            return this;
        }

        public EnemyInfoBuilder CreateBestiaryNode(string bestiaryText)
        {
            _bestiaryText = bestiaryText;
            return this;
        }

        public EnemyInfoBuilder CreateNameKeyword(string keyword)
        {
            _nameKeyword = keyword;
            return this;
        }

        public EnemyInfoBuilder AddTag(NamespacedKey tag)
        {
            if (tag != null && !_tags.Contains(tag))
            {
                _tags.Add(tag);
            }
            return this;
        }

        public EnemyInfoBuilder AddTags(IEnumerable<NamespacedKey> tags)
        {
            if (tags != null)
            {
                foreach (NamespacedKey tag in tags)
                {
                    AddTag(tag);
                }
            }
            return this;
        }

        private static DawnEnemyLocationInfo BuildLocation(Action<EnemyLocationBuilder> callback)
        {
            var builder = new EnemyLocationBuilder();
            callback?.Invoke(builder);
            return builder.Build();
        }

        internal DawnEnemyInfo Build()
        {
            return new DawnEnemyInfo(_key, _enemyType, _tags, _inside, _bestiaryText, _nameKeyword);
        }
    }

    public sealed class EnemyLocationBuilder
    {
        private readonly WeightTableBuilder _weights = new WeightTableBuilder();

        internal EnemyLocationBuilder()
        {
        }

        public EnemyLocationBuilder SetWeights(Action<WeightTableBuilder> callback)
        {
            callback?.Invoke(_weights);
            return this;
        }

        internal DawnEnemyLocationInfo Build() => new DawnEnemyLocationInfo(_weights.Global, _weights.PerMoon);
    }

    public sealed class WeightTableBuilder
    {
        internal IWeighted Global { get; private set; }
        internal Dictionary<NamespacedKey, IWeighted> PerMoon { get; } = new Dictionary<NamespacedKey, IWeighted>();

        internal WeightTableBuilder()
        {
        }

        /// <summary>The weight on every moon; a provider that is also IContextualWeighted&lt;SpawnWeightContext&gt; is asked with the context.</summary>
        public WeightTableBuilder SetGlobalWeight(IWeighted weight)
        {
            Global = weight;
            return this;
        }

        public WeightTableBuilder SetGlobalWeight(int weight) => SetGlobalWeight(new FixedWeight(weight));

        /// <summary>The weight on one moon, in place of the global one.</summary>
        public WeightTableBuilder AddWeight(NamespacedKey<DawnMoonInfo> moon, IWeighted weight)
        {
            if (moon != null && weight != null)
            {
                PerMoon[moon] = weight;
            }
            return this;
        }

        public WeightTableBuilder AddWeight(NamespacedKey<DawnMoonInfo> moon, int weight) => AddWeight(moon, new FixedWeight(weight));
    }
}
