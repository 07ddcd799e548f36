namespace RalraTec
{
    /// <summary>
    /// The latch itself, without Unity: counts how many holds are on one door and remembers the
    /// open state to restore once the last hold lets go.
    /// </summary>
    internal sealed class BoiledOneDoorHoldState
    {
        private int _holders;

        internal bool Held
        {
            get { return _holders > 0; }
        }

        internal bool ShownOpenAtRelease { get; private set; }

        internal bool Acquire(bool shownOpen)
        {
            // Post-increment: only the call that finds the count at zero returns true. Two
            // acquires leave the count at 2 and return true, then false.
            if (_holders++ > 0)
            {
                return false;
            }
            // The restore state comes from the first acquire only; later acquires never overwrite
            // it.
            ShownOpenAtRelease = shownOpen;
            return true;
        }

        internal bool Release()
        {
            // A release with no holders is ignored, so the count never goes below zero.
            if (_holders == 0)
            {
                return false;
            }
            return --_holders == 0;
        }

        internal bool Intercept(bool setTo)
        {
            if (!Held)
            {
                return false;
            }
            // The game's own instruction becomes the state to restore, while it is denied for now.
            ShownOpenAtRelease = setTo;
            return true;
        }

        /// <summary>
        /// A regular door becomes usable again on release only when it is not locked.
        /// </summary>
        internal static bool RegularDoorUsable(bool locked)
        {
            return !locked;
        }
    }
}
