/*
 * Builds a typed set of Boiled One settings over a BepInEx ConfigFile, with host-only entries
 * first and local presentation entries last. The constructor first deletes retired keys and then
 * binds every live entry, all inside the scope that ConfigPersistence.BeginBinding returns. Ranged
 * entries carry an AcceptableValueRange, which BepInEx clamps values into. Callers read live
 * values through the public entries, or take a snapshot of the escalation-related ones with
 * ReadExhaustionSettings.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using ObnoTec.Shared;

namespace RalraTec
{
    /// <summary>
    /// Typed view of every Boiled One config entry. Host-only values are decided by the host's
    /// copy in a multiplayer session; local values only change what this client sees and hears.
    /// </summary>
    internal sealed class BoiledOneConfig
    {
        /// <summary>
        /// Section names group the entries in the saved file, and RetiredEntries reuses them.
        /// Renaming one moves both the live bindings and the keys the retirement pass looks for.
        /// </summary>
        private const string SectionGeneral = "General";
        private const string SectionSpawning = "Spawning";
        private const string SectionMovement = "Movement";
        private const string SectionCombat = "Combat";
        private const string SectionAbilities = "Abilities";
        private const string SectionPresentation = "Presentation";

        // Settings replaced by newer mechanics. They stay listed here so they can be removed from
        // config files that a previous version wrote.
        private static readonly ConfigDefinition[] RetiredEntries =
        {
            new ConfigDefinition(SectionAbilities, "DoorIntervalMinSeconds"),
            new ConfigDefinition(SectionAbilities, "DoorIntervalMaxSeconds"),
            new ConfigDefinition(SectionMovement, "TeleportIntervalMinSeconds"),
            new ConfigDefinition(SectionMovement, "TeleportIntervalMaxSeconds"),
            // Exhaustion band: replaced by the fixed 4-stage escalation arc.
            new ConfigDefinition(SectionAbilities, "ExhaustionEnabled"),
            new ConfigDefinition(SectionAbilities, "ExhaustionMovingGain"),
            new ConfigDefinition(SectionAbilities, "ExhaustionWhisperGain"),
            new ConfigDefinition(SectionAbilities, "ExhaustionScareFlashGain"),
            new ConfigDefinition(SectionAbilities, "WhisperCooldownMinSeconds"),
            new ConfigDefinition(SectionAbilities, "WhisperCooldownMaxSeconds"),
            new ConfigDefinition(SectionAbilities, "ScareFlashCooldownMinSeconds"),
            new ConfigDefinition(SectionAbilities, "ScareFlashCooldownMaxSeconds")
        };
        /// <summary>
        /// Default used only when binding a retired key. Bind returns the stored string when the
        /// file has the key and this default when it does not, so comparing against it shows
        /// whether the key was really present.
        /// </summary>
        private const string AbsentSentinel = "\u0001y4ngz-boiled-one-absent\u0001";

        // Host-only.
        public ConfigEntry<bool> Enabled { get; }
        /// <summary>
        /// The upper bound comes from SpawnWeightTable.MaximumMultiplier, so changing that constant
        /// changes the clamp here too.
        /// </summary>
        public ConfigEntry<float> SpawnWeightMultiplier { get; }
        /// <summary>
        /// Kept as a single raw string, and the empty default means no overrides. Nothing here
        /// checks its format.
        /// </summary>
        public ConfigEntry<string> MoonWeightOverrides { get; }
        /// <summary>
        /// The range starts at 1, so this entry cannot turn spawning off. A SpawnWeightMultiplier
        /// of 0 is what stops natural spawns.
        /// </summary>
        public ConfigEntry<int> MaxCount { get; }
        public ConfigEntry<float> PowerLevel { get; }
        public ConfigEntry<bool> KillEnabled { get; }
        public ConfigEntry<bool> CountdownEnabled { get; }
        public ConfigEntry<float> CountdownSeconds { get; }
        public ConfigEntry<float> RestSeconds { get; }
        public ConfigEntry<float> StageIntervalSeconds { get; }
        public ConfigEntry<float> ApparitionDwellSeconds { get; }
        public ConfigEntry<float> TeammateExhaustionMultiplier { get; }
        public ConfigEntry<bool> DoorsEnabled { get; }
        public ConfigEntry<float> DoorHoldSeconds { get; }
        public ConfigEntry<bool> HornAndDim { get; }
        public ConfigEntry<bool> WhisperEnabled { get; }
        public ConfigEntry<bool> ScareFlashEnabled { get; }
        public ConfigEntry<float> ScareFlashRoomWaitSeconds { get; }

        // Local (client-side; no effect on the host simulation).
        public ConfigEntry<bool> ColourLoss { get; }
        public ConfigEntry<bool> FearEnabled { get; }

        /// <summary>
        /// Binding order matters only for the retirement pass, which must run before anything else
        /// touches the file. None of the retired keys matches a live key, so removing them never
        /// drops a live entry.
        /// </summary>
        public BoiledOneConfig(ConfigFile config)
        {
            // Every bind, including the retirement pass, runs inside this scope. The using block
            // disposes the scope after the last entry is bound, even if a bind throws.
            using (ConfigPersistence.BeginBinding(config, Plugin.Log, "Boiled One"))
            {
                // Retirement runs first, so the retired keys are gone from the in-memory set
                // before the live entries are bound.
                RetireReplacedEntries(config, Plugin.Log);
                Enabled = config.Bind(SectionGeneral, "Enabled", true,
                    "Enable the Boiled One encounter. Host-only: the host's value decides whether it " +
                    "spawns; every install still registers the creature so clients stay in sync.");
                // A value written outside 0 to the table maximum is clamped back into range when
                // read, not rejected.
                SpawnWeightMultiplier = config.Bind(SectionSpawning, "SpawnWeightMultiplier", 1.0f,
                    new ConfigDescription("Multiplier applied to the Boiled One's contextual moon/interior spawn policy. 0 disables natural spawns.",
                        new AcceptableValueRange<float>(0f, SpawnWeightTable.MaximumMultiplier)));
                MoonWeightOverrides = config.Bind(SectionSpawning, "MoonWeightOverrides", string.Empty,
                    "Optional comma-separated base moon weights, e.g. Experimentation:8,Offense:15 or namespace:moon=12. Use 0 to disable a moon; unlisted moons keep authored defaults.");
                MaxCount = config.Bind(SectionSpawning, "MaxCount", 1,
                    new ConfigDescription("Maximum number of Boiled Ones at once.",
                        new AcceptableValueRange<int>(1, 4)));
                PowerLevel = config.Bind(SectionSpawning, "PowerLevel", 2f,
                    new ConfigDescription("Indoor enemy power budget cost for each Boiled One.",
                        new AcceptableValueRange<float>(0.5f, 20f)));
                // The host-only entries below are read on the host. The entries from ColourLoss
                // onward affect only this client.
                KillEnabled = config.Bind(SectionCombat, "KillEnabled", true,
                    "Let the Boiled One kill its target on Stage 4 execution or when the target walks into it while manifested. Off: it haunts and cycles cleanly without killing. Host-only.");
                CountdownEnabled = config.Bind(SectionAbilities, "CountdownEnabled", true,
                    "Run the countdown that makes the Boiled One let go of its target. Off: it keeps its target until that player dies or leaves. Host-only.");
                CountdownSeconds = config.Bind(SectionAbilities, "CountdownSeconds", 100f,
                    new ConfigDescription("Seconds the target must outlast before the Boiled One lets go. The countdown pauses while the target is inside the ship. Host-only.",
                        new AcceptableValueRange<float>(10f, 600f)));
                RestSeconds = config.Bind(SectionAbilities, "RestSeconds", 50f,
                    new ConfigDescription("Seconds the Boiled One rests after letting go before it picks a new target. Host-only.",
                        new AcceptableValueRange<float>(0f, 600f)));
                // The 10 to 90 second range bounds the base interval. The per-stage multipliers in
                // the description are not applied in this code.
                StageIntervalSeconds = config.Bind(SectionAbilities, "StageIntervalSeconds", 25f,
                    new ConfigDescription("Host-only: base pacing interval in seconds between the 4 escalation stages (Stage 1 Omen at 0.8x, Stage 2 Voice + Sighting at +1.0x, Stage 3 Room Lockdown Nightmare at +1.0x, Stage 4 Execution grace beat at +0.9x). Freezes inside the ship.",
                        new AcceptableValueRange<float>(10f, 90f)));
                ApparitionDwellSeconds = config.Bind(SectionAbilities, "ApparitionDwellSeconds", 3.5f,
                    new ConfigDescription("Host-only: seconds the Boiled One remains physically manifested during a Stage 2 sighting or Stage 3 room-lockdown reveal before vanishing behind the exit glitch-blink (Stage 2 shortens to 1.8 s once directly looked at). Decoupled from DoorHoldSeconds.",
                        new AcceptableValueRange<float>(1.5f, 10f)));
                // The range 0 to 1 means this entry can only slow or pause escalation near a
                // teammate, never speed it up.
                TeammateExhaustionMultiplier = config.Bind(SectionAbilities, "TeammateExhaustionMultiplier", 0.5f,
                    new ConfigDescription("Host-only: while another living player is within 17 metres of the haunted player, stage escalation pace is multiplied by this. 1 turns the rule off; 0 pauses stage progression near a teammate.",
                        new AcceptableValueRange<float>(0f, 1f)));
                DoorsEnabled = config.Bind(SectionAbilities, "DoorsEnabled", true,
                    "Lock all lockable doors of the haunted player's room during a Stage 3 nightmare flash. Host-only.");
                // This is separate from ApparitionDwellSeconds, so the doors can stay shut long
                // after the apparition vanishes (12 s against 3.5 s with the defaults).
                DoorHoldSeconds = config.Bind(SectionAbilities, "DoorHoldSeconds", 12f,
                    new ConfigDescription("How long locked room doors stay shut after a Stage 3 nightmare flash, in seconds. The Boiled One vanishes after ApparitionDwellSeconds while the doors finish locking. Host-only.",
                        new AcceptableValueRange<float>(1.0f, 120.0f)));
                HornAndDim = config.Bind(SectionAbilities, "HornAndDimEnabled", true,
                    "Host-only: play the apocalyptic trumpet horn (and brief screen dim outside nightmare flashes) on escalation stage beats.");
                WhisperEnabled = config.Bind(SectionAbilities, "WhisperEnabled", true,
                    "Host-only: let the Boiled One play capped voice lines (at most 2 per haunt: Stage 2 and Stage 3) with smear and slow.");
                ScareFlashEnabled = config.Bind(SectionAbilities, "ScareFlashEnabled", true,
                    "Host-only: let Stage 3 trigger the live 3D nightmare vision (preferring lockable rooms and locking their doors when DoorsEnabled is on).");
                // A value of 0 sits inside the range and is documented as turning the waiting off.
                ScareFlashRoomWaitSeconds = config.Bind(SectionAbilities, "ScareFlashRoomWaitSeconds", 20f,
                    new ConfigDescription("Host-only: seconds after Stage 3 is ready that the Boiled One waits for the haunted player to enter a lockable room before falling back to a non-room nightmare flash (such as outside or in doorless caves). 0 disables waiting.",
                        new AcceptableValueRange<float>(0f, 120f)));
                ColourLoss = config.Bind(SectionPresentation, "ColourLossEnabled", true,
                    "Local: the world drains toward dark grey while crimson stays vivid when the Boiled One is manifested nearby or executing.");
                FearEnabled = config.Bind(SectionPresentation, "FearEnabled", true,
                    "Local: when the Boiled One scares you or you approach too closely, your character gets frightened too, which can bring on the game's heartbeat, screen filter and tense music. Off: it leaves your fear alone.");
            }
        }

        /// <summary>
        /// Copies the current values of seven host-only entries into a new settings object.
        /// DoorsEnabled feeds PreferLockableRoom, and the countdown, rest, dwell, door-hold and
        /// spawning entries are not part of the snapshot. The copied bools and floats do not follow
        /// later edits, so callers must read again to pick up changes.
        /// </summary>
        public BoiledOneExhaustionSettings ReadExhaustionSettings()
        {
            return new BoiledOneExhaustionSettings
            {
                KillEnabled = KillEnabled.Value,
                HornAndDim = HornAndDim.Value,
                Whisper = WhisperEnabled.Value,
                ScareFlash = ScareFlashEnabled.Value,
                PreferLockableRoom = DoorsEnabled.Value,
                StageIntervalSeconds = StageIntervalSeconds.Value,
                ScareFlashRoomWaitSeconds = ScareFlashRoomWaitSeconds.Value
            };
        }

        /// <summary>
        /// Reads each retired entry, removes it, and logs when the saved file still contained it.
        /// </summary>
        private static void RetireReplacedEntries(ConfigFile config, ManualLogSource log)
        {
            // Each retired definition is bound, read and removed in turn, so after the loop none
            // of them stays among the file's entries.
            for (int i = 0; i < RetiredEntries.Length; i++)
            {
                ConfigDefinition definition = RetiredEntries[i];
                // Binding as a string accepts any stored text. The description argument is null
                // because the entry exists only long enough to be read.
                string value = config.Bind(definition, AbsentSentinel, null).Value;
                // Removed right after the read whether or not the file had the key, so the binding
                // just made never lingers.
                config.Remove(definition);
                // A key that was absent reads back as the sentinel and is dropped silently. Only a
                // key that really existed in the file is logged, with its old value.
                if (value != AbsentSentinel)
                {
                    log?.LogInfo("[Boiled One] Removed retired setting " + definition.Section + "." +
                        definition.Key + " = " + value + ". Replaced by the 4-stage escalation arc and short apparition dwell.");
                }
            }
        }
    }
}
