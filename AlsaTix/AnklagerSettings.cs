/*
 * Declares preset levels, the keys a preset sets, enemy-removal modes and a plain favor settings
 * struct.
 */
namespace AlsaTix;

/// <summary>
/// Presets and keys are int-backed, unlike the byte enums beside them; Custom is the last preset,
/// with value 4.
/// </summary>
internal enum AnklagerPreset
{
    Merciful,
    Default,
    Wrathful,
    Nightmare,
    Custom,
}

internal enum AnklagerPresetKey
{
    ScoreMurder,
    ThresholdAngry,
    ThresholdFurious,
    ThresholdJudgement,
    AngerDecayPerMinute,
    MurderMemorySeconds,
    MonsterGuiltMultiplier,
    WitnessDistance,
    SupernaturalDetection,
    SupernaturalRadius,
    SpeedEnraged,
    TeleportCooldownSeconds,
    BlastDamage,
    JudgementDamageMultiplier,
    JudgementChargeSeconds,
    JudgementEscapeSeconds,
    ProvokeHitPoints,
    GuiltIntensity,
    FavorThreshold,
    HealCooldownSeconds,
    FavorProtectMultiplier,
}

internal enum AnklagerEnemyRemoval : byte
{
    Vanilla,
    Audited,
    Never,
}

/// <summary>
/// A default instance has both switches off and every amount zero.
/// </summary>
internal struct AnklagerFavorSettings
{
    internal bool Enabled;
    internal float Threshold;
    internal float Deed;
    internal float PassivePerMinute;
    internal bool HealEnabled;
    internal int HealAmount;
    internal float HealCooldownSeconds;
    internal float ProtectMultiplier;
}
