namespace AlsaTix;

using UnityEngine;

// Runtime and prefab-generator name vocabulary are kept together so the editor utility
// and the C# loader cannot silently disagree.
internal static class AnklagerBundleNames
{
    /// <summary>
    /// These strings must match the asset paths inside the bundle exactly. Folder constants end
    /// with a slash so that folder, name and extension join directly. For example, TextureFolder +
    /// GlowTexture + TextureExtension gives "Assets/ZENRIRIX/Anklager/Textures/glow.png".
    /// </summary>
    internal const string BundleFileName = "alsatix.bundle";
    internal const string RootPrefabPath = "Assets/ZENRIRIX/Anklager/Prefabs/Anklager.prefab";
    internal const string AudioFolder = "Assets/ZENRIRIX/Anklager/Audio/";
    internal const string AudioExtension = ".wav";
    internal const string TextureFolder = "Assets/ZENRIRIX/Anklager/Textures/";
    internal const string TextureExtension = ".png";
    internal const string GlowTexture = "glow";
    internal const string VignetteTexture = "vignette";
    internal const string GuiltWarpNormalTexture = "guilt_warp_n";
    internal const string MaterialFolder = "Assets/ZENRIRIX/Anklager/Materials/";
    internal const string MaterialExtension = ".mat";
    internal const string GlowMaterial = "AnklagerGlow";
    internal const string GlowNoDepthMaterial = "AnklagerGlowNoDepth";
    internal const string VisualRoot = "VisualRoot";
    /// <summary>
    /// This is the same string as the node name used by ScanNodeRepair.
    /// </summary>
    internal const string ScanNode = "ScanNode";
    internal const string Collision = "Collision";
    internal const string HeadBone = "Star_Head";
    internal const string EyeBone = "Star_Eye";
    internal const string EyesAttachment = "eyes";
    internal const string HeadGlowAttachment = "head_glow";
    internal const string HeadLight = "HeadLight";
    internal const string HeadMaterial = "AnklagerHead";
}
