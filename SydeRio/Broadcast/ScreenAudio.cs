using UnityEngine;

namespace SydeRio.Broadcast;

/// <summary>
/// A looping ambience and a speech channel on fixed, fully 3D sources under a parent.
/// Both use a linear rolloff, or a custom facility curve when asked, and their maximum
/// distance can be changed while running.
/// </summary>
internal sealed class ScreenAudio
{
    internal const float FacilityMinDistance = 5f, ShipMinDistance = 2.5f, ShipMaxDistance = 24f;
    private const float SeekMargin = 0.05f;
    private readonly AudioSource _loop, _voice;

    // Full volume to 14 % of the range, then a falling tail to silence at the edge.
    private static readonly AnimationCurve FacilityRolloffCurve = new AnimationCurve(
        new Keyframe(0f, 1f), new Keyframe(0.14f, 1f), new Keyframe(0.35f, 0.45f),
        new Keyframe(0.62f, 0.22f), new Keyframe(0.85f, 0.08f), new Keyframe(1f, 0f));
    private readonly float _baseMinDistance;
    private float _maxDistance;
    private bool _routed;

    internal ScreenAudio(Transform parent, string name, Vector3 localPosition,
        float minDistance = ShipMinDistance, float maxDistance = ShipMaxDistance, bool useFacilityRolloff = false)
    {
        // Min is at least 0.5 and max at least 0.5 past min, so the range is never empty. For
        // example, min 5 with max 3 gives max 5.5.
        _baseMinDistance = Mathf.Max(0.5f, minDistance);
        _maxDistance = Mathf.Max(_baseMinDistance + 0.5f, maxDistance);
        _loop = AddSource(parent, name + "Loop", true, localPosition, _baseMinDistance, _maxDistance, useFacilityRolloff);
        _voice = AddSource(parent, name + "Voice", false, localPosition, _baseMinDistance, _maxDistance, useFacilityRolloff);
    }

    internal void SetMaxDistance(float maxDistance)
    {
        if (float.IsNaN(maxDistance) || float.IsInfinity(maxDistance)) return;

        // Clamped to 10-80 units; changes under 0.05 are ignored.
        float next = Mathf.Clamp(maxDistance, 10f, 80f);
        // Tick calls this every frame, so small drifts are dropped instead of being written to
        // both sources.
        if (Mathf.Abs(next - _maxDistance) < 0.05f) return;

        _maxDistance = next;
        // Min is capped at a quarter of the range. A base of 5 with max 10 gives 2.5; with max 36
        // it stays 5.
        float nextMin = Mathf.Min(_baseMinDistance, next * 0.25f);
        if (_loop != null)
        {
            _loop.minDistance = nextMin;
            _loop.maxDistance = next;
        }
        if (_voice != null)
        {
            _voice.minDistance = nextMin;
            _voice.maxDistance = next;
        }
    }

    internal void Route()
    {
        if (_routed) return;
        // The non-short-circuit & configures both sources even if the first one fails. Routing is
        // retried until both succeed.
        _routed =
            ObnoTec.Shared.CreatureAudioSetup.ConfigureSpatial(_loop, true) &
            ObnoTec.Shared.CreatureAudioSetup.ConfigureSpatial(_voice, true);
    }

    internal void Mute(bool muted)
    {
        if (_loop != null) _loop.mute = muted;
        if (_voice != null) _voice.mute = muted;
    }

    internal void SetLoopVolume(float volume)
    {
        if (_loop != null) _loop.volume = Mathf.Clamp01(volume);
    }

    internal void SetVoiceVolume(float volume)
    {
        if (_voice != null) _voice.volume = Mathf.Clamp01(volume);
    }

    internal void PlayLoop(AudioClip clip, double now, float volume = 1f)
    {
        if (_loop == null) return;
        // Play() from the top, then seek, so a slot boundary is a clean jump rather than
        // leaving the previous streaming chunk's spectrum for a frame.
        _loop.Stop();
        _loop.clip = clip;
        _loop.volume = Mathf.Clamp01(volume);
        if (clip == null) return;
        _loop.Play();
        _loop.time = Seek(clip, BroadcastRules.AudioPosition(now, clip.length));
    }

    internal void StopLoop()
    {
        if (_loop == null) return;
        _loop.Stop();
        _loop.clip = null;
    }

    /// <summary>
    /// Starts a voiceline at its shared-clock offset, or not at all once that offset is
    /// past the end of the line.
    /// </summary>
    internal void Speak(AudioClip clip, double offset, float volume = 1f)
    {
        // A line whose offset is already past its end is skipped. The voice source is left as it
        // was.
        if (_voice == null || clip == null || offset >= clip.length) return;
        _voice.clip = clip;
        _voice.volume = Mathf.Clamp01(volume);
        _voice.Play();
        // Seek after Play, for the same reason as in PlayLoop.
        _voice.time = Seek(clip, offset);
    }

    internal void StopVoice()
    {
        if (_voice == null) return;
        _voice.Stop();
        _voice.clip = null;
    }

    /// <summary>
    /// Keeps the seek inside the clip and short of its very end. A 2 s clip sought to 3 s lands at
    /// 1.95 s; a clip shorter than the margin lands at 0.
    /// </summary>
    internal static float Seek(AudioClip clip, double position)
        => Mathf.Clamp((float)position, 0f, Mathf.Max(0f, clip.length - SeekMargin));

    private static AudioSource AddSource(Transform parent, string name, bool loop, Vector3 localPosition,
        float minDistance, float maxDistance, bool useFacilityRolloff)
    {
        var target = new GameObject(name).transform;
        target.SetParent(parent, false);
        target.localPosition = localPosition;

        var source = target.gameObject.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = loop;
        // Fully 3D, treated as a point source.
        source.spatialBlend = 1f;
        source.spread = 0f;
        // The same quarter-of-range cap on min as in SetMaxDistance.
        source.minDistance = Mathf.Min(minDistance, maxDistance * 0.25f);
        source.maxDistance = maxDistance;

        if (useFacilityRolloff)
        {
            // The facility curve over the whole range.
            source.rolloffMode = AudioRolloffMode.Custom;
            source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, FacilityRolloffCurve);
        }
        else
        {
            source.rolloffMode = AudioRolloffMode.Linear;
        }
        return source;
    }
}
