using BepInEx;
using UnityEngine;

namespace SydeRio;

// Hunt sounds, loaded as AudioClips from the asset bundle.
internal static class HuntAudio
{
    internal static AudioClip Kill { get; private set; }


    private const string Folder = "assets/zenririx/locust/audio/";
    private const int StepCount = 4;
    // Nothing plays without syderio.bundle; the hunt stays silent rather than synthesizing
    // stand-ins.

    internal static void Load(AssetBundle bundle)
    {
        // Bundle names count from 1: locust_body_step1 to locust_body_step4, locust_speech1 to
        // locust_speech7.
        for (int i = 0; i < Steps.Length; i++)
        {
            Steps[i] = LoadClip(bundle, "locust_body_step" + (i + 1));
        }

        for (int i = 0; i < Speech.Length; i++)
        {
            Speech[i] = LoadClip(bundle, "locust_speech" + (i + 1));
        }

        Kill = LoadClip(bundle, "locust_killsfx");
        IdleLoop = LoadClip(bundle, "locust_idleloop");
        Emerge = LoadClip(bundle, "locust_emerge");
    }

    // No fallback: a missing entry is a change to make in Unity. The one-line warning catches a
    // clip that was never built or a bundle that wasn't deployed.
    private static AudioClip LoadClip(AssetBundle bundle, string name)
    {
        // For example "assets/zenririx/locust/audio/locust_killsfx.wav". The folder and extension
        // must match the bundle's asset paths exactly.
        string path = Folder + name + ".wav";
        AudioClip clip = bundle.LoadAsset<AudioClip>(path);
        // A missing clip is stored as null, so every player of these clips must accept null
        // entries.
        if (clip == null)
        {
            Plugin.Log.LogWarning("[Locust] syderio.bundle has no " + path + "; the hunt plays without it.");
        }

        return clip;
    }

    /// <summary>
    /// The array lengths set how many numbered clips Load asks for.
    /// </summary>
    internal static readonly AudioClip[] Steps = new AudioClip[StepCount];
    internal static readonly AudioClip[] Speech = new AudioClip[HuntSpeech.LineCount];

    internal static AudioClip IdleLoop { get; private set; }

    internal static AudioClip Emerge { get; private set; }
}
