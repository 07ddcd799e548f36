using System.Collections.Generic;
using GameNetcodeStuff;

namespace ObnoTec.Shared
{
    /// <summary>
    /// One input lock per player, shared by every plug-in and keyed by holder name. While any
    /// holder holds a player, the game's own switches keep that player's movement, look and
    /// interaction input off (on the owning machine, where the game reads them); when the last
    /// holder lets go they return to what they were before the first holder took the lock.
    /// </summary>
    internal static class PlayerInputLock
    {
        private sealed class Hold
        {
            internal PlayerControllerB Player;
            internal readonly List<string> Holders = new List<string>(2);
            internal bool MoveWasDisabled;
            internal bool LookWasDisabled;
            internal bool InteractWasDisabled;
        }

        private static readonly List<Hold> Holds = new List<Hold>(2);

        /// <summary>
        /// Takes (or keeps) the holder's lock on the player and freezes its input. Repeating it is
        /// harmless and re-applies the freeze. False only without a player.
        /// </summary>
        internal static bool Acquire(PlayerControllerB player, string holder)
        {
            if (player == null)
            {
                return false;
            }

            holder ??= string.Empty;
            Hold hold = Find(player);
            if (hold == null)
            {
                hold = new Hold
                {
                    Player = player,
                    MoveWasDisabled = player.disableMoveInput,
                    LookWasDisabled = player.disableLookInput,
                    InteractWasDisabled = player.disableInteract,
                };
                Holds.Add(hold);
            }

            if (!hold.Holders.Contains(holder))
            {
                hold.Holders.Add(holder);
            }

            // Set on every call, so something that cleared them mid-hold is overruled next frame.
            player.disableMoveInput = true;
            player.disableLookInput = true;
            player.disableInteract = true;
            return true;
        }

        /// <summary>
        /// Drops the holder's lock on the player; input comes back once no holder is left. A null
        /// player, or a holder that holds nothing, changes nothing.
        /// </summary>
        internal static void Release(PlayerControllerB player, string holder)
        {
            if (ReferenceEquals(player, null))
            {
                return;
            }

            Hold hold = Find(player);
            if (hold == null)
            {
                return;
            }

            hold.Holders.Remove(holder ?? string.Empty);
            if (hold.Holders.Count == 0)
            {
                Holds.Remove(hold);
                Restore(hold);
            }
        }

        /// <summary>
        /// True while some holder holds the player's input.
        /// </summary>
        internal static bool IsHeldExternally(PlayerControllerB player)
        {
            Hold hold = ReferenceEquals(player, null) ? null : Find(player);
            return hold != null && hold.Holders.Count > 0;
        }

        /// <summary>
        /// Drops every hold on every player and gives their input back (round and session
        /// resets).
        /// </summary>
        internal static void ClearAll()
        {
            Hold[] holds = Holds.ToArray();
            Holds.Clear();
            foreach (Hold hold in holds)
            {
                Restore(hold);
            }
        }

        private static Hold Find(PlayerControllerB player)
        {
            foreach (Hold hold in Holds)
            {
                if (ReferenceEquals(hold.Player, player))
                {
                    return hold;
                }
            }

            return null;
        }

        private static void Restore(Hold hold)
        {
            // A destroyed player has no input to give back.
            PlayerControllerB player = hold.Player;
            if (player == null)
            {
                return;
            }

            player.disableMoveInput = hold.MoveWasDisabled;
            player.disableLookInput = hold.LookWasDisabled;
            player.disableInteract = hold.InteractWasDisabled;
        }
    }
}
