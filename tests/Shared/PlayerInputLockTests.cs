/*
 * Tests the shared lock that freezes a held player's move, look and interact input under named
 * holder keys. Each test builds a bare PlayerControllerB, acquires and releases the lock under one
 * or more keys, and then checks the three disable flags and IsHeldExternally. PlayerInputLock
 * keeps its state in statics, so each test ends with ClearAll and destroys its player object. The
 * class runs in the Shared statics collection, so no parallel test sees a player that is still
 * held.
 */
using GameNetcodeStuff;
using ObnoTec.Shared;
using UnityEngine;
using Xunit;

namespace ObnoTec.Tests.Shared
{
    // The input lock every part takes on a held player: keyed by holder, and the player's input
    // stays off until the last holder lets go.
    [Collection(SharedStaticsCollection.Name)]
    public class PlayerInputLockTests
    {
        /// <summary>
        /// The component is added in code and has no scene set up, so only the fields the lock
        /// touches matter here.
        /// </summary>
        private static PlayerControllerB NewPlayer()
        {
            return new GameObject("Held player").AddComponent<PlayerControllerB>();
        }

        /// <summary>
        /// All three flags must be set at once; a player with only one or two of them set does not
        /// count as frozen.
        /// </summary>
        private static bool Frozen(PlayerControllerB player)
        {
            return player.disableMoveInput && player.disableLookInput && player.disableInteract;
        }

        [Fact]
        public void InputStaysFrozenUntilTheLastHolderLetsGo()
        {
            PlayerControllerB player = NewPlayer();
            try
            {
                Assert.True(PlayerInputLock.Acquire(player, "A"));
                // A second key on the same player is accepted while the first is still held.
                Assert.True(PlayerInputLock.Acquire(player, "B"));
                // Acquiring again is harmless and does not need a second release.
                Assert.True(PlayerInputLock.Acquire(player, "A"));

                // B still holds, so releasing A must leave every flag set and the hold visible.
                PlayerInputLock.Release(player, "A");
                Assert.True(Frozen(player));
                Assert.True(PlayerInputLock.IsHeldExternally(player));

                // B is the last holder, so this release restores the flags to their values from
                // before the lock, which were all false here.
                PlayerInputLock.Release(player, "B");
                Assert.False(player.disableMoveInput || player.disableLookInput || player.disableInteract);
                Assert.False(PlayerInputLock.IsHeldExternally(player));
            }
            finally
            {
                // This runs in finally so that a failed assert cannot leave the player held for
                // later tests in the collection.
                PlayerInputLock.ClearAll();
                Object.DestroyImmediate(player.gameObject);
            }
        }

        [Fact]
        public void ReleasingGivesBackWhatTheGameHadSetBeforeTheLock()
        {
            PlayerControllerB player = NewPlayer();
            // Look input is already off before the lock, so release must restore the earlier value
            // and not simply clear every flag.
            player.disableLookInput = true;
            try
            {
                PlayerInputLock.Acquire(player, "A");
                // Something else clears a switch mid-hold; the next acquire puts it back.
                player.disableMoveInput = false;
                // Acquiring again with the same key sets the move flag back, even though only one
                // release follows.
                PlayerInputLock.Acquire(player, "A");
                Assert.True(Frozen(player));

                PlayerInputLock.Release(player, "A");

                // Move comes back false and look comes back true: each flag returns to its value
                // from before the first acquire.
                Assert.False(player.disableMoveInput);
                Assert.True(player.disableLookInput);
                Assert.False(player.disableInteract);
            }
            finally
            {
                PlayerInputLock.ClearAll();
                Object.DestroyImmediate(player.gameObject);
            }
        }

        [Fact]
        public void ClearAllFreesEveryPlayerAndNoPlayerIsRefused()
        {
            PlayerControllerB first = NewPlayer();
            PlayerControllerB second = NewPlayer();
            PlayerInputLock.Acquire(first, "A");
            PlayerInputLock.Acquire(second, "B");

            // ClearAll drops every holder on every player, so no release call is needed for A or
            // B.
            PlayerInputLock.ClearAll();

            Assert.False(Frozen(first) || Frozen(second));
            // A null player is refused with false, and releasing a null player is expected to
            // return without throwing.
            Assert.False(PlayerInputLock.Acquire(null, "A"));
            PlayerInputLock.Release(null, "A");
            Object.DestroyImmediate(first.gameObject);
            Object.DestroyImmediate(second.gameObject);
        }
    }
}
