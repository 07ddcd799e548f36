using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace RalraTec
{
    /// <summary>
    /// Bars one door from opening while the Boiled One holds the player in a room.
    ///
    /// A component that rides on the door's own GameObject next to its
    /// <c>AnimatedObjectTrigger</c>. <see cref="BlocksTriggerWrite"/> lets a hook on the trigger refuse
    /// any open state written while the door is held; only this component's own writes pass.
    /// </summary>
    internal sealed class BoiledOneDoorHold : MonoBehaviour
    {
        private readonly BoiledOneDoorHoldState _state = new BoiledOneDoorHoldState();
        private DoorLock _door;
        private AnimatedObjectTrigger _animatedTrigger;
        private bool _writing;

        /// <summary>
        /// Always returns the one hold per door, adding it on first use. Returns null for doors
        /// that are neither a DoorLock nor a big terminal door, or that lack an
        /// AnimatedObjectTrigger.
        /// </summary>
        internal static BoiledOneDoorHold For(NetworkBehaviour door)
        {
            if (door == null)
            {
                return null;
            }
            if (door.TryGetComponent(out BoiledOneDoorHold existing))
            {
                return existing;
            }
            DoorLock doorLock = door as DoorLock;
            if (doorLock == null)
            {
                if (!(door is TerminalAccessibleObject bigDoor) || !bigDoor.isBigDoor)
                {
                    // Besides regular doors, only big terminal doors are held.
                    return null;
                }
            }
            if (!door.TryGetComponent(out AnimatedObjectTrigger animatedTrigger))
            {
                return null;
            }
            BoiledOneDoorHold hold = door.gameObject.AddComponent<BoiledOneDoorHold>();
            // Null for big terminal doors; the lock-specific branches below depend on that.
            hold._door = doorLock;
            hold._animatedTrigger = animatedTrigger;
            // Created disabled so Update does not force the door shut before the first Acquire.
            hold.enabled = false;
            return hold;
        }

        internal static bool IsHeld(Component door)
        {
            return door.TryGetComponent(out BoiledOneDoorHold hold) && hold._state.Held;
        }

        internal static bool BlocksTriggerWrite(AnimatedObjectTrigger animatedTrigger, bool setTo)
        {
            // Writes made by this component set _writing, so they pass the hook instead of being
            // recorded as the state to restore.
            return animatedTrigger.TryGetComponent(out BoiledOneDoorHold hold) && !hold._writing &&
                hold._state.Intercept(setTo);
        }

        internal void Acquire()
        {
            // Only the first holder applies the effects; further acquires only add to the count.
            if (!_state.Acquire(_animatedTrigger.boolValue))
            {
                return;
            }
            if (_door != null)
            {
                Refuse(_door.doorTrigger);
                Refuse(_door.doorTriggerB);
            }
            enabled = true;
            Shut();
        }

        internal void Release()
        {
            if (!_state.Release())
            {
                return;
            }
            // Stop the per-frame shut before restoring the door.
            enabled = false;
            if (_door != null)
            {
                // Usability follows the lock state rather than being forced on, so a door that is
                // still locked stays unusable.
                bool usable = BoiledOneDoorHoldState.RegularDoorUsable(_door.isLocked);
                SetUsable(_door.doorTrigger, usable);
                SetUsable(_door.doorTriggerB, usable);
                return;
            }
            // Doors without a lock get back the open state last asked for while held.
            if (_animatedTrigger.boolValue != _state.ShownOpenAtRelease)
            {
                Write(_state.ShownOpenAtRelease);
            }
        }

        private void Update()
        {
            // Keep the door shut every frame while held.
            Shut();
        }

        private void Shut()
        {
            // Skips the write when the door is already shut, so the per-frame call does nothing in
            // the steady state.
            if (!_animatedTrigger.boolValue)
            {
                return;
            }
            Write(false);
            if (_door != null)
            {
                _door.SetDoorAsOpen(false);
            }
        }

        private void Write(bool open)
        {
            // Cleared in finally: if the flag stayed set after an exception, every later write
            // would bypass the hold.
            _writing = true;
            try
            {
                _animatedTrigger.SetBoolOnClientOnly(open);
            }
            finally
            {
                _writing = false;
            }
        }

        private static void Refuse(InteractTrigger trigger)
        {
            if (trigger == null)
            {
                return;
            }
            trigger.interactable = false;
            trigger.disabledHoverTip = "Locked";
        }

        private static void SetUsable(InteractTrigger trigger, bool usable)
        {
            if (trigger != null)
            {
                trigger.interactable = usable;
            }
        }
    }
}
