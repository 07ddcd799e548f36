/*
 * Declares every setting of The Locust encounter as a BepInEx config entry, grouped into the
 * General, Spawning, Broadcast, Hunt and ShipDoor sections. The constructor does all of the work.
 * Inside one binding scope from ConfigPersistence, it first strips a retired Broadcast key from an
 * existing file. It then binds each entry with its default and description, and all but three
 * entries also get an accepted range. The entries are get-only properties, so they are set once
 * here, and later code reads their values through the ConfigEntry objects kept on this instance.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using ObnoTec.Shared;
using SydeRio.Broadcast;
using SydeRio.ShipDoor;

namespace SydeRio
{
    /// <summary>
    /// The Locust's single BepInEx binding point.
    /// </summary>
    internal sealed class LocustConfig
    {
        /// <summary>
        /// Section names are part of each key in the file; renaming one orphans the values saved
        /// under it.
        /// </summary>
        private const string SectionGeneral = "General";
        private const string SectionSpawning = "Spawning";
        private const string SectionBroadcast = "Broadcast";
        private const string SectionHunt = "Hunt";
        private const string SectionShipDoor = "ShipDoor";

        /// <summary>
        /// Get-only and assigned only in the constructor, so each property holds the one
        /// ConfigEntry that Bind returned for its section and key.
        /// </summary>
        public ConfigEntry<bool> Enabled { get; }
        public ConfigEntry<float> SpawnWeightMultiplier { get; }
        public ConfigEntry<string> MoonWeightOverrides { get; }
        public ConfigEntry<int> MaxCount { get; }
        public ConfigEntry<float> PowerLevel { get; }
        public ConfigEntry<int> FacilityTvCount { get; }
        public ConfigEntry<float> EmergeSeconds { get; }
        public ConfigEntry<float> WatchedMultiplier { get; }
        public ConfigEntry<float> ReactivationMinSeconds { get; }
        public ConfigEntry<float> ReactivationMaxSeconds { get; }
        public ConfigEntry<float> OffChargeDecayPerSecond { get; }
        public ConfigEntry<float> TvAudioMaxDistance { get; }
        public ConfigEntry<float> MinPlayerDistance { get; }
        public ConfigEntry<float> MinEntranceDistance { get; }
        public ConfigEntry<float> ClearRadius { get; }
        /// <summary>
        /// From here on the entries are internal rather than public. They are bound the same way as
        /// the public ones above.
        /// </summary>
        internal ConfigEntry<float> RoamSpeed { get; }
        internal ConfigEntry<float> ChaseSpeed { get; }
        internal ConfigEntry<float> CrouchSpeed { get; }
        internal ConfigEntry<float> LoseTargetSeconds { get; }
        internal ConfigEntry<float> SpeechIntervalMin { get; }
        internal ConfigEntry<float> SpeechIntervalMax { get; }
        internal ConfigEntry<bool> ShipDoorEnabled { get; }
        internal ConfigEntry<float> NobodyNearTvSeconds { get; }
        internal ConfigEntry<float> NobodyInsideSeconds { get; }
        internal ConfigEntry<float> AllTvsOffShipProbeSeconds { get; }
        internal ConfigEntry<float> ShipFlashingEmergeSeconds { get; }
        internal ConfigEntry<float> ShipOffClearSeconds { get; }
        internal ConfigEntry<float> ShipProbeCooldownSeconds { get; }

        /// <summary>
        /// Bind returns the value saved in the file for a key when there is one, and the default
        /// given here when there is not. Plugin.Log goes both to the binding scope and to the
        /// legacy cleanup, and the cleanup tolerates a null log through its null-conditional call.
        /// </summary>
        public LocustConfig(ConfigFile config)
        {
            // Every Bind stays inside this using block, so the binding scope ConfigPersistence
            // opens covers all entries.
            using (ConfigPersistence.BeginBinding(config, Plugin.Log, "The Locust"))
            {
                // Runs before any current entry is bound.
                RetireLegacyBroadcastEntries(config, Plugin.Log);

                // Bound with a plain string description and no range, as are MoonWeightOverrides
                // and ShipDoor.Enabled.
                Enabled = config.Bind(SectionGeneral, "Enabled", true,
                    "Enable The Locust encounter. Host-only: the host's value decides whether it spawns; "
                    + "every install still registers the creature so clients stay in sync.");
                // BepInEx clamps values read from the file into each AcceptableValueRange, here 0
                // to 5.
                SpawnWeightMultiplier = config.Bind(SectionSpawning, "SpawnWeightMultiplier", 1f,
                    new ConfigDescription(
                        "Multiplier applied to The Locust's contextual moon/interior spawn policy. 0 disables natural spawns.",
                        new AcceptableValueRange<float>(0f, SpawnWeightTable.MaximumMultiplier)));
                // Empty by default, meaning no overrides apply.
                MoonWeightOverrides = config.Bind(SectionSpawning, "MoonWeightOverrides", string.Empty,
                    "Optional comma-separated base moon weights, e.g. Experimentation:8,Offense:15 or namespace:moon=12. Use 0 to disable a moon; unlisted moons keep authored defaults.");
                // The range starts at 1, so this entry cannot ask for zero instances. Natural
                // spawns are turned off through Enabled or through a SpawnWeightMultiplier of 0
                // instead.
                MaxCount = config.Bind(SectionSpawning, "MaxCount", 1,
                    new ConfigDescription("Maximum number of living instances of The Locust at once.",
                        new AcceptableValueRange<int>(1, 4)));
                // A file value of 0.1 reads back as 0.5 and 25 reads back as 20, the two ends of
                // this range.
                PowerLevel = config.Bind(SectionSpawning, "PowerLevel", 3f,
                    new ConfigDescription("Indoor enemy power budget cost for each instance of The Locust.",
                        new AcceptableValueRange<float>(0.5f, 20f)));
                // Both the default and the upper bound come from BroadcastSettings, so changing
                // MaxTvSlots there changes how many TVs the file may request.
                FacilityTvCount = config.Bind(SectionBroadcast, "FacilityTvCount", BroadcastSettings.DefaultFacilityTvCount,
                    new ConfigDescription(
                        "Number of facility TVs placed in distinct interior rooms per instance of The Locust. One starts on and the rest start off. Host-only.",
                        new AcceptableValueRange<int>(1, BroadcastSettings.MaxTvSlots)));
                // With defaults, one watched TV fills the charge in 120 / 3 = 40 seconds, per
                // these descriptions.
                EmergeSeconds = config.Bind(SectionBroadcast, "EmergeSeconds", BroadcastSettings.DefaultEmergeSeconds,
                    new ConfigDescription(
                        "Seconds one active TV broadcasts before The Locust is ready to come out, while nobody watches. Additional active TVs fill charge faster. Host-only.",
                        new AcceptableValueRange<float>(10f, 1800f)));
                // The range starts at 1, so watching never slows the charge. At exactly 1, a
                // watched TV fills at the same rate as an unwatched one.
                WatchedMultiplier = config.Bind(SectionBroadcast, "WatchedMultiplier", 3f,
                    new ConfigDescription(
                        "How many times faster the charge fills while at least one living player watches an active screen. Host-only.",
                        new AcceptableValueRange<float>(1f, 10f)));
                // The bounds allow a wait of 5 seconds to 10 minutes before a switched-off TV
                // comes back on. The default comes from BroadcastSettings rather than a literal.
                ReactivationMinSeconds = config.Bind(SectionBroadcast, "ReactivationMinSeconds", BroadcastSettings.DefaultReactivationMinSeconds,
                    new ConfigDescription(
                        "Shortest cooldown in seconds before The Locust wakes a switched-off facility TV back on. Host-only.",
                        new AcceptableValueRange<float>(5f, 600f)));
                // Shares the minimum's range, so a maximum below the minimum still passes the
                // bounds check.
                ReactivationMaxSeconds = config.Bind(SectionBroadcast, "ReactivationMaxSeconds", BroadcastSettings.DefaultReactivationMaxSeconds,
                    new ConfigDescription(
                        "Longest cooldown in seconds before The Locust wakes a switched-off facility TV back on; a value below the minimum is swapped with it. Host-only.",
                        new AcceptableValueRange<float>(5f, 600f)));
                // At the default rate, a full charge of 1 drains in 1 / 0.004 = 250 seconds.
                OffChargeDecayPerSecond = config.Bind(SectionBroadcast, "OffChargeDecayPerSecond", BroadcastSettings.DefaultOffChargeDecayPerSecond,
                    new ConfigDescription(
                        "Emergence charge lost per second (0 to 1 scale) while every facility TV is switched off. 0 pauses charge without decaying. Host-only.",
                        new AcceptableValueRange<float>(0f, 0.25f)));
                // This Broadcast entry's description, unlike those of its neighbours, does not
                // call it host-only.
                TvAudioMaxDistance = config.Bind(SectionBroadcast, "TvAudioMaxDistance", BroadcastSettings.DefaultTvAudioMaxDistance,
                    new ConfigDescription(
                        "Maximum distance in metres at which an active facility TV can be heard across rooms and corridors.",
                        new AcceptableValueRange<float>(10f, 80f)));
                // The range reaches 0, below the fallback floor of 8 named in the description.
                MinPlayerDistance = config.Bind(SectionBroadcast, "MinPlayerDistance", 15f,
                    new ConfigDescription(
                        "Metres each TV appears away from every living player. Lowered step by step to 8 when no room qualifies. Host-only.",
                        new AcceptableValueRange<float>(0f, 100f)));
                // The lower bound of 24 equals the fallback floor named in the description.
                MinEntranceDistance = config.Bind(SectionBroadcast, "MinEntranceDistance", 40f,
                    new ConfigDescription(
                        "Metres of walking path between the main entrance and each TV. Lowered step by step to 24 when no room qualifies. Host-only.",
                        new AcceptableValueRange<float>(24f, 200f)));
                // The range reaches 0.5, below the 1.0 fallback floor.
                ClearRadius = config.Bind(SectionBroadcast, "ClearRadius", 1.5f,
                    new ConfigDescription(
                        "Metres of clear floor each TV needs all round it. Lowered step by step to 1.0 when no room qualifies; a value at or below 1.0 is used as it is. Host-only.",
                        new AcceptableValueRange<float>(0.5f, 5f)));
                // The three speed ranges are independent of one another. A RoamSpeed of 10
                // alongside a ChaseSpeed of 1 is therefore accepted, even though the chase would
                // then be slower than roaming.
                RoamSpeed = config.Bind(SectionHunt, "RoamSpeed", 2.1f,
                    new ConfigDescription(
                        "Speed in metres per second while The Locust searches for a player. Host-only: the host's value applies to everyone.",
                        new AcceptableValueRange<float>(0.5f, 10f)));
                ChaseSpeed = config.Bind(SectionHunt, "ChaseSpeed", 10.35f,
                    new ConfigDescription(
                        "Speed in metres per second while The Locust chases a player; the default matches a player's full sprint. Host-only: the host's value applies to everyone.",
                        new AcceptableValueRange<float>(1f, 20f)));
                // CrouchSpeed accepts 0.3 to 5. Its upper end is below the ChaseSpeed default of
                // 10.35, but nothing here ties the two values together.
                CrouchSpeed = config.Bind(SectionHunt, "CrouchSpeed", 1.5f,
                    new ConfigDescription(
                        "Speed in metres per second while The Locust is crouched under a doorway or low ceiling. Host-only: the host's value applies to everyone.",
                        new AcceptableValueRange<float>(0.3f, 5f)));
                // A value of 0.5 to 60 seconds is accepted. With the default of 6, a player who
                // stays out of sight for 6 seconds ends the chase, according to the description.
                LoseTargetSeconds = config.Bind(SectionHunt, "LoseTargetSeconds", 6f,
                    new ConfigDescription(
                        "Seconds a player can stay out of The Locust's sight before it gives up the chase. Host-only: the host's value applies to everyone.",
                        new AcceptableValueRange<float>(0.5f, 60f)));
                // With the defaults, the gap between speech lines lies between 25 and 45 seconds.
                SpeechIntervalMin = config.Bind(SectionHunt, "SpeechIntervalMin", 25f,
                    new ConfigDescription(
                        "Shortest gap in seconds between The Locust's speech lines. Host-only: the host's value applies to everyone.",
                        new AcceptableValueRange<float>(5f, 600f)));
                // Shares the minimum's range, so a maximum below the minimum still passes the
                // bounds check.
                SpeechIntervalMax = config.Bind(SectionHunt, "SpeechIntervalMax", 45f,
                    new ConfigDescription(
                        "Longest gap in seconds between The Locust's speech lines; a value below the minimum is swapped with it. Host-only: the host's value applies to everyone.",
                        new AcceptableValueRange<float>(5f, 600f)));
                // Separate from General.Enabled: the key is the same, but the section differs.
                ShipDoorEnabled = config.Bind(SectionShipDoor, "Enabled", true,
                    "Let The Locust probe and leave through the ship's monitors when facility TVs are ignored, everyone is out "
                    + "of the facility, or all facility TVs are kept off while someone is in the ship. Off: it always climbs "
                    + "out of a facility TV. Skipped while GeneralImprovements is installed. Host-only.");
                // 0 turns this rule off, as with the next two entries.
                NobodyNearTvSeconds = config.Bind(SectionShipDoor, "NobodyNearTvSeconds", 90f,
                    new ConfigDescription(
                        "Seconds without a living player near any facility TV (in front of a screen, looking toward it within 20 m with a clear line of sight) before "
                        + "The Locust begins flashing the ship's monitors. 0 turns this rule off. Host-only.",
                        new AcceptableValueRange<float>(0f, ShipDoorSettings.MaxSeconds)));
                // Like NobodyNearTvSeconds, this entry uses ShipDoorSettings.MaxSeconds as its
                // upper bound, so the rule timers share one ceiling.
                NobodyInsideSeconds = config.Bind(SectionShipDoor, "NobodyInsideSeconds", 60f,
                    new ConfigDescription(
                        "Seconds every living player has been outside the facility (in the ship or out on the moon) before The Locust begins flashing the ship's "
                        + "monitors. 0 turns this rule off. Host-only.",
                        new AcceptableValueRange<float>(0f, ShipDoorSettings.MaxSeconds)));
                // The default comes from ShipDoorSettings. The range is the same 0-to-MaxSeconds
                // span as the two rule timers above, so 0 here also falls within bounds.
                AllTvsOffShipProbeSeconds = config.Bind(SectionShipDoor, "AllTvsOffShipProbeSeconds", ShipDoorSettings.DefaultAllTvsOffShipProbeSeconds,
                    new ConfigDescription(
                        "Seconds all facility TVs can remain switched off while at least one living player is inside the ship before The Locust begins flashing the ship's "
                        + "monitors. 0 turns this rule off. Host-only.",
                        new AcceptableValueRange<float>(0f, ShipDoorSettings.MaxSeconds)));
                // Both bounds come from ShipDoorSettings constants rather than literals, so
                // editing those constants changes what the file accepts.
                ShipFlashingEmergeSeconds = config.Bind(SectionShipDoor, "ShipFlashingEmergeSeconds", ShipDoorSettings.DefaultShipFlashingEmergeSeconds,
                    new ConfigDescription(
                        "Seconds the ship's monitor can remain powered on while flashing before The Locust takes over the monitors and crawls out. Builds slightly faster while "
                        + "a player is inside the ship. Host-only.",
                        new AcceptableValueRange<float>(ShipDoorSettings.MinFlashingEmergeSeconds, ShipDoorSettings.MaxFlashingEmergeSeconds)));
                // This timer runs against ShipFlashingEmergeSeconds according to the two
                // descriptions. Each has its own range, and nothing here compares one with the
                // other.
                ShipOffClearSeconds = config.Bind(SectionShipDoor, "ShipOffClearSeconds", ShipDoorSettings.DefaultShipOffClearSeconds,
                    new ConfigDescription(
                        "Seconds the ship's monitor must remain powered off while flashing to stop buildup and clear the warning. Host-only.",
                        new AcceptableValueRange<float>(ShipDoorSettings.MinOffClearSeconds, ShipDoorSettings.MaxOffClearSeconds)));
                // The range starts at 0, which allows the ship to be probed again as soon as
                // flashing clears.
                ShipProbeCooldownSeconds = config.Bind(SectionShipDoor, "ShipProbeCooldownSeconds", ShipDoorSettings.DefaultShipProbeCooldownSeconds,
                    new ConfigDescription(
                        "Cooldown in seconds after clearing ship monitor flashing before The Locust can probe the ship again. Host-only.",
                        new AcceptableValueRange<float>(0f, ShipDoorSettings.MaxProbeCooldownSeconds)));
            }
        }

        /// <summary>
        /// Key of a retired setting that is removed from existing files.
        /// </summary>
        private static readonly ConfigDefinition LegacySwitchOffSeconds =
            new ConfigDefinition(SectionBroadcast, "SwitchOffSeconds");

        /// <summary>
        /// Does nothing when no config file exists yet. Binding reads any value the file holds for
        /// the old key, and Remove keeps it from being written back. A warning is logged only when
        /// that value differs from the default.
        /// </summary>
        private static void RetireLegacyBroadcastEntries(ConfigFile config, ManualLogSource log)
        {
            // With no file on disk there is no saved legacy value, so the method returns before
            // binding or removing anything.
            if (!File.Exists(config.ConfigFilePath))
                return;

            // Binding with the old default makes an absent key read back as that default. The ??
            // turns a null Value into an empty string, so the Trim below cannot throw.
            string legacy = config.Bind(LegacySwitchOffSeconds, LegacySwitchOffSecondsDefault).Value ?? string.Empty;
            // Removal happens before the comparison, so the key is dropped whether or not a
            // warning follows. For example, a saved " 60,40,25,15 " matches after Trim and logs
            // nothing, while "30,20" logs a warning that quotes 30,20.
            config.Remove(LegacySwitchOffSeconds);
            // The comparison ignores surrounding whitespace and letter case.
            if (!string.Equals(legacy.Trim(), LegacySwitchOffSecondsDefault, StringComparison.OrdinalIgnoreCase))
                log?.LogWarning($"[The Locust] Removed retired setting Broadcast.SwitchOffSeconds = {legacy}. Facility TV switch-offs are now unlimited and governed by Broadcast.ReactivationMinSeconds / ReactivationMaxSeconds.");
        }

        /// <summary>
        /// An untouched or absent entry reads back as this value, so only edited values trigger the
        /// warning.
        /// </summary>
        private const string LegacySwitchOffSecondsDefault = "60,40,25,15";
    }
}
