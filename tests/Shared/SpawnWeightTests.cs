using System.Collections.Generic;
using ObnoTec.Shared;
using Xunit;

namespace ObnoTec.Tests.Shared
{
    // The per-creature spawn weight table and the MoonWeightOverrides config text on top of it.
    public class SpawnWeightTests
    {
        [Theory]
        // Weight × interior × config multiplier, rounded.
        [InlineData(9, 1.25f, 1f, 11)]
        // A positive result never rounds down to 0.
        [InlineData(3, 0.5f, 0.1f, 1)]
        // The result is capped at MaximumWeight.
        [InlineData(25, 1f, 5f, 100)]
        // The config multiplier is clamped to 0..5.
        [InlineData(10, 1f, 8f, 50)]
        [InlineData(10, 1f, -1f, 0)]
        // A moon weight of 0 (a disabled moon) stays 0 whatever the multipliers.
        [InlineData(0, 4f, 5f, 0)]
        // A zero interior multiplier gives 0.
        [InlineData(10, 0f, 1f, 0)]
        public void ScaleCombinesMoonWeightAndMultipliers(int moonWeight, float interior, float config, int expected)
        {
            Assert.Equal(expected, SpawnWeightTable.Scale(moonWeight, interior, config));
        }

        [Fact]
        public void MoonTiersPickTheirRowAndDisabledGivesZero()
        {
            SpawnWeightTable table = SpawnWeightTable.Locust;

            Assert.Equal(4, table.GetMoonWeight(SpawnWeightTable.MoonTier.Experimentation));
            Assert.Equal(14, table.GetMoonWeight(SpawnWeightTable.MoonTier.TitanArtificeLiquidation));
            Assert.Equal(table.DefaultWeight, table.GetMoonWeight(SpawnWeightTable.MoonTier.Default));
            Assert.Equal(0, table.GetMoonWeight(SpawnWeightTable.MoonTier.Disabled));
        }

        [Fact]
        public void InteriorFlagsAreClassifiedByTheTablesOrder()
        {
            // Flagged as both facility and mansion: Facility, unless the table checks mansions first.
            Assert.Equal(SpawnWeightTable.Interior.Facility, SpawnWeightTable.Locust.ClassifyInterior(true, true, false));
            Assert.Equal(SpawnWeightTable.Interior.Mansion, SpawnWeightTable.BoiledOne.ClassifyInterior(true, true, false));
            Assert.Equal(SpawnWeightTable.Interior.Mineshaft, SpawnWeightTable.Locust.ClassifyInterior(false, false, true));
            // No flag is Other; Unknown (no dungeon) keeps the weight unchanged.
            Assert.Equal(SpawnWeightTable.Interior.Other, SpawnWeightTable.Locust.ClassifyInterior(false, false, false));
            Assert.Equal(1f, SpawnWeightTable.Locust.GetInteriorMultiplier(SpawnWeightTable.Interior.Unknown));
        }

        [Fact]
        public void ListedMoonsTakeTheirWeightAndUnlistedKeepTheAuthoredOne()
        {
            var overrides = new MoonWeightOverrides(() => "Experimentation:8, Offense:0", null, "Test");

            Assert.Equal(8, overrides.Resolve("lethal_company:experimentation", "experimentation", "41 Experimentation", "Experimentation", 4));
            // 0 disables the moon.
            Assert.Equal(0, overrides.Resolve("lethal_company:offense", "offense", "21 Offense", "Offense", 8));
            Assert.Equal(6, overrides.Resolve("lethal_company:march", "march", "61 March", "March", 6));
        }

        [Fact]
        public void TypedKeyEntriesMatchTheNamespacedKeyBeforeBareNames()
        {
            var overrides = new MoonWeightOverrides(() => "march:3,LETHAL_COMPANY:MARCH=12", null, "Test");

            Assert.Equal(12, overrides.Resolve("lethal_company:march", "march", "61 March", "March", 6));
            // The same moon name in another namespace is not the typed entry.
            Assert.Equal(3, overrides.Resolve("other_mod:march", "march", "March", "March", 6));
        }

        [Fact]
        public void TheConfigTextIsReadAgainOnEveryCall()
        {
            string text = "Rend:20";
            var overrides = new MoonWeightOverrides(() => text, null, "Test");
            Assert.Equal(20, overrides.Resolve("lethal_company:rend", "rend", "85 Rend", "Rend", 12));

            text = string.Empty;

            Assert.Equal(12, overrides.Resolve("lethal_company:rend", "rend", "85 Rend", "Rend", 12));
        }

        [Fact]
        public void BadEntriesAreWarnedAboutOnceAndIgnored()
        {
            var warnings = new List<string>();
            string text = "Dine:x, Titan, Vow:-2, :5, Dine:9";
            var overrides = new MoonWeightOverrides(() => text, warnings.Add, "Test");

            Assert.Equal(9, overrides.Resolve("lethal_company:dine", "dine", "7 Dine", "Dine", 11));
            Assert.Equal(4, warnings.Count);
            Assert.All(warnings, warning => Assert.StartsWith("[Test]", warning));

            // An edited text that still holds an entry already warned about does not warn again.
            text = "Titan, Dine:9";

            Assert.Equal(14, overrides.Resolve("lethal_company:titan", "titan", "8 Titan", "Titan", 14));
            Assert.Equal(4, warnings.Count);
        }
    }
}
