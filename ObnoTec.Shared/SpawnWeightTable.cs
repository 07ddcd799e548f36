/*
 * Holds one monster's spawn tuning as a weight per moon tier and a multiplier per interior kind,
 * with a fixed preset per monster built once as a static field. A caller looks up the moon weight
 * with GetMoonWeight, turns three interior flags into one class with ClassifyInterior, takes that
 * class's multiplier from GetInteriorMultiplier, and passes both with a config multiplier to Scale
 * for the final weight. The struct is readonly and its constructor private, so the presets cannot
 * be changed and no other nonzero table can be built from outside.
 */
namespace ObnoTec.Shared;

using System;

internal readonly struct SpawnWeightTable
{
    /// <summary>
    /// Scale never returns more than this, whatever the multipliers.
    /// </summary>
    internal const int MaximumWeight = 100;
    /// <summary>
    /// Scale clamps the config multiplier to this, so a setting of 8 acts as 5.
    /// </summary>
    internal const float MaximumMultiplier = 5f;
    internal readonly int DefaultWeight;
    internal readonly int Experimentation;
    internal readonly int AssuranceVow;
    internal readonly int OffenseMarchEmbrion;
    internal readonly int Adamance;
    internal readonly int RendDine;
    internal readonly int TitanArtificeLiquidation;
    internal readonly int Paid;
    internal readonly float Facility;
    internal readonly float Mansion;
    internal readonly float Mineshaft;
    internal readonly float Other;
    // When set, a mansion is classified before the facility flag is consulted.
    internal readonly bool MansionFirst;
    internal readonly bool BroadInteriorTags;

    private SpawnWeightTable(
        int defaultWeight,
        int experimentation,
        int assuranceVow,
        int offenseMarchEmbrion,
        int adamance,
        int rendDine,
        int titanArtificeLiquidation,
        int paid,
        float facility,
        float mansion,
        float mineshaft,
        float other,
        bool mansionFirst,
        bool broadInteriorTags)
    {
        DefaultWeight = defaultWeight;
        Experimentation = experimentation;
        AssuranceVow = assuranceVow;
        OffenseMarchEmbrion = offenseMarchEmbrion;
        Adamance = adamance;
        RendDine = rendDine;
        TitanArtificeLiquidation = titanArtificeLiquidation;
        Paid = paid;
        Facility = facility;
        Mansion = mansion;
        Mineshaft = mineshaft;
        Other = other;
        MansionFirst = mansionFirst;
        BroadInteriorTags = broadInteriorTags;
    }

    internal enum MoonTier
    {
        Default,
        Disabled,
        Experimentation,
        AssuranceVow,
        OffenseMarchEmbrion,
        Adamance,
        RendDine,
        TitanArtificeLiquidation,
        Paid,
    }

    /// <summary>
    /// For EyeMonster, RendDine gives 11, Disabled gives 0 and Default gives 5.
    /// </summary>
    internal int GetMoonWeight(MoonTier tier) => tier switch
    {
        MoonTier.Disabled => 0,
        MoonTier.Experimentation => Experimentation,
        MoonTier.AssuranceVow => AssuranceVow,
        MoonTier.OffenseMarchEmbrion => OffenseMarchEmbrion,
        MoonTier.Adamance => Adamance,
        MoonTier.RendDine => RendDine,
        MoonTier.TitanArtificeLiquidation => TitanArtificeLiquidation,
        MoonTier.Paid => Paid,
        _ => DefaultWeight,
    };

    /// <summary>
    /// Unknown has no multiplier field; GetInteriorMultiplier gives it 1, and ClassifyInterior
    /// never returns it.
    /// </summary>
    internal enum Interior { Unknown, Facility, Mansion, Mineshaft, Other }

    /// <summary>
    /// Order settles overlapping flags: facility plus mansion is Facility unless MansionFirst is
    /// set, mineshaft counts only when neither is set, and no flag at all gives Other.
    /// </summary>
    internal Interior ClassifyInterior(bool isFacility, bool isMansion, bool isMineshaft)
    {
        if (MansionFirst && isMansion)
        {
            return Interior.Mansion;
        }
        if (isFacility)
        {
            return Interior.Facility;
        }
        if (isMansion)
        {
            return Interior.Mansion;
        }
        return isMineshaft ? Interior.Mineshaft : Interior.Other;
    }

    /// <summary>
    /// Unknown and any out-of-range value fall back to 1, leaving the moon weight unchanged.
    /// </summary>
    internal float GetInteriorMultiplier(Interior interior) => interior switch
    {
        Interior.Facility => Facility,
        Interior.Mansion => Mansion,
        Interior.Mineshaft => Mineshaft,
        Interior.Other => Other,
        _ => 1f,
    };

    internal static int Scale(int moonWeight, float interiorMultiplier, float configMultiplier)
    {
        // A zero or negative moon weight, as from a Disabled tier, gives 0 before any multiplier.
        if (moonWeight <= 0)
        {
            return 0;
        }
        // A negative config multiplier becomes 0 and so makes the result 0 below.
        float clamped = Math.Max(0f, Math.Min(MaximumMultiplier, configMultiplier));
        // E.g. moon 11, interior 1.25, config 2 gives 27.5, which rounds to 28; moon 3, interior
        // 0.5, config 0.2 gives 0.3, which rounds to 0 and is raised to 1.
        float scaled = moonWeight * interiorMultiplier * clamped;
        // The negated test also returns 0 for NaN, which fails every comparison, and for a
        // negative interior multiplier.
        if (!(scaled > 0f))
        {
            return 0;
        }
        // Any positive result is rounded and kept between 1 and MaximumWeight.
        return Math.Min(MaximumWeight, Math.Max(1, (int)Math.Round(scaled)));
    }

    /// <summary>
    /// Arguments run default weight, the seven tier weights in MoonTier order, then facility,
    /// mansion, mineshaft and other multipliers.
    /// </summary>
    internal static readonly SpawnWeightTable EyeMonster = new(
        5, 3, 5, 7, 9, 11, 13, 10, 1f, 0.75f, 0.75f, 0.75f, mansionFirst: false, broadInteriorTags: true);
    internal static readonly SpawnWeightTable SimonSays = new(
        3, 1, 3, 5, 7, 9, 11, 8, 1.25f, 1f, 0.5f, 0.75f, mansionFirst: false, broadInteriorTags: true);
    /// <summary>
    /// With MansionFirst, a level flagged both facility and mansion counts as Mansion here and gets
    /// 1.25 rather than 1.
    /// </summary>
    internal static readonly SpawnWeightTable Hushdoll = new(
        3, 1, 3, 5, 7, 9, 11, 8, 1f, 1.25f, 0.5f, 0.75f, mansionFirst: true, broadInteriorTags: true);
    internal static readonly SpawnWeightTable Warden = new(
        6, 4, 6, 8, 10, 11, 13, 10, 1.25f, 0.75f, 0.5f, 0.75f, mansionFirst: false, broadInteriorTags: true);
    internal static readonly SpawnWeightTable Type05 = new(
        3, 1, 3, 5, 7, 9, 11, 8, 1f, 1.25f, 0.5f, 0.75f, mansionFirst: true, broadInteriorTags: true);
    internal static readonly SpawnWeightTable Harmonic = new(
        6, 4, 6, 8, 10, 12, 14, 10, 1f, 0.75f, 0.5f, 0.5f, mansionFirst: false, broadInteriorTags: false);
    internal static readonly SpawnWeightTable Passenger = new(
        3, 1, 3, 5, 7, 9, 11, 8, 1f, 1.25f, 0.5f, 0.75f, mansionFirst: true, broadInteriorTags: true);
    internal static readonly SpawnWeightTable BoiledOne = new(
        3, 1, 3, 5, 7, 9, 11, 8, 1f, 1.25f, 0.5f, 0.75f, mansionFirst: true, broadInteriorTags: true);
    // The Anklager takes the same shape as the Passenger.
    internal static readonly SpawnWeightTable Anklager = new(
        3, 1, 3, 5, 7, 9, 11, 8, 1f, 1.25f, 0.5f, 0.75f, mansionFirst: true, broadInteriorTags: true);
    internal static readonly SpawnWeightTable Snipjack = new(
        4, 2, 4, 6, 8, 10, 12, 9, 1f, 0.75f, 0.5f, 0.5f, mansionFirst: false, broadInteriorTags: false);
    internal static readonly SpawnWeightTable Locust = new(
        6, 4, 6, 8, 10, 12, 14, 10, 1f, 1f, 0.5f, 0.75f, mansionFirst: false, broadInteriorTags: true);
    /// <summary>
    /// Every tier is 15, so only the interior varies it: 20 in a mansion, 10 in a mineshaft or
    /// other interior.
    /// </summary>
    internal static readonly SpawnWeightTable CrookedChoir = new(
        15, 15, 15, 15, 15, 15, 15, 15, 1f, 4f / 3f, 2f / 3f, 2f / 3f, mansionFirst: true, broadInteriorTags: true);
    /// <summary>
    /// All four multipliers are 1, so the interior never changes its weight; only the moon tier and
    /// config multiplier do.
    /// </summary>
    internal static readonly SpawnWeightTable BeetleBull = new(
        15, 12, 25, 20, 25, 4, 3, 12, 1f, 1f, 1f, 1f, mansionFirst: false, broadInteriorTags: true);
    internal static readonly SpawnWeightTable Crestfowl = new(
        10, 10, 20, 16, 22, 4, 4, 10, 1f, 1f, 1f, 1f, mansionFirst: false, broadInteriorTags: true);
}
