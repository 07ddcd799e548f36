/*
 * Builds the visible side of one creature from its AI and drives it each frame. The constructor
 * finds the renderers under VisualRoot, the head material slot, the head light and the skinned
 * mesh that carries the head bone, and reports each missing piece through Missing without
 * stopping. Update eases fade and glow toward the AI snapshot, shows or hides every renderer when
 * the fade crosses the shown threshold, writes the head emission, and stores the render level.
 * LateUpdate, after animation, aims the head and eye bones and uses that stored level for the head
 * light, the halo and the charge core. Shutdown stops the audio and turns the light off.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using ObnoTec.Shared;

namespace AlsaTix
{
    /// <summary>
    /// Everything the body does that is not the AI: fading it in and out, glowing, pulsing,
    /// emitting light, playing its sounds, and letting its eyes follow the player.
    /// </summary>
    internal sealed class AnklagerCreatureView
    {
        /// <summary>
        /// Cached shader id, so the per-frame SetVector does not look the name up again.
        /// </summary>
        private static readonly int EmissiveColorId = Shader.PropertyToID("_EmissiveColor");

        /// <summary>The head's emissive tint, converted to linear space.</summary>
        private static readonly Vector4 EmissionTint = new Vector4(
            Mathf.GammaToLinearSpace(AnklagerPresentationGlow.EmissionTint[0]),
            Mathf.GammaToLinearSpace(AnklagerPresentationGlow.EmissionTint[1]),
            Mathf.GammaToLinearSpace(AnklagerPresentationGlow.EmissionTint[2]), 1f);

        /// <summary>
        /// The body's size relative to the original's, measured from its bind height; the halo,
        /// the core and the head light's range grow by it. One until a body has been measured.
        /// </summary>
        internal static float BodyScale { get; private set; } = 1f;

        /// <summary>Resolved once per process.</summary>
        private static AnklagerAssetUse _headEmission;

        private readonly AnklagerAI _ai;
        /// <summary>
        /// Every renderer under VisualRoot, inactive ones included; Show toggles them all together.
        /// </summary>
        private readonly Renderer[]? _renderers;
        /// <summary>
        /// Null means no head glow at all; Update then never touches a property block.
        /// </summary>
        private readonly Renderer? _headRenderer;

        /// <summary>Which material slot is the head, because SetPropertyBlock takes a slot.</summary>
        private readonly int _headSlot;
        private readonly Light? _headLight;
        private readonly HDAdditionalLightData? _headLightData;

        /// <summary>
        /// The first skinned renderer whose bone list holds the head bone; it gates tracking by
        /// visibility and gives the bind height.
        /// </summary>
        private readonly SkinnedMeshRenderer? _skin;

        private readonly AnklagerBoneAim? _headAim;
        private readonly AnklagerBoneAim? _eyeAim;
        private readonly AnklagerCreatureAudio _audio;

        private readonly MaterialPropertyBlock _headBlock = new MaterialPropertyBlock();

        /// <summary>
        /// Eased copies of the snapshot's fade and glow, carried from frame to frame.
        /// </summary>
        private float _fade;
        private float _glow;
        /// <summary>
        /// Combined glow, pulse and fade from the latest Update; LateUpdate reads it for the light,
        /// halo and core.
        /// </summary>
        private float _render;
        /// <summary>
        /// Last value given to Show, so Update only toggles renderers when the fade crosses the
        /// threshold.
        /// </summary>
        private bool _shown = true;

        /// <summary>How far the current glance is offset from the look point.</summary>
        private Vector3 _saccade;

        /// <summary>When the next glance leaves.</summary>
        private float _nextSaccade;

        internal AnklagerCreatureView(AnklagerAI ai)
        {
            _ai = ai;
            var snapshot = ai.Snapshot;
            _fade = snapshot.Fade;
            _glow = snapshot.Glow;

            Transform visual = ai.transform.Find("VisualRoot");
            // The true argument includes inactive children, so renderers that start hidden are
            // still toggled later.
            _renderers = visual.GetComponentsInChildren<Renderer>(true);
            _headSlot = -1;
            Material? headMaterial = null;
            foreach (var renderer in _renderers)
            {
                var materials = renderer.sharedMaterials;
                // The slot search stops once a head is found, so the first matching material over
                // all renderers wins; the outer loop still runs on to find the skin.
                for (int i = 0; i < materials.Length && _headRenderer == null; i++)
                {
                    if (materials[i] != null && materials[i].name.StartsWith("AnklagerHead", StringComparison.Ordinal))
                    {
                        _headRenderer = renderer;
                        _headSlot = i;
                        headMaterial = materials[i];
                    }
                }
                // Array.IndexOf over the bones picks the renderer that is actually skinned to the
                // head, not just any skinned mesh.
                if (_skin == null
                    && renderer is SkinnedMeshRenderer candidate
                    && Array.IndexOf(candidate.bones, ai.HeadBone) >= 0)
                {
                    _skin = candidate;
                }
            }
            if (_headRenderer == null)
            {
                Missing("head-material", "no AnklagerHead material on the body; the head does not glow");
            }

            // The result is fed whether a head material exists and whether it has the emissive
            // property; found decides if the head glows and logNow whether to report it.
            bool found = AnklagerPresentationAssets.Resolve(
                ref _headEmission,
                headMaterial != null,
                headMaterial != null && headMaterial.HasProperty(EmissiveColorId),
                out bool logNow);
            if (logNow)
            {
                Missing("head-emission", "AnklagerHead has no _EmissiveColor; the head does not glow");
            }
            // Without a usable emission the head simply stays dark.
            if (!found)
            {
                // Clearing the renderer here is what makes Update skip the emission write.
                _headRenderer = null;
            }

            var light = PrefabPrep.FindChildRecursive(ai.HeadGlow, "HeadLight", false);
            _headLight = light != null ? light.GetComponent<Light>() : null;
            if (_headLight != null)
            {
                // Off till it shows.
                _headLight.gameObject.SetActive(true);
                // The object is made active but the component disabled, so LateUpdate can switch
                // the light with enabled alone.
                _headLight.enabled = false;

                _headLight.type = LightType.Point;
                _headLight.shadows = LightShadows.None;
                // HDRP reads intensity, range and colour from this component, so it is added when
                // absent; LateUpdate's SetIntensity and SetRange need it.
                _headLightData = _headLight.GetComponent<HDAdditionalLightData>();
                if (_headLightData == null)
                {
                    _headLightData = _headLight.gameObject.AddComponent<HDAdditionalLightData>();
                }
                var warm = new Color(AnklagerPresentationGlow.HeadLightColour[0],
                    AnklagerPresentationGlow.HeadLightColour[1], AnklagerPresentationGlow.HeadLightColour[2]);
                _headLight.color = warm;
                _headLightData.SetColor(warm, -1f);
                _headLightData.EnableShadows(false);
            }
            else
            {
                Missing("head-light", "no HeadLight light under head_glow; the head casts no light");
            }

            // Null when the rig is not all there.
            _headAim = AnklagerBoneAim.Create(ai.HeadBone, _skin, ai.transform);
            _eyeAim = AnklagerBoneAim.Create(ai.EyeBone, _skin, ai.transform);
            // Either aim being null turns off all tracking, because Track returns early unless
            // both exist.
            if (_headAim == null || _eyeAim == null)
            {
                Missing("tracking", "no skin moves Star_Head and Star_Eye; the eye does not follow anyone");
            }

            // The measured height is taken once, from the bind pose.
            if (_skin != null && _skin.sharedMesh != null)
            {
                // BodyScale is static, so the view built most recently with a skin sets the scale
                // every view uses.
                BodyScale = AnklagerPresentationGlow.BodyScale(BindHeight(_skin, ai.transform));
            }
            else
            {
                Missing("body-scale",
                    "no skinned body to measure; the halo, core, head light and bursts keep the original's size");
            }

            _audio = new AnklagerCreatureAudio(ai);

            Show(AnklagerPresentationGlow.BodyShown(_fade));
        }

        /// <summary>
        /// How tall the bind pose stands: the mesh's eight bounding corners in world space,
        /// measured along the body's own up.
        /// </summary>
        private static float BindHeight(SkinnedMeshRenderer skin, Transform root)
        {
            // The shared mesh bounds are local to the skin, so their corners are moved to world
            // space and projected on the root's up.
            Bounds bounds = skin.sharedMesh.bounds;
            Matrix4x4 toWorld = skin.transform.localToWorldMatrix;
            Vector3 up = root.up;
            float low = float.MaxValue, high = float.MinValue;
            for (int corner = 0; corner < 8; corner++)
            {
                // Each bit of the corner index picks a sign per axis: corner 5, binary 101, gives
                // (+1, -1, +1).
                var sign = new Vector3(
                    (corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f);
                float along = Vector3.Dot(
                    toWorld.MultiplyPoint3x4(bounds.center + Vector3.Scale(bounds.extents, sign)), up);
                low = Mathf.Min(low, along);
                high = Mathf.Max(high, along);
            }
            // Example: bounds centred at zero with extents (0.5, 1, 0.5), an identity transform
            // and up along y project to -1 and 1, so the height is 2.
            return high - low;
        }

        internal void PlaySound(AnklagerSound sound, float volume, float pitch)
        {
            _audio.Play(sound, volume, pitch);
        }

        /// <summary>The sound and the light that go with an arrival, whoever begins it.</summary>
        internal void PlayArrival()
        {
            _audio.Play(AnklagerSound.TeleportIn, AnklagerPresentationSounds.ArrivalVolume, AnklagerPresentationSounds.ArrivalPitch);
            // The burst is placed at the head glow and scaled by the arrival constant.
            AnklagerEffectsRunner.Get().ReceiveBurst(AnklagerBurst.TeleportIn, _ai.HeadGlow.position, AnklagerPresentationBursts.ArrivalScale);
        }

        /// <summary>The body as the state now asks for it; called once a frame, directions aside.</summary>
        internal void Update(float dt)
        {
            // All easing below uses these seconds rather than raw dt.
            float seconds = AnklagerPresentationGlow.FrameSeconds(dt);
            var snapshot = _ai.Snapshot;

            _fade = AnklagerPresentationGlow.FadeStep(_fade, snapshot.Fade, seconds);
            bool shown = AnklagerPresentationGlow.BodyShown(_fade);
            // Renderers are only toggled on a change, not every frame.
            if (shown != _shown)
            {
                Show(shown);
            }

            // Attacking raises the glow target with charge progress and both flags shape the
            // pulse.
            bool striking = snapshot.State == AnklagerState.Attacking;
            bool angry = snapshot.State == AnklagerState.Enraged || snapshot.State == AnklagerState.Judging;

            _glow = AnklagerPresentationGlow.Smooth(
                _glow, AnklagerPresentationGlow.Target(snapshot.Glow, striking, _ai.ChargeProgress), seconds);
            _render = AnklagerPresentationGlow.Render(
                _glow, AnklagerPresentationGlow.Pulse(Time.time, angry, striking), _fade);

            if (_headRenderer != null)
            {
                // The configured light intensity scales the emission as well as the head light.
                float value = AnklagerPresentationGlow.EmissionScale(_render, Plugin.ModConfig.LightIntensity.Value);
                _headBlock.SetVector(EmissiveColorId, EmissionTint * value);
                // Passing the slot keeps the override on the head material only, leaving the
                // body's other materials untouched.
                _headRenderer.SetPropertyBlock(_headBlock, _headSlot);
            }

            // The state maps to a mood for the audio loop.
            _audio.Update(AnklagerStates.Mood(snapshot.State), Time.time);
        }

        /// <summary>Where things are; runs after the animator has posed the rig for this frame.</summary>
        internal void LateUpdate(float dt)
        {
            // Tracking comes first so the bones are aimed on the pose the animator just set.
            Track(AnklagerPresentationGlow.FrameSeconds(dt));

            var config = Plugin.ModConfig;
            float lights = config.LightIntensity.Value;
            float bodyScale = BodyScale;

            if (_headLight != null)
            {
                bool on = AnklagerPresentationGlow.HeadLightOn(_render, lights, config.LightsEnabled.Value);
                // Enabled is only written when it changes.
                if (_headLight.enabled != on)
                {
                    _headLight.enabled = on;
                }
                if (on)
                {
                    // Whenever the light exists the constructor has also set its HD data, which is
                    // why the null-forgiving operator is used.
                    _headLightData!.SetIntensity(
                        AnklagerPresentationGlow.Lumens(AnklagerPresentationGlow.HeadLightBrightness(_render, lights)),
                        LightUnit.Lumen);
                    _headLightData.SetRange(AnklagerPresentationGlow.HeadLightRange(_render, lights, bodyScale));
                }
            }

            var headGlow = _ai.HeadGlow;

            // The halo depends on render level and the configured intensity, grown by body scale.
            if (AnklagerPresentationGlow.HaloOn(_render))
            {
                AnklagerGlowSprite.Draw(
                    AnklagerGlowSprite.Glow, headGlow.position,
                    AnklagerPresentationGlow.HaloSide(_render, lights, bodyScale),
                    AnklagerPresentationGlow.HaloColour, AnklagerPresentationGlow.HaloAlpha(_render, lights));
            }

            float charge = _ai.ChargeProgress;
            // The core is drawn only while a charge is on, without depth, pushed forward from the
            // head glow by a distance that grows with body scale.
            if (AnklagerPresentationGlow.CoreOn(charge))
            {
                Vector3 forward = _ai.transform.forward;
                AnklagerGlowSprite.Draw(
                    AnklagerGlowSprite.GlowNoDepth,
                    headGlow.position + forward * AnklagerPresentationGlow.CoreForward(bodyScale),
                    AnklagerPresentationGlow.CoreSide(charge, bodyScale),
                    AnklagerPresentationGlow.CoreColour, AnklagerPresentationGlow.CoreAlpha(charge));
            }
        }

        internal void Shutdown()
        {
            // Only the audio and the light are stopped; renderers and emission are left as they
            // are.
            _audio.Stop();
            if (_headLight != null)
            {
                _headLight.enabled = false;
            }
        }

        /// <summary>Turns both eyes towards whatever they are for according to <see cref="AnklagerPresentationAim"/>.</summary>
        private void Track(float dt)
        {
            // The eyes only move while the skin is seen.
            if (_headAim == null || _eyeAim == null || !_skin!.isVisible)
            {
                // No aiming when the rig is incomplete or the skin is not being rendered.
                return;
            }

            var snapshot = _ai.Snapshot;
            var mode = snapshot.EyeMode;

            float now = Time.time;
            // A new glance is picked only when its time runs out, so the offset holds steady
            // between glances.
            if (now > _nextSaccade)
            {
                _saccade = RandomCube() * AnklagerPresentationAim.Saccade(mode);
                // In Suspicious mode a glance sometimes gets a further random offset on top.
                if (mode == AnklagerEyeMode.Suspicious && UnityEngine.Random.value < AnklagerPresentationAim.CalmGlanceChance)
                {
                    _saccade += RandomCube() * AnklagerPresentationAim.CalmGlance;
                }
                // The next glance time depends on the mode and a fresh random value.
                _nextSaccade = now + AnklagerPresentationAim.SaccadeDelay(mode, UnityEngine.Random.value);
            }

            Vector3 target = LookPoint(in snapshot, mode) + _saccade;

            // Unlike the saccade, jitter is sampled again every frame.
            float jitter = AnklagerPresentationAim.Jitter(mode);
            if (jitter > 0f)
            {
                target += RandomCube() * jitter;
            }

            // Head and eye get the same target but their own angle limits and gains, so the eye
            // can turn further than the head.
            _headAim.Aim(target, AnklagerPresentationAim.HeadMaxYaw, AnklagerPresentationAim.HeadMaxPitch,
                AnklagerPresentationAim.HeadGain(mode), dt);
            _eyeAim.Aim(target, AnklagerPresentationAim.EyeMaxYaw, AnklagerPresentationAim.EyeMaxPitch,
                AnklagerPresentationAim.EyeGain(mode), dt);
        }

        /// <summary>Where the eyes are for right now: the accused while he pursues one of them.</summary>
        private Vector3 LookPoint(in AnklagerSnapshot snapshot, AnklagerEyeMode mode)
        {
            // The accused comes first only in modes that follow him; then the snapshot's look-at
            // actor; then a point ahead of the head glow.
            if (AnklagerPresentationAim.FollowsAccused(mode)
                && TryEyes(snapshot.Accused, out Vector3 accused))
            {
                return accused;
            }
            if (TryEyes(snapshot.LookAt, out Vector3 eyes))
            {
                return eyes;
            }
            return _ai.HeadGlow.position + _ai.transform.forward * AnklagerPresentationAim.LookAhead;
        }

        private static bool TryEyes(AnklagerActor actor, out Vector3 eyes)
        {
            eyes = default;
            // The checks short-circuit, and eyes stays default whenever the result is false.
            return !actor.IsNone
                && AnklagerActors.IsPresent(actor)
                && AnklagerActors.TryGetPoints(actor, out eyes, out _, out _);
        }

        /// <summary>A uniformly random point in the cube from -1 to 1 on each axis.</summary>
        private static Vector3 RandomCube()
        {
            // Each axis is drawn on its own, so the point lies in the cube, not on a sphere.
            return new Vector3(
                UnityEngine.Random.Range(-1f, 1f),
                UnityEngine.Random.Range(-1f, 1f),
                UnityEngine.Random.Range(-1f, 1f));
        }

        private static void Missing(string key, string what)
        {
            // The prefixed key lets ErrorOnce report each missing piece a single time.
            Plugin.ErrorOnce("presentation:" + key, "[ZENRIRIX Anklager] alsatix.bundle: " + what + ".");
        }

        private void Show(bool shown)
        {
            _shown = shown;
            foreach (var renderer in _renderers!)
            {
                // Renderers destroyed since construction compare equal to null in Unity and are
                // skipped.
                if (renderer != null)
                {
                    renderer.enabled = shown;
                }
            }
        }
    }
}
