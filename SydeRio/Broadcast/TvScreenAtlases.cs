using UnityEngine;

namespace SydeRio.Broadcast
{
    // The animation bundle's per-stage screen atlases. Each stage ships as its
    // own PNG grid, which the flipbook cuts into timed cells. Consumers fall
    // back to the legacy screen texture on a null result.
    internal static class TvScreenAtlases
    {
        private const string TextureFolder = "Assets/ZENRIRIX/Locust/Source/Textures/";

        // Asset paths of the four per-stage atlases in the animation bundle.
        internal const string StaticPath = TextureFolder + "tv_screen_static.png";
        internal const string EmptyRoomPath = TextureFolder + "tv_screen_empty.png";
        internal const string BackToWallPath = TextureFolder + "tv_screen_wall.png";
        internal const string HittingGlassPath = TextureFolder + "tv_screen_break.png";

        /// <summary>
        /// The array is indexed by (int)TvScreenStage, so every stage stored here must be below 4.
        /// </summary>
        private static readonly Texture2D[] s_atlases = new Texture2D[4];
        private static AssetBundle s_loadedBundle;

        // A null bundle clears the cache; a missing file within a real bundle
        // logs one warning and leaves that stage null so its consumers fall back.
        internal static void Load(AssetBundle bundle)
        {
            // The bundle is stored before loading, so Get does not reload a bundle that lacks a
            // file, and that file's warning is logged once per bundle.
            s_loadedBundle = bundle;
            if (bundle == null)
            {
                System.Array.Clear(s_atlases, 0, s_atlases.Length);
                return;
            }

            s_atlases[(int)TvScreenStage.Static] = LoadOne(bundle, StaticPath);
            s_atlases[(int)TvScreenStage.EmptyRoom] = LoadOne(bundle, EmptyRoomPath);
            s_atlases[(int)TvScreenStage.BackToWall] = LoadOne(bundle, BackToWallPath);
            s_atlases[(int)TvScreenStage.HittingGlass] = LoadOne(bundle, HittingGlassPath);
        }

        // Reloads only when the mod's bundle differs from the cached one, so
        // this is cheap enough to call every Update.
        internal static Texture2D Get(TvScreenStage stage)
        {
            // A null ModAssets keeps whatever is cached rather than clearing it.
            if (Plugin.ModAssets != null && s_loadedBundle != Plugin.ModAssets)
            {
                Load(Plugin.ModAssets);
            }

            int index = (int)stage;
            // A stage outside the array returns null, which callers treat like a missing atlas.
            return index < 0 || index >= s_atlases.Length ? null : s_atlases[index];
        }

        private static Texture2D LoadOne(AssetBundle bundle, string path)
        {
            var atlas = bundle.LoadAsset<Texture2D>(path);
            // Without a log, a missing file goes unreported.
            if (atlas == null && Plugin.Log != null)
            {
                Plugin.Log.LogWarning(
                    "Locust bundle has no " + path
                    + "; falling back to static/legacy screen texture for this stage.");
            }
            return atlas;
        }
    }
}
