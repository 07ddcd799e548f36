/*
 * Holds the Anklager's bestiary entry as one constant string.
 */
namespace AlsaTix;

internal static class AnklagerBestiary
{
    /// <summary>
    /// Paragraphs are split by blank lines, and the text itself ends with two newlines, as between
    /// paragraphs.
    /// </summary>
    internal const string Text =
        "Anklager\n\n" +
        "Danger level: depends on you\n\n" +
        "A tall robed figure with a star for a head and a single eye. It harms " +
        "no worker who has done no wrong. It watches the crew and the creatures " +
        "around it and remembers who hurt whom. Those who harm the innocent in " +
        "its sight are stared at, followed and warned, then burned down by the " +
        "light of its head. Walls and closed doors shield from that light; other " +
        "workers do not. It cannot be killed, and striking it is answered in kind.\n\n";
}
