/*
 * Holds a 21 × 4 table with one row per tunable key and one column per preset. A NaN cell, named
 * Left, means that preset sets no value for the key, so the user's own entry is used. TryGet
 * reports false for those cells and for a preset outside the four columns. Describe builds help
 * text for a key: it lists the values the presets do set and names the presets that fall back to
 * the entry.
 */
using System.Globalization;

namespace AlsaTix;

// The per-preset values of each tunable key.
internal static class AnklagerPresets
{
    /// <summary>
    /// Must match the number of rows in Table.
    /// </summary>
    internal const int KeyCount = 21;
    private const int PresetColumns = 4;
    private const float Left = float.NaN;

    /// <summary>
    /// The key is not range-checked, so a key outside the table's 21 rows throws.
    /// </summary>
    internal static bool TryGet(AnklagerPreset preset, AnklagerPresetKey key, out float value)
    {
        var column = (int)preset;
        // Presets outside the four columns get NaN and false, the same as a Left cell.
        if (column is < 0 or >= PresetColumns)
        {
            value = float.NaN;
            return false;
        }
        value = Table[(int)key, column];
        return !float.IsNaN(value);
    }

    internal static string Describe(AnklagerPresetKey key)
    {
        var parts = string.Empty;
        var named = new string[PresetColumns];
        var namedCount = 0;
        for (var column = 0; column < PresetColumns; column++)
        {
            var value = Table[(int)key, column];
            if (float.IsNaN(value))
            {
                named[namedCount++] = PresetNames[column];
                continue;
            }
            // For the row with Left under Merciful and Wrathful, the text reads "Presets: Default
            // 41.91, Nightmare 57.15; this entry is used when Preset is Merciful, Wrathful or
            // Custom."
            parts += (parts.Length == 0 ? string.Empty : ", ") + PresetNames[column] + " " + Format(key, value);
        }
        if (namedCount == 0)
            return "Presets: " + parts + "; this entry is used only when Preset is Custom.";
        return "Presets: " + parts + "; this entry is used when Preset is " + string.Join(", ", named, 0, namedCount) + " or Custom.";
    }

    private static string Format(AnklagerPresetKey key, float value)
    {
        // SupernaturalDetection is a toggle (0 = off).
        if (key == AnklagerPresetKey.SupernaturalDetection)
            return value == 0f ? "off" : "on";
        // "0.####" with the invariant culture drops trailing zeros and always uses a dot, so
        // 4.7625 stays "4.7625" and 2 becomes "2".
        return value.ToString("0.####", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The order must match the table's columns.
    /// </summary>
    private static readonly string[] PresetNames = { "Merciful", "Default", "Wrathful", "Nightmare" };

    // [key, preset 0..3]
    private static readonly float[,] Table =
    {
        // Merciful Default Wrathful Nightmare
        {  25,    35,     45,     60 },
        {  45,    30,     25,     15 },
        { 110,    75,     60,     40 },
        { 220,   140,    110,     55 },
        {  10,     4,      2,      1 },
        { 240,   600,   1200,   3600 },
        { 1.5f, 2.5f,   3.5f,     5f },
        { Left, 41.91f, Left,    57.15f },
        {   0,    0f,    Left,    1f },
        { Left, 34.29f, Left,    57.15f },
        { 3.81f, 4.7625f, 5.715f, 6.858f },
        {  30,    20,     14,      8 },
        {  45,    80,    110,    150 },
        { 1.5f,    2f,    2.5f,    3f },
        { 3.2f,   2.6f,    2.2f,   1.8f },
        { 2.2f,   1.2f,    0.9f,    0.6f },
        { 9.6f,    6f,    4.8f,    3.6f },
        { 0.7f,    1f,    1.2f,    1.5f },
        {  20,    30,     45,      60 },
        {  20,    30,    Left,    Left },
        { 1.5f, 1.75f,   2.5f,     3f },
    };
}
