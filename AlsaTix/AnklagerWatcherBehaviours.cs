using UnityEngine;

namespace AlsaTix
{
    /// What every ticked watcher state does at its top, kept in one place so the two cannot drift apart.
    internal static class AnklagerWatcherBehaviours
    {
        /// The body is mid-teleport: stop where it is.
        internal static bool Paused(AnklagerAI anklager)
        {
            if (!anklager.WatcherTeleporting)
            {
                return false;
            }
            // Stops before telling the caller to skip, so the body does not keep moving along an
            // old path mid-teleport.
            anklager.HostStop();
            return true;
        }

        /// The subject is on the other side: hold facing ahead and, when allowed, try a concealed teleport
        /// toward them.
        internal static bool WaitAcross(AnklagerAI anklager, AnklagerActor subject, float now, float dt)
        {
            if (!anklager.WatcherOnOtherSide(subject))
            {
                return false;
            }
            anklager.WatcherApply(AnklagerWatcherStep.Hold(AnklagerWatcherFacing.Ahead, AnklagerClip.Locomotion), subject, default, dt);
            if (anklager.WatcherCanTeleport(now, subject))
            {
                anklager.WatcherTryTeleport(AnklagerTeleportMode.Concealed, subject, AnklagerActor.None, false);
            }
            // True even when no teleport was tried, so the caller skips its plan for this tick.
            return true;
        }

        /// Leaving a state: stop, and go back to locomotion if another clip is playing.
        internal static void Leave(AnklagerAI anklager)
        {
            anklager.HostStop();
            // Locomotion is replayed only when another clip is playing, so a running one is not
            // restarted.
            if (anklager.Snapshot.Clip != AnklagerClip.Locomotion)
            {
                anklager.HostPlayClip(AnklagerClip.Locomotion, 1f);
            }
        }
    }
}
