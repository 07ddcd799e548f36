/*
 * Gives the creature its positional sound: one looping drone per mood plus a pool of six one-shot
 * sources, all under a child object on the voice transform or, failing that, the creature itself.
 * Update fades the drones toward the levels for the current mood, restarting the fade from the
 * present volumes whenever the mood changes. Play claims a one-shot source and also sends the clip
 * over the walkie-talkie. Route keeps retrying the shared spatial setup on each Update until every
 * source reports success.
 */
using System;
using Dawn;
using Dawn.Utils;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace AlsaTix
{
    internal sealed class AnklagerCreatureAudio
    {
        /// <summary>
        /// Drone slots are indexed by the mood value itself, from 0 to 3.
        /// </summary>
        private const int MoodCount = 4;
        private const int OneShotCount = 6;

        private readonly AudioSource[] _drones = new AudioSource[MoodCount];
        private readonly float[] _droneFrom = new float[MoodCount];
        private readonly float[] _droneTo = new float[MoodCount];
        private readonly AudioSource[] _oneShots = new AudioSource[OneShotCount];
        /// <summary>
        /// Each slot is stamped with a rising counter when it starts playing, so a lower stamp
        /// means an older sound.
        /// </summary>
        private readonly int[] _oneShotOrder = new int[OneShotCount];
        /// <summary>
        /// Starting at -1 makes the first Update always count as a mood change, because a byte cast
        /// is never negative.
        /// </summary>
        private int _mood = -1;
        private int _oneShotCount;
        private float _moodSince;
        private bool _routed;

        internal AnklagerCreatureAudio(AnklagerAI anklager)
        {
            Transform parent = anklager.creatureVoice != null
                ? anklager.creatureVoice.transform : anklager.transform;
            Transform host = new GameObject("AnklagerAudio").transform;
            host.SetParent(parent, false);

            for (int i = 0; i < MoodCount; i++)
            {
                AnklagerSound sound = AnklagerPresentationSounds.Drone((AnklagerMood)i);
                AudioSource drone = AddSource(host, AnklagerAssetNames.SoundName(sound), AnklagerPresentationSounds.Range(sound));
                drone.loop = true;
                drone.volume = AnklagerPresentationSounds.InactiveDroneVolume;
                _drones[i] = drone;
                _droneFrom[i] = AnklagerPresentationSounds.InactiveDroneVolume;
                _droneTo[i] = AnklagerPresentationSounds.InactiveDroneVolume;
                AudioClip clip = AnklagerAssets.Clip(sound);
                // A drone with no clip stays in its slot silent; the volume fades still run over
                // it.
                if (clip == null) continue;
                drone.clip = clip;
                drone.Play();
            }
            for (int i = 0; i < OneShotCount; i++)
            {
                // The range is only a placeholder here; Play sets the distance for each sound.
                _oneShots[i] = AddSource(host, "OneShot", 1f);
            }
            Route();
        }

        internal void Update(AnklagerMood mood, float now)
        {
            Route();
            if ((byte)mood != _mood)
            {
                _mood = (byte)mood;
                _moodSince = now;
                // The outgoing level is the incoming one's start, so a new mood
                // mid-fade never steps.
                for (int i = 0; i < MoodCount; i++)
                {
                    _droneFrom[i] = _drones[i].volume;
                    _droneTo[i] = AnklagerPresentationSounds.DroneTarget((AnklagerMood)i, mood);
                }
            }
            // The time since the last mood change drives every drone's fade from its saved start
            // to its target.
            float elapsed = now - _moodSince;
            for (int i = 0; i < MoodCount; i++)
            {
                _drones[i].volume = AnklagerPresentationSounds.Crossfade(_droneFrom[i], _droneTo[i], elapsed);
            }
        }

        internal void Play(AnklagerSound sound, float volume, float pitch)
        {
            if (!AnklagerPresentationSounds.IsWorldSound(sound)) return;
            AudioClip clip = AnklagerAssets.Clip(sound);
            if (clip == null) return;

            int slot = FreeOneShot();
            AudioSource source = _oneShots[slot];
            // The counter is raised before it is stored, so stamps begin at 1.
            _oneShotOrder[slot] = ++_oneShotCount;
            source.clip = clip;
            source.volume = volume;
            source.pitch = pitch;
            source.maxDistance = AnklagerPresentationSounds.Range(sound);
            source.Play();
            WalkieTalkie.TransmitOneShotAudio(source, clip, volume);
        }

        internal void Stop()
        {
            for (int i = 0; i < MoodCount; i++)
            {
                _drones[i].Stop();
            }
            for (int i = 0; i < OneShotCount; i++)
            {
                _oneShots[i].Stop();
            }
        }

        /// <summary>
        /// Returns the first idle slot, or, when all six are busy, the one started earliest, which
        /// is then cut off. For example, if every slot is playing and the stamps are 3, 7, 5, 9, 4,
        /// 8, slot 0 is reused.
        /// </summary>
        private int FreeOneShot()
        {
            int oldest = 0;
            for (int i = 0; i < OneShotCount; i++)
            {
                if (!_oneShots[i].isPlaying)
                {
                    return i;
                }
                if (_oneShotOrder[i] < _oneShotOrder[oldest])
                {
                    oldest = i;
                }
            }
            return oldest;
        }

        private void Route()
        {
            if (_routed)
            {
                return;
            }
            bool ready = true;
            for (int i = 0; i < MoodCount; i++)
            {
                // The non-short-circuit &= still calls ConfigureSpatial on every source even after
                // one fails; any false leaves _routed unset, so the next Update tries again.
                ready &= ObnoTec.Shared.CreatureAudioSetup.ConfigureSpatial(_drones[i], true);
            }
            for (int i = 0; i < OneShotCount; i++)
            {
                ready &= ObnoTec.Shared.CreatureAudioSetup.ConfigureSpatial(_oneShots[i], true);
            }
            _routed = ready;
        }

        private static AudioSource AddSource(Transform host, string name, float range)
        {
            GameObject holder = new GameObject(name);
            holder.transform.SetParent(host, false);
            AudioSource source = holder.AddComponent<AudioSource>();
            source.playOnAwake = false;
            // The sound is fully 3D with logarithmic falloff from 1 m, and the maximum distance is
            // kept at 1 or more so it never falls below the minimum.
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            source.minDistance = 1f;
            source.maxDistance = Mathf.Max(1f, range);
            return source;
        }
    }
}
