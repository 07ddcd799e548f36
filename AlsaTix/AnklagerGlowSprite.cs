/*
 * Draws camera-facing glow quads for the current frame into the view camera, with no scene object
 * behind them. The Glow and GlowNoDepth properties load both materials, one shared quad mesh and
 * one property block on first use. Draw then builds a transform for each call and pushes a tinted
 * colour through the shared block. Draw uses the quad and block that Load creates, so a material
 * must come from one of the two properties before Draw is called. A material lacking _UnlitColor
 * becomes null, and Draw skips null materials, so that effect simply stops appearing.
 */
using UnityEngine;

namespace AlsaTix
{
    /// Glow sprites drawn through Graphics.DrawMesh into the viewing camera, with no GameObject behind them.
    internal static class AnklagerGlowSprite
    {
        /// <summary>
        /// Cached property id, so neither the colour write in Draw nor the check in Usable looks
        /// the name up on each call.
        /// </summary>
        private static readonly int UnlitColorId = Shader.PropertyToID("_UnlitColor");

        private static Mesh _quad;
        private static MaterialPropertyBlock _block;
        private static Material _glow;
        private static Material _glowNoDepth;
        /// <summary>
        /// Set before any asset lookup, so a missing material is looked up only once rather than on
        /// every property read.
        /// </summary>
        private static bool _loaded;

        internal static Material Glow
        {
            get
            {
                Load();
                return _glow;
            }
        }

        internal static Material GlowNoDepth
        {
            get
            {
                Load();
                return _glowNoDepth;
            }
        }

        /// The mesh is a unit quad whose +z is its normal, turned so it always faces `position` from the viewing
        /// camera. `side` is the whole width and height.
        internal static void Draw(Material material, Vector3 position, float side, float[] colour, float alpha)
        {
            if (material == null || side <= 0f || alpha <= 0f)
            {
                return;
            }
            Camera camera = ViewCamera();
            if (camera == null)
            {
                return;
            }
            Transform viewpoint = camera.transform;
            Vector3 toward = position - viewpoint.position;
            // A glow within a millimetre of the camera gives LookRotation no usable direction, so
            // it is skipped.
            if (toward.sqrMagnitude < 1e-6f)
            {
                return;
            }
            Matrix4x4 matrix = Matrix4x4.TRS(position, Quaternion.LookRotation(toward, viewpoint.up), new Vector3(side, side, side));
            // colour needs at least three entries, read as gamma RGB and converted to linear;
            // alpha is passed through unconverted.
            _block.SetVector(UnlitColorId, new Vector4(Mathf.GammaToLinearSpace(colour[0]), Mathf.GammaToLinearSpace(colour[1]),
                Mathf.GammaToLinearSpace(colour[2]), alpha));
            Graphics.DrawMesh(_quad, matrix, material, 0, camera, 0, _block, UnityEngine.Rendering.ShadowCastingMode.Off, receiveShadows: false);
        }

        /// The round's active camera, falling back to Camera.main.
        private static Camera ViewCamera()
        {
            StartOfRound round = StartOfRound.Instance;
            Camera camera = round != null ? round.activeCamera : null;
            return camera != null ? camera : Camera.main;
        }

        private static void Load()
        {
            if (_loaded)
            {
                return;
            }
            _loaded = true;
            _glow = Usable(AnklagerAssets.Material("AnklagerGlow"), "AnklagerGlow",
                "the halo and the bursts' sprites are not drawn");
            _glowNoDepth = Usable(AnklagerAssets.Material("AnklagerGlowNoDepth"), "AnklagerGlowNoDepth",
                "the charge core is not drawn");
            _block = new MaterialPropertyBlock();
            _quad = new Mesh { name = "AnklagerGlowQuad" };
            _quad.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f)
            };
            _quad.uv = new[]
            {
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f)
            };
            _quad.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            _quad.RecalculateNormals();
            _quad.RecalculateBounds();
            // Passing true frees the CPU copy, so the quad's vertices cannot be read or changed
            // after this.
            _quad.UploadMeshData(true);
        }

        /// Null if the material is missing or has no _UnlitColor; a problem is logged once.
        private static Material Usable(Material material, string name, string whatStops)
        {
            AnklagerAssetUse use = AnklagerAssetUse.Unchecked;
            bool usable = AnklagerPresentationAssets.Resolve(ref use, material != null, material != null && material.HasProperty(UnlitColorId), out bool problemFound);
            if (problemFound)
            {
                // The log key includes the material name, so each of the two materials can report
                // its own problem.
                Plugin.ErrorOnce("presentation:" + name, "[ZENRIRIX Anklager] " + name + " has no _UnlitColor; " + whatStops + ".");
            }
            return usable ? material : null;
        }
    }
}
