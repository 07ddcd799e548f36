using GameNetcodeStuff;

namespace RalraTec
{
    /// <summary>
    /// The whisper's slow on the haunted local player: while held, movementSpeed is lowered to a
    /// share of what it was; at the end exactly the amount taken is given back, so speed changes
    /// made elsewhere meanwhile survive. One hold at a time; a later whisper extends it.
    /// </summary>
    internal static class BoiledOneScreenSlow
    {
        /// <summary>Share of the speed left while slowed.</summary>
        internal const float SpeedFactor = 0.6f;

        private static BoiledOneScreen _owner;
        private static PlayerControllerB _player;
        private static float _until;
        private static float _taken;

        internal static bool IsHolding => _player != null;

        /// <summary>Slows the local player until the given Time.time, or extends a running slow.</summary>
        internal static void Hold(BoiledOneScreen owner, PlayerControllerB local, float untilTime)
        {
            if (local == null || local.isPlayerDead || !local.isPlayerControlled)
            {
                return;
            }
            if (!ReferenceEquals(_player, local))
            {
                Restore();
                _player = local;
                _until = untilTime;
                float pristine = local.movementSpeed;
                float slowed = pristine * SpeedFactor;
                _taken = pristine - slowed;
                local.movementSpeed = slowed;
            }
            else if (untilTime > _until)
            {
                _until = untilTime;
            }
            _owner = owner;
        }

        /// <summary>Gives the speed back once the hold ran out or the player died or lost control.</summary>
        internal static void Tick(float now)
        {
            if (_player is null)
            {
                return;
            }
            if (_player == null || _player.isPlayerDead || !_player.isPlayerControlled || now >= _until)
            {
                Restore();
            }
        }

        /// <summary>Ends the hold if this screen made it; a no-op otherwise and when nothing is held.</summary>
        internal static void Drop(BoiledOneScreen owner)
        {
            if (_player is not null && ReferenceEquals(_owner, owner))
            {
                Restore();
            }
        }

        /// <summary>Round and session reset: ends any hold.</summary>
        internal static void ReleaseAll()
        {
            Restore();
        }

        private static void Restore()
        {
            PlayerControllerB player = _player;
            // A destroyed player is dropped without touching it.
            if (player != null)
            {
                player.movementSpeed += _taken;
            }
            _player = null;
            _owner = null;
            _until = 0f;
            _taken = 0f;
        }
    }
}
