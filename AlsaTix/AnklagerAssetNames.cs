/*
 * Maps clip and sound enum values to names by using each value's byte as an index into a fixed
 * array; any value past the end yields null.
 */
namespace AlsaTix;

/// byte -> clip-state/sound-name mapping, kept out of the visual classes
/// so it stays testable.
internal static class AnklagerAssetNames
{
    /// <summary>
    /// Index 0 is null, so the clip whose byte value is zero has no state name.
    /// </summary>
    private static readonly string[] ClipStates =
    {
        null, "idle", "observe", "stare", "float", "float_fast",
        "charge", "charge_hold", "release", "recover",
    };

    /// <summary>
    /// A sound's byte value indexes this array directly, so reordering entries changes which name
    /// each sound gets.
    /// </summary>
    private static readonly string[] SoundNames =
    {
        "blast", "bless", "charge", "death", "drone_angry", "drone_calm",
        "drone_furious", "drone_suspicious", "flash_ring", "guilt_tension",
        "heartbeat", "judgement_toll", "notice", "rebuke", "recover",
        "teleport_in", "teleport_out", "whisper_1", "whisper_2",
        "whisper_3", "witness",
    };

    internal static int ClipCount => ClipStates.Length;
    internal static int SoundCount => SoundNames.Length;

    internal static string StateName(AnklagerClip clip)
    {
        return (byte)clip < ClipStates.Length ? ClipStates[(byte)clip] : null;
    }

    internal static string SoundName(AnklagerSound sound)
    {
        return (byte)sound < SoundNames.Length ? SoundNames[(byte)sound] : null;
    }
}
