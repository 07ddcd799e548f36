using UnityEngine;

namespace SydeRio.Broadcast;

/// <summary>
/// The Static stage's procedural picture and sound: twelve frames of scanlined grain
/// (<see cref="Frames"/>) and a softened white-noise hiss (<see cref="Hiss"/>), each
/// baked once on first use.
/// </summary>
internal static class StaticNoise
{
    private const int FrameWidth = 128, FrameHeight = 96;
    /// <summary>
    /// 44100 samples at 22050 Hz make a two-second loop.
    /// </summary>
    private const int HissFrequency = 22050, HissSamples = 44100;
    private const float HissAmplitude = 0.18f;

    private static Texture2D[] s_frames;
    private static AudioClip s_hiss;

    internal static Texture2D[] Frames => s_frames ?? (s_frames = BakeFrames());
    /// <summary>
    /// The clip uses Unity's null check, so a destroyed clip is baked again. The frame array uses a
    /// plain null test.
    /// </summary>
    internal static AudioClip Hiss => s_hiss != null ? s_hiss : (s_hiss = BakeHiss());

    // Tuning-in static: a grey grain, every fourth row dimmed like a scanline.
    private static Texture2D[] BakeFrames()
    {
        var frames = new Texture2D[BroadcastRules.StaticFrameCount];
        var pixels = new Color32[FrameWidth * FrameHeight];
        // A fixed seed makes every client bake the same frames. One state runs through all twelve
        // frames, so each frame differs from the others.
        uint state = 0x9E3779B9u;
        for (var f = 0; f < frames.Length; f++)
        {
            int i = 0;
            for (var y = 0; y < FrameHeight; y++)
            {
                bool dim = (y & 3) == 0;
                for (var x = 0; x < FrameWidth; x++)
                {
                    state = Next(state);
                    // The mask keeps the grain between 24 and 239; dimmed rows fall between 12 and
                    // 119.
                    byte grey = (byte)(24 + (state & 215));
                    if (dim) grey /= 2;
                    pixels[i++] = new Color32(grey, grey, grey, 255);
                }
            }
            var frame = new Texture2D(FrameWidth, FrameHeight, TextureFormat.RGBA32, false)
            {
                name = "LocustTVStatic" + f,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Point,
                hideFlags = HideFlags.HideAndDontSave
            };
            frame.SetPixels32(pixels);
            // No mipmaps, and the CPU copy is released once the pixels are uploaded.
            frame.Apply(false, true);
            frames[f] = frame;
        }
        return frames;
    }

    private static AudioClip BakeHiss()
    {
        var samples = new float[HissSamples];
        uint state = 0x2545F491u;
        float smooth = 0f;
        for (var i = 0; i < samples.Length; i++)
        {
            state = Next(state);
            // Maps the state onto -1 to 1.
            var white = (state / (float)uint.MaxValue) * 2f - 1f;
            // One-pole smoothing takes the harshest top end off the white noise.
            smooth += 0.5f * (white - smooth);
            samples[i] = smooth * HissAmplitude;
        }
        var clip = AudioClip.Create("LocustTVHiss", HissSamples, 1, HissFrequency, false);
        clip.SetData(samples, 0);
        clip.hideFlags = HideFlags.HideAndDontSave;
        return clip;
    }

    // xorshift32, deterministic on every client.
    private static uint Next(uint state)
    {
        state ^= state << 13;
        state ^= state >> 17;
        state ^= state << 5;
        return state;
    }
}
