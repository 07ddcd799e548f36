/*
 * Resolves the Anklager's prefab, sound clips, textures and materials from one AssetBundle by
 * building fixed asset paths under Assets/ZENRIRIX/Anklager and loading them through a shared
 * generic loader. LoadBundle must succeed first, because until then Bundle is null and every
 * lookup returns null and reports the missing path. Sound clips are cached per AnklagerSound index
 * in two parallel arrays, while textures and materials are loaded again on each call.
 */
using UnityEngine;
using ObnoTec.Shared;

namespace AlsaTix;

// alsatix.bundle: the prefab and the audio, textures and materials the Anklager draws on.

internal static class AnklagerAssets
{
    /// <summary>
    /// Indexed by the AnklagerSound value and sized from SoundCount, so any sound at or past that
    /// count falls outside the array and gets null back.
    /// </summary>
    private static readonly AudioClip[] Clips = new AudioClip[AnklagerAssetNames.SoundCount];
    private static readonly bool[] ClipLoaded = new bool[AnklagerAssetNames.SoundCount];

    internal static AssetBundle Bundle { get; private set; }

    internal static bool LoadBundle()
    {
        Bundle = PluginBoot.LoadBundle(typeof(Plugin).Assembly, "alsatix.bundle", Plugin.Log);
        return Bundle != null;
    }

    internal static GameObject RootPrefab()
    {
        return Load<GameObject>("Assets/ZENRIRIX/Anklager/Prefabs/Anklager.prefab");
    }

    // Loaded on first use, and missing clips are remembered so a bundle without one is not asked
    // for it on every call.
    internal static AudioClip Clip(AnklagerSound sound)
    {
        int index = (int)sound;
        if (index >= Clips.Length)
        {
            return null;
        }

        if (!ClipLoaded[index])
        {
            ClipLoaded[index] = true;
            Clips[index] = Load<AudioClip>("Assets/ZENRIRIX/Anklager/Audio/" + AnklagerAssetNames.SoundName(sound) + ".wav");
        }

        return Clips[index];
    }

    internal static Texture2D Texture(string name)
    {
        return Load<Texture2D>("Assets/ZENRIRIX/Anklager/Textures/" + name + ".png");
    }

    internal static Material Material(string name)
    {
        return Load<Material>("Assets/ZENRIRIX/Anklager/Materials/" + name + ".mat");
    }

    private static T Load<T>(string path) where T : Object
    {
        T asset = Bundle != null ? Bundle.LoadAsset<T>(path) : null;
        if (asset == null)
        {
            Plugin.ErrorOnce("asset:" + path,
                "[ZENRIRIX Anklager] alsatix.bundle holds no " + typeof(T).Name + " at " + path + ".");
        }

        return asset;
    }
}
