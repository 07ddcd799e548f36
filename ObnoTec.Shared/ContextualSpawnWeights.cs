/*
 * Computes spawn weights for a creature in two forms. The context-free weight is the table's
 * default weight scaled by the config multiplier. The contextual weight maps the moon to a tier
 * and reads that tier's authored weight. It then lets the moon override catalogue resolve the
 * final moon weight, maps the dungeon to an interior class, and scales the moon weight by that
 * class's multiplier and the config multiplier. The multiplier delegate is called on every weight
 * request, so a changed config value applies to the next call.
 */
using System;
using Dawn;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Shared contextual weighting contract. Keeping the exact method shapes centralized
    /// avoids one byte-identical source copy per creature while letting each plugin retain
    /// its own config-backed multiplier and table value.
    /// </summary>
    internal abstract class ContextualSpawnWeights : IWeighted, IContextualWeighted<SpawnWeightContext>
    {
        private readonly SpawnWeightTable _table;
        private readonly Func<float> _multiplier;
        private readonly MoonWeightOverrides _moonOverrides;

        protected ContextualSpawnWeights(
            SpawnWeightTable table,
            string creatureName,
            Func<float> multiplier,
            Func<string> moonOverrides,
            Action<string> logWarning)
        {
            _table = table;
            _multiplier = multiplier ?? throw new ArgumentNullException(nameof(multiplier));
            // Built once per instance from the override text delegate; the creature name and the
            // warning callback go along with it.
            _moonOverrides = new MoonWeightOverrides(moonOverrides, logWarning, creatureName);
        }

        public int GetWeight()
        {
            // An interior multiplier of 1 is used because this overload has no dungeon to
            // classify.
            return SpawnWeightTable.Scale(_table.DefaultWeight, 1f, _multiplier());
        }

        public int GetWeight(SpawnWeightContext context)
        {
            var authoredMoonWeight = _table.GetMoonWeight(GetMoonTier(context.Moon));
            // The tier's authored weight is passed as the fallback; a null moon or null catalogue
            // returns it unchanged.
            var moonWeight = DawnMoonWeightOverrides.Resolve(_moonOverrides, context.Moon, authoredMoonWeight);
            var interiorMultiplier = _table.GetInteriorMultiplier(GetInterior(context.Dungeon));
            return SpawnWeightTable.Scale(moonWeight, interiorMultiplier, _multiplier());
        }

        private static SpawnWeightTable.MoonTier GetMoonTier(DawnMoonInfo moon)
        {
            if (moon == null)
            {
                return SpawnWeightTable.MoonTier.Default;
            }

            var key = moon.TypedKey;
            // Company, unimplemented and Test moons are checked before any named moon, so they are
            // Disabled even if other rules would match.
            if (moon.HasTag(Tags.Company)
                || moon.HasTag(Tags.Unimplemented)
                || KeyEquals(key, MoonKeys.Test))
            {
                return SpawnWeightTable.MoonTier.Disabled;
            }

            if (KeyEquals(key, MoonKeys.Experimentation))
            {
                return SpawnWeightTable.MoonTier.Experimentation;
            }

            if (KeyEquals(key, MoonKeys.Assurance) || KeyEquals(key, MoonKeys.Vow))
            {
                return SpawnWeightTable.MoonTier.AssuranceVow;
            }

            if (KeyEquals(key, MoonKeys.Offense) || KeyEquals(key, MoonKeys.March) || KeyEquals(key, MoonKeys.Embrion))
            {
                return SpawnWeightTable.MoonTier.OffenseMarchEmbrion;
            }

            if (KeyEquals(key, MoonKeys.Adamance))
            {
                return SpawnWeightTable.MoonTier.Adamance;
            }

            if (KeyEquals(key, MoonKeys.Rend) || KeyEquals(key, MoonKeys.Dine))
            {
                return SpawnWeightTable.MoonTier.RendDine;
            }

            if (KeyEquals(key, MoonKeys.Titan) || KeyEquals(key, MoonKeys.Artifice) || KeyEquals(key, MoonKeys.Liquidation))
            {
                return SpawnWeightTable.MoonTier.TitanArtificeLiquidation;
            }

            // The Paid tag is checked only after every named moon, so a named paid moon keeps its
            // own tier, and only unlisted paid moons fall into Paid.
            if (moon.HasTag(Tags.Paid))
            {
                return SpawnWeightTable.MoonTier.Paid;
            }

            return SpawnWeightTable.MoonTier.Default;
        }

        private SpawnWeightTable.Interior GetInterior(DawnDungeonInfo dungeon)
        {
            if (dungeon == null)
            {
                return SpawnWeightTable.Interior.Unknown;
            }

            var key = dungeon.TypedKey;
            // When the table asks for broad tags, Bunker also counts as a facility, and Lavish or
            // Eerie also count as a mansion.
            var broadTags = _table.BroadInteriorTags;
            // The three flags are worked out separately, so one dungeon can raise more than one;
            // ClassifyInterior gets all three and picks the result.
            var facility = KeyEquals(key, DungeonKeys.FacilityFlow)
                || KeyEquals(key, DungeonKeys.FacilityFlowThreeExits)
                || KeyEquals(key, DungeonKeys.FacilityFlowExtraLarge)
                || dungeon.HasTag(Tags.Industrial)
                || dungeon.HasTag(Tags.Mechanical)
                || dungeon.HasTag(Tags.Factory)
                || (broadTags && dungeon.HasTag(Tags.Bunker));
            var mansion = KeyEquals(key, DungeonKeys.MansionFlow)
                || dungeon.HasTag(Tags.Gothic)
                || dungeon.HasTag(Tags.Grand)
                || dungeon.HasTag(Tags.Ornate)
                || (broadTags && (dungeon.HasTag(Tags.Lavish) || dungeon.HasTag(Tags.Eerie)));
            var mineshaft = KeyEquals(key, DungeonKeys.MineshaftFlow)
                || dungeon.HasTag(Tags.Cavern)
                || dungeon.HasTag(Tags.Quarry)
                || dungeon.HasTag(Tags.Flooded);
            return _table.ClassifyInterior(facility, mansion, mineshaft);
        }

        private static bool KeyEquals<T>(NamespacedKey<T> left, NamespacedKey<T> right) where T : INamespaced
        {
            // A null key on either side compares as unequal, so a moon or dungeon with no key
            // matches none of the listed keys.
            return left != null && right != null && left.Equals(right);
        }
    }
}
