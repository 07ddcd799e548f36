/*
 * Pure timing and decision rules for the final kill beat, all driven by elapsed seconds. Cue times
 * come from frame numbers at 30 fps. Callers use them to learn which cues a frame crossed, how
 * strong the fade is, whether a proximity kill may start, when the host ends a kill and what the
 * victim does next. The same rules set the opacity and frame slot of the short proximity lunge
 * flash.
 */
using System;

namespace RalraTec
{
    /// <summary>
    /// Frozen final-beat table. Times are seconds into the 5.000s clip at 30fps.
    /// The proximity attack refuses until the creature is within striking distance.
    /// </summary>
    internal static class BoiledOneKillTimeline
    {
        const float FramesPerSecond = 30f;

        internal const float ClipSeconds = 5.000f;
        /// <summary>
        /// Worked values: Speak is about 0.133 s, Heartbeat about 0.633 s, HorrorFx about 3.633 s,
        /// KillPlayer 4.4 s and EndCamera about 4.633 s. All of these fall inside ClipSeconds.
        /// </summary>
        internal const float SpeakSeconds = 4f / FramesPerSecond;
        internal const float HeartbeatSeconds = 19f / FramesPerSecond;
        internal const float HorrorFxSeconds = 109f / FramesPerSecond;
        internal const float KillPlayerSeconds = 132f / FramesPerSecond;
        internal const float EndCameraSeconds = 139f / FramesPerSecond;
        internal const float FadeHoldSeconds = 18f / FramesPerSecond;
        internal const float FadeClearSeconds = 30f / FramesPerSecond;
        /// <summary>
        /// The fade lasts 48 frames, 1.6 s: fully opaque for 0.6 s, then clearing over 1.0 s.
        /// </summary>
        internal const float FadeSeconds = FadeHoldSeconds + FadeClearSeconds;
        internal const float ProximityLungeSeconds = 0.18f;
        internal const float ProximityLungeFaceStartSeconds = 0.04f;
        internal const float ProximityLungeFaceEndSeconds = 0.14f;
        internal const int ProximityLungeFaceFrameCount = 3;
        internal const float ProximityLungeAudioVolume = 0.45f;
        internal const float ProximityLungeUvWidth = 0.9987805f;
        /// <summary>
        /// Compared as a squared distance, about 2.94, so no square root is needed.
        /// </summary>
        internal const float ProximityMetres = 1.7145001f;

        /// <summary>Minimum gap between proximity kill attempts that the server tick honours.</summary>
        internal const float ProximityRetrySeconds = 0.5f;

        /// <summary>
        /// Each cue is reported once, on the call whose (previousSeconds, seconds] window contains
        /// its time. Down sits at 0, so it fires only if previousSeconds starts below zero.
        /// Example: previous 0.1 and seconds 0.15 gives Speak.
        /// </summary>
        internal static BoiledOneKillCues CuesDue(float previousSeconds, float seconds)
        {
            BoiledOneKillCues cues = BoiledOneKillCues.None;
            if (Crossed(0f, previousSeconds, seconds))
            {
                cues |= BoiledOneKillCues.Down;
            }

            if (Crossed(SpeakSeconds, previousSeconds, seconds))
            {
                cues |= BoiledOneKillCues.Speak;
            }

            if (Crossed(HeartbeatSeconds, previousSeconds, seconds))
            {
                cues |= BoiledOneKillCues.Heartbeat;
            }

            if (Crossed(HorrorFxSeconds, previousSeconds, seconds))
            {
                cues |= BoiledOneKillCues.HorrorFx;
            }

            return cues;
        }

        /// <summary>
        /// Before the fade starts or once it ends the result is 0, and it is 1 through 0.6 s. After
        /// that it falls linearly, for example 1.1 s gives (1.6 - 1.1) / 1.0 = 0.5.
        /// </summary>
        internal static float FadeAlpha(float secondsSinceFadeStart)
        {
            if (secondsSinceFadeStart < 0f || secondsSinceFadeStart >= FadeSeconds)
            {
                return 0f;
            }

            if (secondsSinceFadeStart <= FadeHoldSeconds)
            {
                return 1f;
            }

            return (FadeSeconds - secondsSinceFadeStart) / FadeClearSeconds;
        }

        /// <summary>
        /// A proximity kill is due when the present creature is within reach of
        /// a haunted target outside the ship and the retry gap has passed.
        /// </summary>
        internal static bool ProximityKillDue(
            BoiledOnePhase phase,
            bool isPresent,
            bool targetInShip,
            float sqrDistanceMetres,
            float secondsSinceRefusal)
        {
            if (phase != BoiledOnePhase.Haunting)
            {
                return false;
            }

            if (!isPresent || targetInShip)
            {
                return false;
            }

            // Only a distance strictly beyond reach refuses; exactly at ProximityMetres still
            // counts.
            if (sqrDistanceMetres > ProximityMetres * ProximityMetres)
            {
                return false;
            }

            if (secondsSinceRefusal < ProximityRetrySeconds)
            {
                return false;
            }

            return true;
        }

        internal static bool HostEndsKill(float seconds, bool targetLost, bool targetInShip)
        {
            return targetLost || targetInShip || seconds >= ClipSeconds;
        }

        /// <summary>
        /// Once the player is killed, the step holds until EndCameraSeconds and then finishes.
        /// Before that, losing the kill phase, death, loss of control or reaching the ship aborts,
        /// otherwise the kill lands at KillPlayerSeconds (4.4 s).
        /// </summary>
        internal static BoiledOneVictimStep VictimStep(
            float seconds,
            bool killed,
            bool stillKilling,
            bool playerDead,
            bool playerControlled,
            bool playerInShip)
        {
            if (killed)
            {
                return seconds >= EndCameraSeconds ? BoiledOneVictimStep.Finish : BoiledOneVictimStep.Hold;
            }

            if (!stillKilling || playerDead || !playerControlled || playerInShip)
            {
                return BoiledOneVictimStep.Abort;
            }

            return seconds >= KillPlayerSeconds ? BoiledOneVictimStep.Kill : BoiledOneVictimStep.Hold;
        }

        /// <summary>
        /// Only a hold-to-use item that is in use and does nothing on release is stopped when the
        /// kill starts.
        /// </summary>
        internal static bool StopsHeldItemAtStart(bool holdToUse, bool inUse, bool releaseActs)
        {
            return holdToUse && inUse && !releaseActs;
        }

        /// <summary>
        /// True when a light muted at the start of the kill should be switched back on.
        /// </summary>
        internal static bool ShouldRestoreMutedLight(
            bool wasEnabled,
            bool playerDead,
            bool hasOwnerFlashlight,
            bool ownerFlashlightInUse)
        {
            // A muted light comes back only if it was on and the player lived. When the owner has
            // a flashlight, it must also still be in use.
            return wasEnabled && !playerDead && (!hasOwnerFlashlight || ownerFlashlightInUse);
        }

        internal static bool ShouldUseProximityLungeFlash(BoiledOneKillTrigger trigger)
        {
            return trigger == BoiledOneKillTrigger.Proximity;
        }

        internal static bool ProximityLungeActive(float secondsSinceStart)
        {
            return secondsSinceStart >= 0f && secondsSinceStart < ProximityLungeSeconds;
        }

        /// <summary>Near-opaque blood backdrop behind the lunging face; ends with the lunge.</summary>
        internal static float ProximityLungeBackdropAlpha(float secondsSinceStart)
        {
            if (!ProximityLungeActive(secondsSinceStart))
            {
                return 0f;
            }

            if (secondsSinceStart < ProximityLungeFaceStartSeconds)
            {
                return 0.96f;
            }

            if (secondsSinceStart < ProximityLungeFaceEndSeconds)
            {
                return 0.9f;
            }

            // The backdrop is 0.96 before the face, 0.9 while the face shows, then fades linearly
            // over the last 0.04 s. Example: at 0.16 s it is 0.9 × 0.02 / 0.04 = 0.45.
            float backdropFadeSeconds = ProximityLungeSeconds - ProximityLungeFaceEndSeconds;
            return Math.Max(0f, 0.9f * (ProximityLungeSeconds - secondsSinceStart) / backdropFadeSeconds);
        }

        /// <summary>Face frame slot during the lunge. -1 outside the face window.</summary>
        internal static int ProximityLungeFaceSlot(float secondsSinceStart)
        {
            if (secondsSinceStart < ProximityLungeFaceStartSeconds ||
                secondsSinceStart >= ProximityLungeFaceEndSeconds)
            {
                return -1;
            }

            // Each slot spans 0.1 / 3 ≈ 0.0333 s, so 0.1 s gives 0.06 / 0.0333 = 1.8, which is
            // slot 1. The clamp keeps float rounding inside slots 0 to 2.
            int slot = (int)((secondsSinceStart - ProximityLungeFaceStartSeconds) /
                             ((ProximityLungeFaceEndSeconds - ProximityLungeFaceStartSeconds) / ProximityLungeFaceFrameCount));
            return Math.Min(ProximityLungeFaceFrameCount - 1, Math.Max(0, slot));
        }

        internal static float ProximityLungeFaceAlpha(float secondsSinceStart)
        {
            // The face fades slightly with each later slot and is invisible outside the face
            // window.
            switch (ProximityLungeFaceSlot(secondsSinceStart))
            {
                case 0:
                    return 0.95f;
                case 1:
                    return 0.92f;
                case 2:
                    return 0.8f;
                default:
                    return 0f;
            }
        }

        static bool Crossed(float cueSeconds, float previousSeconds, float seconds)
        {
            // The lower bound is exclusive and the upper inclusive, so adjacent windows never
            // report the same cue twice.
            return previousSeconds < cueSeconds && cueSeconds <= seconds;
        }
    }
}
