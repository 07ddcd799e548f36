using System;
using System.Collections.Generic;
using UnityEngine;

namespace RalraTec
{
    /// <summary>
    /// The clips and frames of the haunted player's screen effects and the victim's kill cues,
    /// loaded from ralratec.bundle (Plugin.ModAssets) once per bundle. A missing asset stays a null
    /// entry, which the effects skip; the arrays themselves are never null or empty.
    /// </summary>
    internal static class BoiledOneScreenAssets
    {
        internal const string AudioFolder = "Assets/ZENRIRIX/BoiledOne/Audio/";
        internal const string TextureFolder = "Assets/ZENRIRIX/BoiledOne/Textures/";

        internal const string HornName = "horn";
        internal const int WhisperLineCount = 3;
        internal const int ScreamCount = 3;
        /// <summary>BoiledOneScreen steps the ghost through 20 frames.</summary>
        internal const int SilhouetteFrameCount = 20;
        internal const int FaceFrameCount = BoiledOneScreenCurves.FaceFrameCount;
        internal const int VanishFrameCount = 12;
        internal const int LungeFaceFrameCount = BoiledOneKillTimeline.ProximityLungeFaceFrameCount;

        private static AssetBundle _loadedFrom;
        private static int _missing;
        private static readonly Dictionary<string, AudioClip> CueClips =
            new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);

        internal static AudioClip Horn { get; private set; }
        internal static AudioClip[] WhisperLines { get; private set; } = new AudioClip[WhisperLineCount];
        internal static AudioClip[] Screams { get; private set; } = new AudioClip[ScreamCount];
        internal static Texture2D[] StaticSilhouetteFrames { get; private set; } = new Texture2D[SilhouetteFrameCount];
        internal static Texture2D[] FaceFlickerFrames { get; private set; } = new Texture2D[FaceFrameCount];
        internal static Texture2D[] VanishFrames { get; private set; } = new Texture2D[VanishFrameCount];
        internal static Texture2D[] LungeFaceFrames { get; private set; } = new Texture2D[LungeFaceFrameCount];

        /// <summary>
        /// Cheap after the first call: loads only when the plug-in's bundle differs from the one
        /// last loaded from. Without a bundle every entry stays null.
        /// </summary>
        internal static void EnsureLoaded()
        {
            AssetBundle bundle = Plugin.ModAssets;
            if (ReferenceEquals(bundle, _loadedFrom) || bundle == null)
            {
                return;
            }
            _loadedFrom = bundle;
            _missing = 0;
            CueClips.Clear();

            Horn = LoadClip(bundle, HornName);
            WhisperLines = LoadClips(bundle, "whisper", WhisperLineCount, 1);
            Screams = LoadClips(bundle, "scream", ScreamCount, 1);
            StaticSilhouetteFrames = LoadTextures(bundle, "silhouette", SilhouetteFrameCount);
            FaceFlickerFrames = LoadTextures(bundle, "face", FaceFrameCount);
            VanishFrames = LoadTextures(bundle, "vanish", VanishFrameCount);
            LungeFaceFrames = LoadTextures(bundle, "lunge", LungeFaceFrameCount);
            for (int i = 0; i < BoiledOneVictimEffects.CueNames.Length; i++)
            {
                string cue = BoiledOneVictimEffects.CueNames[i];
                CueClips[cue] = LoadClip(bundle, cue);
            }

            if (_missing > 0)
            {
                Plugin.Log?.LogWarning("[ZENRIRIX Boiled One] ralratec.bundle lacks " + _missing +
                    " screen or kill cue asset(s); those effects stay silent or blank.");
            }
        }

        /// <summary>
        /// A glitch frame for one slot of a vanish blink; the seed scrambles the order so two blinks
        /// differ. Null when the frame is missing.
        /// </summary>
        internal static Texture2D VanishFrame(int slot, int seed)
        {
            Texture2D[] frames = VanishFrames;
            if (frames.Length == 0)
            {
                return null;
            }
            int index = (int)(((uint)slot * 7u + (uint)seed) % (uint)frames.Length);
            return frames[index];
        }

        /// <summary>The clip of a victim cue ("down", "heartbeat", ...), or null.</summary>
        internal static AudioClip Cue(string cue)
        {
            EnsureLoaded();
            return cue != null && CueClips.TryGetValue(cue, out AudioClip clip) ? clip : null;
        }

        internal static string ClipPath(string name)
        {
            return AudioFolder + name + ".wav";
        }

        internal static string TexturePath(string name)
        {
            return TextureFolder + name + ".png";
        }

        private static AudioClip LoadClip(AssetBundle bundle, string name)
        {
            AudioClip clip = bundle.LoadAsset<AudioClip>(ClipPath(name));
            if (clip == null)
            {
                _missing++;
            }
            return clip;
        }

        private static AudioClip[] LoadClips(AssetBundle bundle, string prefix, int count, int first)
        {
            AudioClip[] clips = new AudioClip[count];
            for (int i = 0; i < count; i++)
            {
                clips[i] = LoadClip(bundle, prefix + (first + i));
            }
            return clips;
        }

        private static Texture2D[] LoadTextures(AssetBundle bundle, string prefix, int count)
        {
            Texture2D[] textures = new Texture2D[count];
            for (int i = 0; i < count; i++)
            {
                textures[i] = bundle.LoadAsset<Texture2D>(TexturePath(prefix + i.ToString("00")));
                if (textures[i] == null)
                {
                    _missing++;
                }
            }
            return textures;
        }
    }
}
