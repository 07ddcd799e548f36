using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace RalraTec
{
    internal static class BoiledOneDoorRules
    {
        /// <summary>
        /// Checks one door on its own, without regard to any twin.
        /// </summary>
        internal static bool Eligible(in BoiledOneDoorCandidate door)
        {
            return Free(in door);
        }

        /// <summary>
        /// True when the room has at least one door that can be locked: a free door without a mutual
        /// twin, or a mutual pair of doors that are both free.
        /// </summary>
        internal static bool HasEligibleRoomDoor(IReadOnlyList<BoiledOneDoorCandidate> candidates)
        {
            for (int i = 0; i < candidates.Count; i++)
            {
                BoiledOneDoorCandidate door = candidates[i];
                // twin > i visits each mutual pair once, from its lower index; twin < i was
                // already handled there.
                int twin = TwinOf(candidates, i);
                if (twin < 0)
                {
                    // No valid paired twin: count only if itself free (no known sibling to require).
                    if (Free(in door)) return true;
                }
                else if (twin > i)
                {
                    // Mutual pair encountered once.
                    BoiledOneDoorCandidate twinDoor = candidates[twin];
                    if (Free(in door) && Free(in twinDoor)) return true;
                }
            }
            return false;
        }

        internal static void SelectRoomDoors(IReadOnlyList<BoiledOneDoorCandidate> candidates, List<int> selected)
        {
            selected.Clear();
            for (int i = 0; i < candidates.Count; i++)
            {
                BoiledOneDoorCandidate door = candidates[i];
                int twin = TwinOf(candidates, i);
                if (twin < 0)
                {
                    // A door without a mutual twin is locked on its own.
                    if (Free(in door)) selected.Add(i);
                }
                else if (twin > i)
                {
                    BoiledOneDoorCandidate twinDoor = candidates[twin];
                    // A pair is locked both or neither, never leaving one side of a double door
                    // usable.
                    if (Free(in door) && Free(in twinDoor))
                    {
                        selected.Add(i);
                        selected.Add(twin);
                    }
                }
            }
        }

        private static bool Free(in BoiledOneDoorCandidate door)
        {
            // A door already held, being picked or locked, or in the ship, is never taken again.
            return door.Networked && door.CanBeLocked && !door.InShip && !door.Locked && !door.BeingPicked && !door.Held;
        }

        /// <summary>
        /// A candidate's twin only counts when mutual: both sides declare each other as twins. A one-sided
        /// declaration is ignored.
        /// </summary>
        private static int TwinOf(IReadOnlyList<BoiledOneDoorCandidate> candidates, int index)
        {
            BoiledOneDoorCandidate door = candidates[index];
            // A self-reference or an index outside the list counts as no twin.
            if (!door.HasTwin || door.Twin == index || door.Twin < 0 || door.Twin >= candidates.Count) return -1;
            BoiledOneDoorCandidate twin = candidates[door.Twin];
            if (!twin.HasTwin || twin.Twin != index) return -1; // not mutual
            return door.Twin;
        }

        internal static bool Expired(double endTime, double now)
        {
            // Inclusive: a hold with end time 112 has expired at time 112.
            return now >= endTime;
        }

        /// <summary>
        /// A hold lives only while the encounter is still the one that applied it: the haunt is
        /// running, the target is outside the ship, and it is still the same target.
        /// </summary>
        internal static bool KeepHolds(bool haunting, bool targetInShip, bool sameTarget)
        {
            return haunting && !targetInShip && sameTarget;
        }

        /// <summary>
        /// Brings <paramref name="applied"/> to <paramref name="desired"/>, acquiring what is newly
        /// desired and releasing what no longer is. A component that has gone away is dropped
        /// without being released.
        /// </summary>
        internal static void Reconcile<T>(List<T> applied, List<T> desired, Func<T, bool> alive,
            Action<T> acquire, Action<T> release) where T : class
        {
            // Backwards, so RemoveAt does not shift the unvisited entries. Stale holds are
            // released before new ones are acquired.
            for (int i = applied.Count - 1; i >= 0; i--)
            {
                T component = applied[i];
                if (!alive(component) || !desired.Contains(component))
                {
                    applied.RemoveAt(i);
                    if (alive(component))
                    {
                        release(component);
                    }
                }
            }
            for (int i = 0; i < desired.Count; i++)
            {
                T component = desired[i];
                // A component listed twice in desired is acquired only once, because it is already
                // in applied the second time.
                if (!applied.Contains(component))
                {
                    applied.Add(component);
                    acquire(component);
                }
            }
        }

        internal static void ReleaseAll<T>(List<T> applied, Func<T, bool> alive, Action<T> release) where T : class
        {
            for (int i = applied.Count - 1; i >= 0; i--)
            {
                T component = applied[i];
                applied.RemoveAt(i);
                if (alive(component))
                {
                    release(component);
                }
            }
        }
    }
}
