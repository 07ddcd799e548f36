using ObnoTec.Shared;

namespace RalraTec.Patches
{
    /// <summary>
    /// The Boiled One's scene parts appended to the shared round and session resets.
    /// </summary>
    internal static class BoiledOneRoundResets
    {
        /// <summary>
        /// Runs once from the entry point, before anything can start a round: the scene parts,
        /// the input lock, then the live list.
        /// </summary>
        internal static void Register()
        {
            // The room map belongs to one generated interior; the next round builds its own.
            RoundReset.RegisterRoundAndSession("room map", BoiledOneRoomMap.Clear);

            // A kill sequence still posing the victim's view gives the view, body and lights back.
            RoundReset.RegisterRoundAndSession("victim hold", BoiledOneVictimHold.ReleaseActive);

            // The victim's fade and cue sounds, and a whisper slow still taken from the local
            // player's speed, end with the round.
            RoundReset.RegisterRoundAndSession("victim effects", BoiledOneVictimEffects.Clear);
            RoundReset.RegisterRoundAndSession("whisper slow", BoiledOneScreenSlow.ReleaseAll);

            // Between the parts and the live list, so no player stays locked into the next round
            // or session.
            RoundReset.RegisterRoundAndSession("input lock", PlayerInputLock.ClearAll);

            // Last, so the steps above still run while the list holds this round's Boiled Ones.
            RoundReset.RegisterRoundAndSession("live list", BoiledOneAI.ResetRoundState);
        }
    }
}
