namespace AlsaTix.Patches;

/// <summary>
/// The Anklager's scene parts appended to the shared round and session resets.
/// </summary>
internal static class AnklagerRoundResets
{
    /// <summary>
    /// Runs once from the entry point, before anything can start a round:
    /// the scene parts, the input lock, then the live list.
    /// </summary>
    internal static void Register()
    {
        // The scene's parts first; the live list is cleared last.
        ObnoTec.Shared.RoundReset.RegisterRoundAndSession("parts",
            AnklagerSeams.ResetRound);

        // Between the parts and the live list, so no player stays locked into the next round or
        // session.
        ObnoTec.Shared.RoundReset.RegisterRoundAndSession("input lock",
            ObnoTec.Shared.PlayerInputLock.ClearAll);

        // Last, so the steps above still run while the list holds this round's Anklagers.
        ObnoTec.Shared.RoundReset.RegisterRoundAndSession("live list",
            AnklagerAI.ResetRoundState);
    }
}
