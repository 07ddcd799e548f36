using UnityEngine;
using UnityEngine.Audio;

namespace ObnoTec.Shared
{
    /// <summary>
    /// In-world sound setup: the diegetic Master group, the vanilla occlusion component, and
    /// one-shot playback relayed through walkie-talkies.
    /// </summary>
    internal static class CreatureAudioSetup
    {
        private const string DiegeticGroupName = "Master";

        private static AudioMixerGroup _diegeticGroup;

        /// <summary>
        /// Routes a spatial creature source through the live diegetic mixer Master group,
        /// turns Doppler off and optionally adds vanilla occlusion. Returns false while
        /// SoundManager is absent, so the caller retries on a later attempt instead of
        /// disabling bounded work.
        /// </summary>
        internal static bool ConfigureSpatial(AudioSource source, bool occlude = true)
        {
            // With nothing to configure it returns true, so the caller has no reason to retry.
            if (source == null)
            {
                return true;
            }

            // False only while SoundManager or its diegetic mixer is absent.
            if (!TryResolveDiegeticGroup(out var group))
            {
                return false;
            }

            // The group is null when the mixer has no group matching Master. The source then keeps
            // its output, and the call still succeeds.
            if (group != null)
            {
                source.outputAudioMixerGroup = group;
            }

            // Doppler is off by default on spatial creature cues. Label/particle motion
            // must not retune live clips; the AudioSource Doppler multiplier remains 0.
            source.dopplerLevel = 0f;

            // Occlusion is added only when absent, so repeated calls never stack the components.
            if (occlude && source.GetComponent<OccludeAudio>() == null)
            {
                var occlusion = source.gameObject.AddComponent<OccludeAudio>();
                occlusion.useReverb = true;
                occlusion.overridingLowPass = false;
            }

            return true;
        }

        /// <summary>
        /// Plays through AudioSource.PlayOneShot and relays the clip through walkie-talkies
        /// afterwards.
        /// </summary>
        internal static void TransmitOneShot(AudioSource source, AudioClip clip, float volume = 1f)
        {
            if (source == null || clip == null)
            {
                return;
            }

            source.PlayOneShot(clip, volume);
            // The walkie-talkie relay gets the same clip and volume as the local play.
            WalkieTalkie.TransmitOneShotAudio(source, clip, volume);
        }

        private static bool TryResolveDiegeticGroup(out AudioMixerGroup group)
        {
            // Only a found group is cached. While none is found, the lookup repeats on every call.
            if (_diegeticGroup != null)
            {
                group = _diegeticGroup;
                return true;
            }

            group = null;
            var manager = SoundManager.Instance;
            if (manager == null || manager.diageticMixer == null)
            {
                return false;
            }

            // Of the groups matching Master, the first is taken.
            var groups = manager.diageticMixer.FindMatchingGroups(DiegeticGroupName);
            if (groups != null && groups.Length != 0)
            {
                // The mixer asset survives scenes; only the group lookup is cached.
                _diegeticGroup = groups[0];
            }

            group = _diegeticGroup;
            return true;
        }
    }
}
