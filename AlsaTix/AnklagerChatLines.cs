namespace AlsaTix;

/// <summary>
/// The Anklager's English chat lines and their timings, one place.
/// </summary>
internal static class AnklagerChatLines
{
    /// The pause between what it saw and the voice in the walkie-talkie.
    internal const float AwakensDelaySeconds = 1.5f;

    /// How often an offender may draw another "wrath" line.
    internal const float WrathCooldownSeconds = 90f;

    /// <summary>
    /// Rate of the "dares to harm" line. NoteOutrage in the ledger uses it too.
    /// </summary>
    internal const float DaresToHarmCooldownSeconds = 12f;

    /// <summary>
    /// TakeMendsLine in the ledger uses it too.
    /// </summary>
    internal const float MendsCooldownSeconds = 45f;

    /// The standing reminder of what is favoured. No cooldown to tune: it fires
    /// no more often than this.
    internal const float WatchesOverIntervalSeconds = 300f;

    /// What it saw players and monsters doing when it woke.
    internal static string Awakens(int people, int creatures)
    {
        string man = Count(people, "person", "people");
        string beast = Count(creatures, "creature", "creatures");

        // Either part is null when its count is not positive, and both null says nothing. For
        // example, 1 and 3 gives "1 person and 3 creatures".
        string list = man == null ? beast : beast == null ? man : $"{man} and {beast}";
        return list == null ? null : $"The Anklager awakens and watches {list}. It will judge their choices.";
    }

    internal static string Wrath(string name)
    {
        return $"The Anklager turns its wrath on {name}.";
    }

    internal static string Likes(string name)
    {
        return $"The Anklager likes {name}. It will watch over them.";
    }

    internal static string Cherishes(string name)
    {
        return $"The Anklager cherishes {name} above all others.";
    }

    internal static string NoLongerFavors(string name)
    {
        return $"The Anklager no longer favors {name}.";
    }

    internal static string DaresToHarm(string offender, string victim)
    {
        return $"{offender} dares to harm {victim}. The Anklager will not forgive it.";
    }

    internal static string Mends(string name)
    {
        return $"The Anklager mends the wounds of {name}.";
    }

    /// Who it is watching over, or null when it favours nobody around.
    internal static string WatchesOver(System.Collections.Generic.IReadOnlyList<string> names)
    {
        // Joined with commas only: { "A", "B" } gives "A, B".
        return names == null || names.Count == 0
            ? null
            : $"The Anklager watches over {string.Join(", ", names)}.";
    }

    private static string Count(int count, string one, string many)
    {
        // Zero or a negative count drops that part of the sentence.
        if (count <= 0)
        {
            return null;
        }

        return count == 1 ? $"1 {one}" : $"{count} {many}";
    }
}
