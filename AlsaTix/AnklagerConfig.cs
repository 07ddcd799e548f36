/*
 * Declares every BepInEx setting for the Anklager and binds each one to a section and key of the
 * given ConfigFile when the object is built. The constructor binds the core group first, so that
 * Preset exists before any preset-aware setting captures it. Preset-aware entries are wrapped in
 * AnklagerPresetSetting, whose Value returns the preset's number for that key when AnklagerPresets
 * has one and the entry's own value otherwise. Plain ConfigEntry properties always read the file
 * value. Keys come from nameof or from the preset key's enum name, so renaming a property or enum
 * member changes its key in the file.
 */
using BepInEx.Configuration;
using ObnoTec.Shared;

namespace AlsaTix;

// Section names are part of the config file format: renaming one orphans every entry under it.

internal sealed class AnklagerConfig
{
    private const string SectionGeneral = "General";
    private const string SectionSpawning = "Spawning";
    private const string SectionDebug = "Debug";
    private const string SectionFavor = "Favor";
    private const string SectionJudgement = "Judgement";
    private const string SectionPresentation = "Presentation";
    private const string SectionMovement = "Movement";
    private const string SectionGuilt = "Guilt";
    private const string SectionWitness = "Witness";
    /// <summary>
    /// Holds the same string as SectionJudgement, so JudgementOnProvoke and ProvokeHitPoints are
    /// written under the Judgement section beside the blast settings, and their keys must stay
    /// distinct from those entries.
    /// </summary>
    private const string SectionProvocation = "Judgement";

    /// <summary>
    /// Set in BindCore; the setters are private, so these entry references stay fixed once the
    /// constructor finishes.
    /// </summary>
    public ConfigEntry<bool> Enabled { get; private set; }
    /// <summary>
    /// Every AnklagerPresetSetting captures this entry and reads it again on each access, so
    /// changing Preset at runtime changes what those settings return on their next read.
    /// </summary>
    public ConfigEntry<AnklagerPreset> Preset { get; private set; }
    public ConfigEntry<bool> ChatMessages { get; private set; }
    /// <summary>
    /// The upper bound comes from SpawnWeightTable.MaximumMultiplier; 0 is inside the allowed
    /// range.
    /// </summary>
    public ConfigEntry<float> SpawnWeightMultiplier { get; private set; }
    public ConfigEntry<string> MoonWeightOverrides { get; private set; }
    public ConfigEntry<int> MaxCount { get; private set; }
    public ConfigEntry<float> PowerLevel { get; private set; }
    public ConfigEntry<bool> DebugLogs { get; private set; }

    /// <summary>
    /// Preset is bound in BindCore and captured by each BindPresetFloat and BindPresetBool call; if
    /// another Bind method ran first, those settings would hold a null preset entry and reading
    /// their Value would throw a NullReferenceException.
    /// </summary>
    public AnklagerConfig(ConfigFile config)
    {
        // Every Bind call below runs inside the scope returned by ConfigPersistence.BeginBinding,
        // and the using block disposes that scope when the block ends, even if a bind throws.
        using (ConfigPersistence.BeginBinding(config, Plugin.Log, "Anklager"))
        {
            BindCore(config);
            BindWitness(config);
            BindWatcher(config);
            BindJudgement(config);
            BindPresentation(config);
            BindFavor(config);
        }
    }

    /// <summary>
    /// Binds entries in three sections: Guilt, Witness and, through SectionProvocation, Judgement.
    /// Plain entries and preset-aware ones are mixed here.
    /// </summary>
    private void BindWitness(ConfigFile config)
    {
        // This is a plain entry, so the file value applies under every preset, and BepInEx clamps
        // any value outside 0 to 1000 into that range.
        ScoreInjury = config.Bind(SectionGuilt, nameof(ScoreInjury), 6f,
            new ConfigDescription("Guilt for injuring an innocent. Host-only.", new AcceptableValueRange<float>(0.0f, 1000f)));
        ScoreSeriousInjury = config.Bind(SectionGuilt, nameof(ScoreSeriousInjury), 22f,
            new ConfigDescription("Guilt for a serious injury: harm within 0.6 s of at least 40 % of the victim's full health (40 of a player's 100, never under 35) or of a creature's hit points. Host-only.",
                new AcceptableValueRange<float>(0.0f, 1000f)));
        // Preset-aware: the file keeps 35 as its default, but Value returns the active preset's
        // number for ScoreMurder whenever AnklagerPresets.TryGet finds one, and that number skips
        // the 0 to 1000 clamp the entry applies.
        ScoreMurder = BindPresetFloat(config, SectionGuilt, AnklagerPresetKey.ScoreMurder, 35f,
            "Guilt for killing an innocent. Host-only.", 0f, 1000f);
        // Only ThresholdSuspicious is a plain entry; the three higher thresholds follow the
        // preset.
        ThresholdSuspicious = config.Bind(SectionGuilt, nameof(ThresholdSuspicious), 5f,
            new ConfigDescription("Guilt at which the Anklager turns suspicious of someone. Host-only.", new AcceptableValueRange<float>(0.0f, 10000f)));
        ThresholdAngry = BindPresetFloat(config, SectionGuilt, AnklagerPresetKey.ThresholdAngry, 30f,
            "Guilt at which it turns angry and stalks. Host-only.", 0f, 10000f);
        ThresholdFurious = BindPresetFloat(config, SectionGuilt, AnklagerPresetKey.ThresholdFurious, 75f,
            "Guilt at which it turns furious and hunts. Host-only.", 0f, 10000f);
        ThresholdJudgement = BindPresetFloat(config, SectionGuilt, AnklagerPresetKey.ThresholdJudgement, 140f,
            "Guilt at which it passes Final Judgement. Host-only.", 0f, 10000f);
        AngerDecayPerMinute = BindPresetFloat(config, SectionGuilt, AnklagerPresetKey.AngerDecayPerMinute, 4f,
            "Guilt from injuries and from hitting the Anklager that fades each minute. Host-only.", 0f, 1000f);
        MurderMemorySeconds = BindPresetFloat(config, SectionGuilt, AnklagerPresetKey.MurderMemorySeconds, 600f,
            "Seconds the guilt for a kill stays in full before it fades at half of AngerDecayPerMinute. Host-only.", 0f, 86400f);
        // Uses the Bind overload that takes a plain string description, so no acceptable-value
        // range is attached to this bool.
        ForgiveOnDeath = config.Bind(SectionGuilt, nameof(ForgiveOnDeath), true,
            "Any death forgives the dead; off, only death by the Anklager forgives. Host-only.");
        // Clamped to 0 to 1, so it can only range from none of the guilt to all of it.
        AngerAfterDeath = config.Bind(SectionGuilt, nameof(AngerAfterDeath), 0f,
            new ConfigDescription("Share of the guilt for kills that survives the guilty one's death. Host-only.",
                new AcceptableValueRange<float>(0.0f, 1f)));
        MonsterGuiltMultiplier = BindPresetFloat(config, SectionGuilt, AnklagerPresetKey.MonsterGuiltMultiplier,
            2.5f, "Guilt multiplier when the offender is a monster. Host-only.", 0f, 10f);

        ProtectCrew = config.Bind(SectionWitness, nameof(ProtectCrew), true,
            "Crewmates count as innocents the Anklager protects. Host-only.");
        // Stored as one raw string; this class neither splits nor checks the names, so whatever
        // reads it must deal with commas, spaces and case.
        HarmlessCreatures = config.Bind(SectionWitness, nameof(HarmlessCreatures),
            "Manticoil,Docile Locust Bees,Tulip Snake,Hoarding bug",
            "Comma-separated enemy names that count as innocents until they attack first; names are the game's enemy type names and case does not matter. Host-only.");
        JudgeMonsters = config.Bind(SectionWitness, nameof(JudgeMonsters), true,
            "Monsters are judged like the crew. Host-only.");
        // The file value is clamped to 1.2192 through 381, while a preset value is returned as it
        // stands.
        WitnessDistance = BindPresetFloat(config, SectionWitness, AnklagerPresetKey.WitnessDistance,
            41.91f, "Furthest distance in metres at which the Anklager witnesses a crime. Host-only.",
            1.2192f, 381f);
        // A bool preset setting: the preset's number is converted through value != 0f, so 0 reads
        // as false and 1, or any other number, reads as true.
        SupernaturalDetection = BindPresetBool(config, SectionWitness, AnklagerPresetKey.SupernaturalDetection,
            false, "The Anklager senses crimes it cannot see within SupernaturalRadius, at reduced weight. Host-only.");
        SupernaturalRadius = BindPresetFloat(config, SectionWitness, AnklagerPresetKey.SupernaturalRadius,
            34.29f, "Radius in metres of SupernaturalDetection. Host-only.",
            0f, 381f);
        // SectionProvocation resolves to "Judgement", so this key is stored in the Judgement
        // section.
        JudgementOnProvoke = config.Bind(SectionProvocation, nameof(JudgementOnProvoke), true,
            "Hitting the Anklager enough calls Final Judgement on the attacker. Host-only.");
        // The lower bound of 0.25 keeps the file value above zero; going by the description, a
        // shovel hit counts as 1, so the default of 6 takes six shovel hits.
        ProvokeHitPoints = BindPresetFloat(config, SectionProvocation, AnklagerPresetKey.ProvokeHitPoints,
            6f, "Hit points on the Anklager that call Final Judgement on the attacker; a shovel hit is 1. Host-only.",
            0.25f, 24f);
    }

    /// <summary>
    /// Binds the Movement section: detection range, the three speed tiers with their shared factor,
    /// and the teleport settings. Only SpeedEnraged and TeleportCooldownSeconds follow the preset.
    /// </summary>
    private void BindWatcher(ConfigFile config)
    {
        DetectionRange = config.Bind(SectionMovement, nameof(DetectionRange), 57.15f,
            new ConfigDescription("Furthest distance in metres at which the Anklager observes and follows. Host-only.",
                new AcceptableValueRange<float>(4.8768f, 381f)));
        ObserveCreatures = config.Bind(SectionMovement, nameof(ObserveCreatures), true,
            "While calm it also watches creatures, not only the crew. Host-only.");
        SpeedPeaceful = config.Bind(SectionMovement, nameof(SpeedPeaceful), 1.04775f,
            new ConfigDescription("Calm speed in metres per second before SpeedFactor. Host-only.",
                new AcceptableValueRange<float>(0.09525f, 11.43f)));
        SpeedStalking = config.Bind(SectionMovement, nameof(SpeedStalking), 2.00025f,
            new ConfigDescription("Suspicious and stalking speed in metres per second before SpeedFactor. Host-only.",
                new AcceptableValueRange<float>(0.09525f, 15.24f)));
        SpeedEnraged = BindPresetFloat(config, SectionMovement, AnklagerPresetKey.SpeedEnraged,
            4.7625f,
            "Hunting speed in metres per second before SpeedFactor. Host-only.",
            0.09525f, 28.575f);
        // Range is 0.25 to 3. If it is applied as a multiplier, as its description says, the
        // default SpeedPeaceful of 1.04775 becomes about 1.425 m/s at the default 1.36.
        SpeedFactor = config.Bind(SectionMovement, nameof(SpeedFactor), 1.36f,
            new ConfigDescription("Multiplies every Anklager speed, so it keeps its pace against a sprinting player. Host-only.",
                new AcceptableValueRange<float>(0.25f, 3f)));
        TeleportEnabled = config.Bind(SectionMovement, nameof(TeleportEnabled), true,
            "The Anklager teleports after those it watches. Host-only.");
        // The minimum and maximum teleport ranges are separate entries with overlapping allowed
        // ranges: 0 to 190.5 and 1.2192 to 381.
        TeleportMinRange = config.Bind(SectionMovement, nameof(TeleportMinRange), 5.715f,
            new ConfigDescription("Nearest distance in metres from its target at which it reappears. Host-only.",
                new AcceptableValueRange<float>(0f, 190.5f)));
        TeleportMaxRange = config.Bind(SectionMovement, nameof(TeleportMaxRange), 26.67f,
            new ConfigDescription("Furthest distance in metres from its target at which it reappears. Host-only.",
                new AcceptableValueRange<float>(1.2192f, 381f)));
        TeleportCooldownSeconds = BindPresetFloat(config, SectionMovement, AnklagerPresetKey.TeleportCooldownSeconds,
            20f, "Base seconds between two teleports; an angrier Anklager waits less. Host-only.", 1f, 600f);
    }

    /// <summary>
    /// Binds the Judgement section. BlastDamage, the Final Judgement multiplier and its charge and
    /// escape times follow the preset; the rest are plain entries.
    /// </summary>
    private void BindJudgement(ConfigFile config)
    {
        OneHitKill = config.Bind(SectionJudgement, nameof(OneHitKill), true,
            "A blast kills whoever it hits, whatever their health. Host-only.");
        BlastDamage = BindPresetFloat(config, SectionJudgement, AnklagerPresetKey.BlastDamage, 80f,
            "Blast damage when OneHitKill is off, before the multipliers. Host-only.", 0f, 10000f);
        BlastRange = config.Bind(SectionJudgement, nameof(BlastRange), 30.48f,
            new ConfigDescription("Reach of the blast in metres. Host-only.",
                new AcceptableValueRange<float>(1.2192f, 381f)));
        BlastCooldownSeconds = config.Bind(SectionJudgement, nameof(BlastCooldownSeconds), 14f,
            new ConfigDescription("Seconds between two blasts. Host-only.", new AcceptableValueRange<float>(1f, 600f)));
        EnragedDamageMultiplier = config.Bind(SectionJudgement, nameof(EnragedDamageMultiplier), 1.35f,
            new ConfigDescription("Damage multiplier of the quick blast. Host-only.", new AcceptableValueRange<float>(0f, 10f)));
        JudgementDamageMultiplier = BindPresetFloat(config, SectionJudgement, AnklagerPresetKey.JudgementDamageMultiplier,
            2.0f, "Damage multiplier of the Final Judgement blast. Host-only.", 0f, 10f);
        // Clamped to 0.5 to 15 in the file. With the defaults, a 2.6 s charge plus a 1.2 s escape
        // gives 3.8 s from the start of the charge to the blast, going by the two descriptions.
        JudgementChargeSeconds = BindPresetFloat(config, SectionJudgement, AnklagerPresetKey.JudgementChargeSeconds,
            2.6f, "Seconds the Final Judgement charges. Host-only.", 0.5f, 15f);
        JudgementEscapeSeconds = BindPresetFloat(config, SectionJudgement, AnklagerPresetKey.JudgementEscapeSeconds,
            1.2f, "Seconds between the end of the charge and the blast, the last chance to reach cover. Host-only.", 0f, 10f);
        RemoveUnkillableEnemies = config.Bind(SectionJudgement, nameof(RemoveUnkillableEnemies), true,
            "A judged monster that cannot die is removed from the round instead. Host-only.");
    }

    /// <summary>
    /// Mixes one host-side preset setting, GuiltIntensity, with entries whose descriptions mark
    /// them Local, meaning each player's own file value applies.
    /// </summary>
    private void BindPresentation(ConfigFile config)
    {
        GuiltIntensity = BindPresetFloat(config, SectionPresentation, AnklagerPresetKey.GuiltIntensity, 1f,
            "Strength of the guilt effects every guilty player gets. Host-only.", 0f, 2f);
        LightIntensity = config.Bind(SectionPresentation, nameof(LightIntensity), 1f,
            new ConfigDescription("Local: brightness of the Anklager's glow and lights on your screen.",
                new AcceptableValueRange<float>(0f, 3f)));
        GuiltEffectStrength = config.Bind(SectionPresentation, nameof(GuiltEffectStrength), 1f,
            new ConfigDescription("Local: strength of your own guilt effects, sound and screen; the white flash of a blast stays.",
                new AcceptableValueRange<float>(0f, 1f)));
        HeartbeatEnabled = config.Bind(SectionPresentation, nameof(HeartbeatEnabled), true,
            "Local: you hear a heartbeat while guilty.");
        WhispersEnabled = config.Bind(SectionPresentation, nameof(WhispersEnabled), true,
            "Local: you hear whispers while guilty.");
        DistortionEnabled = config.Bind(SectionPresentation, nameof(DistortionEnabled), true,
            "Local: your view warps and blurs while guilty.");
        LightsEnabled = config.Bind(SectionPresentation, nameof(LightsEnabled), true,
            "Local: the Anklager's head and its bursts cast light.");
        FearEnabled = config.Bind(SectionPresentation, nameof(FearEnabled), true,
            "Local: your character's fear rises with guilt, which can bring on the game's heartbeat, screen filter and tense music.");
    }

    /// <summary>
    /// Binds the Favor section; FavorThreshold, HealCooldownSeconds and FavorProtectMultiplier
    /// follow the preset.
    /// </summary>
    private void BindFavor(ConfigFile config)
    {
        FavorEnabled = config.Bind(SectionFavor, nameof(FavorEnabled), true,
            "The Anklager comes to like players who protect others. Host-only.");
        // The minimum of 1 keeps the file value above zero; by the description the cherish level
        // is twice this value, so 60 with the default of 30.
        FavorThreshold = BindPresetFloat(config, SectionFavor, AnklagerPresetKey.FavorThreshold, 30f,
            "Favor at which it likes a player; it cherishes at twice this. Host-only.", 1f, 1000f);
        FavorDeed = config.Bind(SectionFavor, nameof(FavorDeed), 12f,
            new ConfigDescription("Favor for killing a monster that was attacking someone or for stopping a wrongdoer; any other monster kill earns a third. Host-only.",
                new AcceptableValueRange<float>(0.0f, 500f)));
        FavorPassivePerMinute = config.Bind(SectionFavor, nameof(FavorPassivePerMinute), 2f,
            new ConfigDescription("Favor a well-behaved player gains each minute in its sight. Host-only.",
                new AcceptableValueRange<float>(0.0f, 60f)));
        HealEnabled = config.Bind(SectionFavor, nameof(HealEnabled), true,
            "It heals players it likes now and then. Host-only.");
        // An int entry clamped to 1 to 100, unlike the float entries around it.
        HealAmount = config.Bind(SectionFavor, nameof(HealAmount), 20,
            new ConfigDescription("Health one healing restores. Host-only.", new AcceptableValueRange<int>(1, 100)));
        HealCooldownSeconds = BindPresetFloat(config, SectionFavor, AnklagerPresetKey.HealCooldownSeconds, 30f,
            "Seconds before it heals the same player again; shorter for a cherished player. Host-only.",
            3f, 600f);
        // The range starts at 1, so a file value can never lower the guilt for harming a liked
        // player below the normal amount.
        FavorProtectMultiplier = BindPresetFloat(config, SectionFavor, AnklagerPresetKey.FavorProtectMultiplier,
            1.75f, "Guilt multiplier for harming a liked player; higher again for a cherished one. Host-only.", 1f, 10f);
    }

    /// <summary>
    /// Runs first in the constructor because Preset, bound here, is captured by every preset-aware
    /// setting bound after it.
    /// </summary>
    private void BindCore(ConfigFile config)
    {
        Enabled = config.Bind(SectionGeneral, nameof(Enabled), true,
            "Enable the Anklager. Host-only: the host's value decides whether it spawns; every install still registers the creature so clients stay in sync.");
        // Bound as an enum, so BepInEx stores the AnklagerPreset member name in the file.
        Preset = config.Bind(SectionGeneral, nameof(Preset), AnklagerPreset.Default,
            "Difficulty preset. Merciful, Default, Wrathful and Nightmare replace the entries whose description lists preset values; every other entry always applies. Custom uses every entry as written. Host-only.");
        ChatMessages = config.Bind(SectionGeneral, nameof(ChatMessages), true,
            "The Anklager's lines appear in the chat for everyone. Host-only.");
        SpawnWeightMultiplier = config.Bind(SectionSpawning, nameof(SpawnWeightMultiplier), 1f,
            new ConfigDescription("Multiplier applied to the Anklager's contextual moon/interior spawn policy. 0 disables natural spawns.",
                new AcceptableValueRange<float>(0.0f, SpawnWeightTable.MaximumMultiplier)));
        // Defaults to an empty string, and this class keeps the list as raw text without parsing
        // it.
        MoonWeightOverrides = config.Bind(SectionSpawning, nameof(MoonWeightOverrides), string.Empty,
            "Optional comma-separated base moon weights, e.g. Experimentation:8,Offense:15 or namespace:moon=12. Use 0 to disable a moon; unlisted moons keep authored defaults.");
        // Clamped to 1 to 4.
        MaxCount = config.Bind(SectionSpawning, nameof(MaxCount), 1,
            new ConfigDescription("Maximum number of Anklagers at once.", new AcceptableValueRange<int>(1, 4)));
        PowerLevel = config.Bind(SectionSpawning, nameof(PowerLevel), 1f,
            new ConfigDescription("Indoor enemy power budget cost for each Anklager.", new AcceptableValueRange<float>(0.5f, 20f)));
        DebugLogs = config.Bind(SectionDebug, nameof(DebugLogs), false,
            "Log the Anklager's decisions (targets, stages, reactions, blasts) at Info level. Host-only: the host's value is the one used.");
    }

    /// <summary>
    /// Binds a float under the preset key's enum name, adds the preset listing from
    /// AnklagerPresets.Describe to the description, and wraps the entry with an identity conversion
    /// because preset numbers are already floats. It reads the Preset property, so it must run
    /// after BindCore.
    /// </summary>
    private AnklagerPresetSetting<float> BindPresetFloat(ConfigFile config, string section, AnklagerPresetKey key,
        float defaultValue, string description, float min, float max)
    {
        ConfigEntry<float> entry = config.Bind(section, key.ToString(), defaultValue,
            new ConfigDescription(description + " " + AnklagerPresets.Describe(key), new AcceptableValueRange<float>(min, max)));
        return new AnklagerPresetSetting<float>(Preset, key, entry, value => value);
    }

    /// <summary>
    /// Works like BindPresetFloat but for a bool, with no range. Preset tables hold floats, so the
    /// wrapper maps any non-zero preset number to true.
    /// </summary>
    private AnklagerPresetSetting<bool> BindPresetBool(ConfigFile config, string section, AnklagerPresetKey key,
        bool defaultValue, string description)
    {
        ConfigEntry<bool> entry = config.Bind(section, key.ToString(), defaultValue,
            description + " " + AnklagerPresets.Describe(key));
        return new AnklagerPresetSetting<bool>(Preset, key, entry, value => value != 0f);
    }

    // A player who protects the flock comes to be liked; one liked thrives.
    public ConfigEntry<bool> FavorEnabled { get; private set; }
    /// <summary>
    /// Preset-aware properties expose both the effective Value and the raw Entry; reading
    /// Entry.Value ignores the active preset.
    /// </summary>
    public AnklagerPresetSetting<float> FavorThreshold { get; private set; }
    public ConfigEntry<float> FavorDeed { get; private set; }
    public ConfigEntry<float> FavorPassivePerMinute { get; private set; }
    public ConfigEntry<bool> HealEnabled { get; private set; }
    public ConfigEntry<int> HealAmount { get; private set; }
    public AnklagerPresetSetting<float> HealCooldownSeconds { get; private set; }
    public AnklagerPresetSetting<float> FavorProtectMultiplier { get; private set; }

    // The judgement outcome and its warning.
    public ConfigEntry<bool> OneHitKill { get; private set; }
    public AnklagerPresetSetting<float> BlastDamage { get; private set; }
    public ConfigEntry<float> BlastRange { get; private set; }
    public ConfigEntry<float> BlastCooldownSeconds { get; private set; }
    public ConfigEntry<float> EnragedDamageMultiplier { get; private set; }
    public AnklagerPresetSetting<float> JudgementDamageMultiplier { get; private set; }
    public AnklagerPresetSetting<float> JudgementChargeSeconds { get; private set; }
    public AnklagerPresetSetting<float> JudgementEscapeSeconds { get; private set; }
    public ConfigEntry<bool> RemoveUnkillableEnemies { get; private set; }

    // How the guilt is shown to the guilty player.
    public AnklagerPresetSetting<float> GuiltIntensity { get; private set; }
    public ConfigEntry<float> LightIntensity { get; private set; }
    public ConfigEntry<float> GuiltEffectStrength { get; private set; }
    public ConfigEntry<bool> HeartbeatEnabled { get; private set; }
    public ConfigEntry<bool> WhispersEnabled { get; private set; }
    public ConfigEntry<bool> DistortionEnabled { get; private set; }
    public ConfigEntry<bool> LightsEnabled { get; private set; }
    public ConfigEntry<bool> FearEnabled { get; private set; }

    // How it watches and how it keeps pace.
    public ConfigEntry<float> DetectionRange { get; private set; }
    public ConfigEntry<bool> ObserveCreatures { get; private set; }
    public ConfigEntry<float> SpeedPeaceful { get; private set; }
    public ConfigEntry<float> SpeedStalking { get; private set; }
    public AnklagerPresetSetting<float> SpeedEnraged { get; private set; }
    public ConfigEntry<float> SpeedFactor { get; private set; }
    public ConfigEntry<bool> TeleportEnabled { get; private set; }
    public ConfigEntry<float> TeleportMinRange { get; private set; }
    public ConfigEntry<float> TeleportMaxRange { get; private set; }
    public AnklagerPresetSetting<float> TeleportCooldownSeconds { get; private set; }

    // What counts as guilt, who is innocent and how far it witnesses.
    public ConfigEntry<float> ScoreInjury { get; private set; }
    public ConfigEntry<float> ScoreSeriousInjury { get; private set; }
    public AnklagerPresetSetting<float> ScoreMurder { get; private set; }
    public ConfigEntry<float> ThresholdSuspicious { get; private set; }
    public AnklagerPresetSetting<float> ThresholdAngry { get; private set; }
    public AnklagerPresetSetting<float> ThresholdFurious { get; private set; }
    public AnklagerPresetSetting<float> ThresholdJudgement { get; private set; }
    public AnklagerPresetSetting<float> AngerDecayPerMinute { get; private set; }
    public AnklagerPresetSetting<float> MurderMemorySeconds { get; private set; }
    public ConfigEntry<bool> ForgiveOnDeath { get; private set; }
    public ConfigEntry<float> AngerAfterDeath { get; private set; }
    public AnklagerPresetSetting<float> MonsterGuiltMultiplier { get; private set; }
    public ConfigEntry<bool> ProtectCrew { get; private set; }
    public ConfigEntry<string> HarmlessCreatures { get; private set; }
    public ConfigEntry<bool> JudgeMonsters { get; private set; }
    public AnklagerPresetSetting<float> WitnessDistance { get; private set; }
    public AnklagerPresetSetting<bool> SupernaturalDetection { get; private set; }
    public AnklagerPresetSetting<float> SupernaturalRadius { get; private set; }
    public ConfigEntry<bool> JudgementOnProvoke { get; private set; }
    public AnklagerPresetSetting<float> ProvokeHitPoints { get; private set; }
}

/// <summary>
/// Resolves one setting against the difficulty preset on every read, rather than copying a value
/// when the entry is bound.
/// </summary>
internal sealed class AnklagerPresetSetting<T>
{
    private readonly ConfigEntry<AnklagerPreset> _preset;
    private readonly AnklagerPresetKey _key;
    /// <summary>
    /// Turns the preset table's float into T: an identity for floats and a non-zero test for bools.
    /// </summary>
    private readonly System.Func<float, T> _convert;

    internal AnklagerPresetSetting(ConfigEntry<AnklagerPreset> preset, AnklagerPresetKey key,
        ConfigEntry<T> entry, System.Func<float, T> convert)
    {
        _preset = preset;
        _key = key;
        Entry = entry;
        _convert = convert;
    }

    /// <summary>
    /// The file-backed entry; its value is used only when the active preset has no number for this
    /// key.
    /// </summary>
    internal ConfigEntry<T> Entry { get; }

    /// <summary>
    /// Checked on every read: TryGet looks up the current Preset and this key. For example, if the
    /// active preset held 2 for MonsterGuiltMultiplier, this returns 2 whatever the file's 2.5
    /// says, while a miss falls back to Entry.Value.
    /// </summary>
    internal T Value => AnklagerPresets.TryGet(_preset.Value, _key, out float preset)
        ? _convert(preset)
        : Entry.Value;
}
