// Stand-in for UnityEngine.AudioSource (Unity engine): keeps the values set on it and plays nothing audible.
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2
    }

    public enum AudioSourceCurveType
    {
        CustomRolloff = 0,
        SpatialBlend = 1,
        ReverbZoneMix = 2,
        Spread = 3
    }

    public class AudioSource : Behaviour
    {
        private bool _playing;
        private float _time;
        private float _lastAdvance = -1f;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float spread { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public bool bypassReverbZones { get; set; }
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>Stand-in only: how many PlayOneShot calls this source has had (nothing is heard).</summary>
        public int oneShotCount { get; private set; }

        /// <summary>Stand-in only: the clip of the last PlayOneShot call.</summary>
        public AudioClip lastOneShotClip { get; private set; }

        /// <summary>True after Play while a clip is set, until Stop or (not looping) the clip's end.</summary>
        public bool isPlaying
        {
            get
            {
                Advance();
                return _playing && clip != null;
            }
        }

        /// <summary>Play position in seconds; runs with game time while playing.</summary>
        public float time
        {
            get
            {
                Advance();
                return _time;
            }
            set
            {
                Advance();
                _time = value < 0f ? 0f : value;
            }
        }

        /// <summary>
        /// Play position here follows game time (Time.time) scaled by the absolute pitch, while
        /// Unity takes it from the audio playback itself.
        /// </summary>
        private void Advance()
        {
            float now = Time.time;
            if (_playing && _lastAdvance >= 0f && now > _lastAdvance && clip != null)
            {
                _time += (now - _lastAdvance) * (pitch < 0f ? -pitch : pitch);
                float length = clip.length;
                if (_time >= length)
                {
                    if (loop && length > 0f)
                    {
                        _time %= length;
                    }
                    else
                    {
                        _playing = false;
                        _time = 0f;
                    }
                }
            }
            _lastAdvance = now;
        }

        public void Play()
        {
            _lastAdvance = Time.time;
            _time = 0f;
            _playing = clip != null;
        }

        public void Stop()
        {
            _playing = false;
            _time = 0f;
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        /// <summary>
        /// volumeScale is ignored and nothing plays in this stub, whereas Unity plays the clip once
        /// at the source's volume scaled by volumeScale.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            oneShotCount++;
            lastOneShotClip = clip;
        }

        /// <summary>
        /// The curve is dropped in this stub, unlike Unity, which sets the source's curve of the
        /// given type.
        /// </summary>
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) { }
    }
}
