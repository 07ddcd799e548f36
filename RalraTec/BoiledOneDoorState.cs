/*
 * Keeps a host-owned NetworkList of held doors, each with a server-time end, and turns it into
 * BoiledOneDoorHold latches on every client. The host adds entries in LockRoomDoors and removes
 * expired or stale ones in HostStep. Any list change, or a reference that has not resolved yet,
 * sets _reconcile, and the next Update rebuilds the wanted holds and diffs them against the
 * applied ones. Despawn or destroy releases every hold this client still holds.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace RalraTec
{
    /// <summary>
    /// One door held shut, addressed by network reference so that every client can resolve it.
    /// </summary>
    internal struct BoiledOneHeldDoor : INetworkSerializeByMemcpy, IEquatable<BoiledOneHeldDoor>
    {
        public NetworkBehaviourReference Door;

        // Server time at which the hold ends.
        public double EndTime;

        public BoiledOneHeldDoor(NetworkBehaviourReference door, double endTime)
        {
            Door = door;
            EndTime = endTime;
        }

        public bool Equals(BoiledOneHeldDoor other)
        {
            // Both fields take part, so the same door held twice with different end times forms
            // two distinct list entries. The door stays in the wanted set until its later entry
            // expires.
            return Door.Equals(other.Door) && EndTime.Equals(other.EndTime);
        }

        public override bool Equals(object obj)
        {
            return obj is BoiledOneHeldDoor other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Multiplication binds tighter than XOR, so this is (door hash × 397) XOR end-time
            // hash.
            return Door.GetHashCode() * 397 ^ EndTime.GetHashCode();
        }
    }

    /// <summary>
    /// Network view of the doors the host has barred, so that one client's attempt to open a door
    /// is refused on every client. The host owns the list; every client follows it.
    /// </summary>
    internal sealed class BoiledOneDoors : NetworkBehaviour
    {
        /// <summary>
        /// The == test on a MonoBehaviour uses Unity's overloaded equality, so a destroyed hold
        /// component counts as not alive. These three delegates are created once and shared by
        /// every reconcile.
        /// </summary>
        private static readonly Func<BoiledOneDoorHold, bool> Alive = hold => hold != null;
        private static readonly Action<BoiledOneDoorHold> AcquireHold = hold => hold.Acquire();
        private static readonly Action<BoiledOneDoorHold> ReleaseHold = hold => hold.Release();

        /// <summary>
        /// Holds this client has acquired. _desired is a scratch list that is rebuilt on each
        /// reconcile and cleared afterwards.
        /// </summary>
        private readonly List<BoiledOneDoorHold> _applied = new List<BoiledOneDoorHold>();
        private readonly List<BoiledOneDoorHold> _desired = new List<BoiledOneDoorHold>();
        private readonly List<NetworkBehaviour> _roomDoors = new List<NetworkBehaviour>(8);
        private NetworkList<BoiledOneHeldDoor> _held;
        private IBoiledOneHaunt _haunt;
        /// <summary>
        /// The player the current holds were applied for. HostStep drops every hold once the
        /// haunt's target differs from it.
        /// </summary>
        private PlayerControllerB _heldTarget;
        private bool _reconcile;

        private void Awake()
        {
            // Built in Awake so that it exists before network spawn. Only the read permission is
            // given, so writes stay with the server by default.
            _held = new NetworkList<BoiledOneHeldDoor>(null, NetworkVariableReadPermission.Everyone);
            _haunt = GetComponent<IBoiledOneHaunt>();
        }

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            _held.OnListChanged += OnHeldChanged;
            // Apply any doors already held when this object spawns.
            _reconcile = true;
        }

        public override void OnNetworkDespawn()
        {
            _held.OnListChanged -= OnHeldChanged;
            _heldTarget = null;
            ReleaseApplied();
            base.OnNetworkDespawn();
        }

        public override void OnDestroy()
        {
            // _held is null when Awake never ran, so the unsubscribe is guarded here but not in
            // OnNetworkDespawn.
            if (_held != null)
            {
                _held.OnListChanged -= OnHeldChanged;
            }
            _heldTarget = null;
            ReleaseApplied();
            base.OnDestroy();
        }

        private void OnHeldChanged(NetworkListEvent<BoiledOneHeldDoor> change)
        {
            _reconcile = true;
        }

        /// <summary>
        /// Locks every eligible door of the room the player is in (host-only). Does not despawn
        /// the Boiled One.
        /// </summary>
        /// <param name="tileIndex">Tile the player stands on; <c>-1</c> when unknown.</param>
        internal bool LockRoomDoors(int tileIndex, double now, float holdSeconds)
        {
            if (!IsServer || !IsSpawned || _haunt == null)
            {
                return false;
            }

            PlayerControllerB target = _haunt.Target;
            if (_haunt.Phase != BoiledOnePhase.Haunting || _haunt.TargetInShip
                || target == null || target.isInHangarShipRoom || target.isPlayerDead
                || !target.isPlayerControlled)
            {
                return false;
            }
            // The room is looked up by tile, so an unknown tile (-1) cannot lock anything, and
            // neither can a hold of zero or less.
            if (tileIndex < 0 || !Plugin.ModConfig.DoorsEnabled.Value || holdSeconds <= 0f)
            {
                return false;
            }

            // The returned count tells how many leading entries of _roomDoors to hold.
            int locked = BoiledOneRoomMap.CollectEligibleRoomDoors(tileIndex, _roomDoors);
            if (locked == 0)
            {
                return false;
            }

            // Every door in one lockdown shares a single end time. For example, now = 100 with
            // holdSeconds = 12 gives an end time of 112 for all of them.
            double endTime = now + holdSeconds;
            _heldTarget = target;
            for (int i = 0; i < locked; i++)
            {
                _held.Add(new BoiledOneHeldDoor(new NetworkBehaviourReference(_roomDoors[i]), endTime));
            }
            // Cleared so the next lockdown fills the scratch list from empty.
            _roomDoors.Clear();

            // The host applies its own holds right away instead of waiting for the list-changed
            // flag to be handled in the next Update.
            Reconcile();
            Plugin.Log.LogInfo(string.Format(
                "[BoiledOne] Room lockdown on '{0}': held {1} door(s) for {2:F1} s.",
                BoiledOneRoomMap.TileName(tileIndex), locked, holdSeconds));
            return true;
        }

        private void Update()
        {
            if (!IsSpawned)
            {
                return;
            }
            // The host step runs before the flag check, so expirations and their releases take
            // effect in the same frame.
            if (IsServer)
            {
                HostStep();
            }
            if (_reconcile)
            {
                Reconcile();
            }
        }

        private void HostStep()
        {
            double now = NetworkManager.ServerTime.Time;
            PlayerControllerB target = _haunt != null ? _haunt.Target : null;
            // A missing haunt or a missing target counts as being in the ship, which makes
            // KeepHolds false and clears every hold.
            bool inShip = _haunt == null || _haunt.TargetInShip || target == null || target.isInHangarShipRoom;
            bool sameTarget = target != null && target == _heldTarget && target.isPlayerControlled && !target.isPlayerDead;
            bool keep = BoiledOneDoorRules.KeepHolds(_haunt != null && _haunt.Phase == BoiledOnePhase.Haunting,
                inShip, sameTarget);

            bool changed = false;
            // Walks backwards so RemoveAt does not skip entries. When keep is false, the whole
            // list empties in one pass.
            for (int i = _held.Count - 1; i >= 0; i--)
            {
                if (!keep || BoiledOneDoorRules.Expired(_held[i].EndTime, now))
                {
                    _held.RemoveAt(i);
                    changed = true;
                }
            }
            // Forgetting the target once nothing is held lets the next lockdown record a new one.
            if (_held.Count == 0)
            {
                _heldTarget = null;
            }
            if (changed)
            {
                Reconcile();
            }
        }

        private void Reconcile()
        {
            _reconcile = false;

            _desired.Clear();
            for (int i = 0; i < _held.Count; i++)
            {
                // A hold is also null when For rejects the door type, and that sets the retry flag
                // too. Reconciliation then repeats every frame for as long as such an entry stays
                // listed.
                BoiledOneDoorHold hold = _held[i].Door.TryGet(out NetworkBehaviour door, NetworkManager)
                    ? BoiledOneDoorHold.For(door)
                    : null;
                if (hold == null)
                {
                    // The reference resolved to nothing yet; try again on the next frame.
                    _reconcile = true;
                    continue;
                }
                _desired.Add(hold);
            }
            // Holds that are gone or no longer wanted are released, and newly wanted ones are
            // acquired. A door listed twice in _desired is acquired only once, because the second
            // pass checks _applied first.
            BoiledOneDoorRules.Reconcile(_applied, _desired, Alive, AcquireHold, ReleaseHold);
            _desired.Clear();
        }

        private void ReleaseApplied()
        {
            // Empties _applied and releases each hold that is still alive. A destroyed hold is
            // dropped without being released.
            BoiledOneDoorRules.ReleaseAll(_applied, Alive, ReleaseHold);
        }
    }
}
