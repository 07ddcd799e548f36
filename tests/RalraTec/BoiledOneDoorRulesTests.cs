/*
 * Checks which doors a lockdown may take and the per-door hold latch. Candidate lists come from
 * Free, which passes every rule until a test changes one field. SelectRoomDoors refills a caller's
 * index list, and Reconcile and ReleaseAll move entries between an applied list and two callbacks.
 * The latch is driven through a fixed order of acquires, an intercept and releases.
 */
using System.Collections.Generic;
using RalraTec;
using Xunit;

namespace ObnoTec.Tests.RalraTec
{
    /// <summary>Which doors a lockdown takes (BoiledOneDoorRules) and the per-door latch (BoiledOneDoorHoldState).</summary>
    public class BoiledOneDoorRulesTests
    {
        /// <summary>
        /// A twin index of zero or more sets HasTwin; the default -1 builds a door with no twin.
        /// </summary>
        private static BoiledOneDoorCandidate Free(int twin = -1)
        {
            return new BoiledOneDoorCandidate
            {
                Kind = BoiledOneDoorKind.Regular,
                Networked = true,
                CanBeLocked = true,
                HasTwin = twin >= 0,
                Twin = twin
            };
        }

        [Fact]
        public void AMutualPairIsTakenBothOrNeither()
        {
            var selected = new List<int>();
            var pair = new List<BoiledOneDoorCandidate> { Free(1), Free(0), Free() };
            BoiledOneDoorRules.SelectRoomDoors(pair, selected);
            // Doors 0 and 1 name each other, so the pair is taken together with the lone door 2,
            // in index order.
            Assert.Equal(new[] { 0, 1, 2 }, selected);

            var pickedTwin = pair[1];
            // Once door 1 is being picked, its twin 0 is dropped as well. The reused list then
            // holds only 2, so each call replaces the list's contents rather than appending to
            // them.
            pickedTwin.BeingPicked = true;
            pair[1] = pickedTwin;
            BoiledOneDoorRules.SelectRoomDoors(pair, selected);
            Assert.Equal(new[] { 2 }, selected);

            pair.RemoveAt(2);
            // Only the split pair is left, so nothing is eligible.
            Assert.False(BoiledOneDoorRules.HasEligibleRoomDoor(pair));
        }

        [Fact]
        public void AOneSidedTwinLinkIsIgnored()
        {
            var selected = new List<int>();
            var doors = new List<BoiledOneDoorCandidate> { Free(1), Free() };
            // Door 0 names door 1, but door 1 names no twin and is locked, so door 0 is still
            // taken alone and counts as eligible.
            var locked = doors[1];
            locked.Locked = true;
            doors[1] = locked;

            BoiledOneDoorRules.SelectRoomDoors(doors, selected);
            Assert.Equal(new[] { 0 }, selected);
            Assert.True(BoiledOneDoorRules.HasEligibleRoomDoor(doors));
        }

        [Fact]
        public void HeldShipUnlockableOrUnspawnedDoorsAreNeverTaken()
        {
            var held = Free();
            held.Held = true;
            var ship = Free();
            ship.InShip = true;
            var fixedDoor = Free();
            fixedDoor.CanBeLocked = false;
            var unspawned = Free();
            unspawned.Networked = false;
            // Each door fails exactly one condition, and any one of them is enough to rule a door
            // out.
            var doors = new List<BoiledOneDoorCandidate> { held, ship, fixedDoor, unspawned };

            Assert.False(BoiledOneDoorRules.HasEligibleRoomDoor(doors));
        }

        [Fact]
        public void HoldsExpireAtTheirEndTimeAndOnlyLastForTheSameHaunt()
        {
            // The end time comes first: 0.01 s before it the hold still runs, and at exactly the
            // end it has expired.
            Assert.False(BoiledOneDoorRules.Expired(112.0, 111.99));
            Assert.True(BoiledOneDoorRules.Expired(112.0, 112.0));
            // Only true, false, true keeps the holds; flipping any single argument drops them.
            Assert.True(BoiledOneDoorRules.KeepHolds(true, false, true));
            Assert.False(BoiledOneDoorRules.KeepHolds(false, false, true));
            Assert.False(BoiledOneDoorRules.KeepHolds(true, true, true));
            Assert.False(BoiledOneDoorRules.KeepHolds(true, false, false));
        }

        [Fact]
        public void ReconcileReleasesWhatIsNoLongerWantedAndAcquiresTheRestOnce()
        {
            var applied = new List<string> { "a", "b" };
            var desired = new List<string> { "b", "c", "c" };
            var acquired = new List<string>();
            var released = new List<string>();

            // Applied a, b against desired b, c, c: a is released, c is acquired once despite the
            // duplicate, and applied becomes b, c.
            BoiledOneDoorRules.Reconcile(applied, desired, s => s != null, acquired.Add, released.Add);

            Assert.Equal(new[] { "a" }, released);
            Assert.Equal(new[] { "c" }, acquired);
            Assert.Equal(new[] { "b", "c" }, applied);

            // ReleaseAll empties applied from the back, so after a the release log gets c, then b.
            BoiledOneDoorRules.ReleaseAll(applied, s => s != null, released.Add);
            Assert.Empty(applied);
            Assert.Equal(new[] { "a", "c", "b" }, released);
        }

        [Fact]
        public void TheLatchCountsHoldersAndRestoresTheLastDeniedState()
        {
            var state = new BoiledOneDoorHoldState();
            // The first Acquire returns true and the second false. ShownOpenAtRelease keeps the
            // first call's value until Intercept(false) replaces it.
            Assert.True(state.Acquire(true));
            Assert.False(state.Acquire(false));
            Assert.True(state.Held);
            Assert.True(state.ShownOpenAtRelease);

            Assert.True(state.Intercept(false));
            Assert.False(state.ShownOpenAtRelease);

            // With two holders, the first Release returns false and the second true as the latch
            // empties. After that, Release, Intercept and RegularDoorUsable(true) all return
            // false.
            Assert.False(state.Release());
            Assert.True(state.Release());
            Assert.False(state.Held);
            Assert.False(state.Release());
            Assert.False(state.Intercept(true));
            Assert.False(BoiledOneDoorHoldState.RegularDoorUsable(true));
        }
    }
}
