/*
 * Runs a Boiled One haunt's local-only effects for its target player. These are three global
 * post-processing volumes (colour loss, proximity danger, nightmare vision), a red point light,
 * four 2D audio sources, a stack of UI layers over the player screen picture and a whisper smear
 * blended in a render texture. Update first checks through IsActive that the local player is the
 * live target, releases everything if not, and otherwise advances each effect from Time.time. Play
 * takes batches of exhaustion events: it raises fear, plays audio and starts timed effects by
 * recording start times that later Update calls read. Objects are created lazily on first need and
 * torn down by Release, which also clears the failure flags that block repeated creation attempts.
 */
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace RalraTec
{
    // Screen, light and audio effects of a Boiled One haunt, shown on its target's client alone.
    // The dim, strobe, flicker and vanish layers live in an overlay on the player screen picture's
    // canvas, and the whisper smear is accumulated into its own render texture.
    internal sealed class BoiledOneScreen : MonoBehaviour
    {
        /// <summary>
        /// Number of quantized steps for the colour loss hue curve. A weight of 0.47 gives 0.47 ×
        /// 20 = 9.4, rounded to step 9, so the curve is only rebuilt when the weight crosses into a
        /// different twentieth.
        /// </summary>
        private const int ColourLossHueSteps = 20;
        /// <summary>
        /// Coarser stepping for the short nightmare flash. A weight of 0.47 gives 4.7, rounded to
        /// step 5, so a rise from zero to full weight rebuilds the curve at most ten times.
        /// </summary>
        private const int NightmareHueSteps = 10;

        // Colour loss rises with proximity on its own volume.
        private GameObject _colourLossHost;
        /// <summary>
        /// Global volume carrying the colour loss profile; UpdateColourLoss sets its weight each
        /// frame to the distance-derived strength.
        /// </summary>
        private Volume _colourLossVolume;
        private VolumeProfile _colourLossProfile;
        private ColorAdjustments _colourAdjustments;
        private ChannelMixer _channelMixer;
        private ColorCurves _colourCurves;
        /// <summary>
        /// Hue-vs-saturation curve owned by this component. Its keys are moved in place, and its
        /// texture is released in DestroyColourLoss.
        /// </summary>
        private TextureCurve _colourLossHueCurve;
        private LiftGammaGain _liftGammaGain;
        /// <summary>
        /// Last hue step written to the colour loss curve. -1 means none yet, so the first
        /// ApplyQuantizedHueCurve call always acts, since every real step is 0 or above.
        /// </summary>
        private int _appliedColourLossHueStep = -1;
        /// <summary>
        /// Set when creation threw, so the build is not retried every frame; Release clears it for
        /// the next activation.
        /// </summary>
        private bool _colourLossFailed;

        // Proximity danger is on while the stalker is within range and rises as it gets closer:
        // a dark red edge vignette, chromatic aberration and film grain.
        private GameObject _proximityHost;
        /// <summary>
        /// The weight of this volume is the proximity danger strength, so its vignette, aberration
        /// and grain scale together.
        /// </summary>
        private Volume _proximityVolume;
        private VolumeProfile _proximityProfile;
        private Vignette _proximityVignette;
        private ChromaticAberration _proximityChromatic;
        private FilmGrain _proximityGrain;
        private bool _proximityVolumeFailed;

        // Nightmare vision uses its own volume: a dark red colour remap with a stepped selective red
        // hue curve, contrast, heavy film grain, a dark red vignette and chromatic aberration.
        private GameObject _nightmareHost;
        /// <summary>
        /// Weighted by NightmareVolumeWeight of the seconds since the flash started.
        /// </summary>
        private Volume _nightmareVolume;
        private VolumeProfile _nightmareProfile;
        private ColorAdjustments _nightmareAdjustments;
        private ChannelMixer _nightmareMixer;
        private ColorCurves _nightmareCurves;
        private TextureCurve _nightmareHueCurve;
        private Vignette _nightmareVignette;
        private FilmGrain _nightmareGrain;
        private ChromaticAberration _nightmareChromatic;
        /// <summary>
        /// -1 after creation or teardown and 0 after ZeroNightmareVolume; in both cases the next
        /// differing step is applied.
        /// </summary>
        private int _appliedNightmareHueStep = -1;
        private bool _nightmareVolumeFailed;

        // The red light is placed just in front of the Boiled One's eye during the nightmare flash.
        private GameObject _nightmareLightHost;
        /// <summary>
        /// HDRP light data through which the flash light's intensity is set in lumens.
        /// </summary>
        private HDAdditionalLightData _nightmareLightData;

        /// <summary>
        /// Haunt state read every frame: phase, presence, local target and in-ship flags.
        /// </summary>
        private IBoiledOneHaunt _haunt;
        private BoiledOneAI _ai;
        private EnemyAI _enemy;

        // One 2D, reverb-bypassed source per cue, heard by the target alone.
        private GameObject _audioHost;
        private AudioSource _hornSource;
        private AudioSource _voiceSource;
        private AudioSource _screamSource;
        private AudioSource _vanishSource;

        /// <summary>
        /// Root of the UI layers, parented under the screen picture's canvas and active only while
        /// some layer has something to show.
        /// </summary>
        private GameObject _overlayRoot;
        private UnityEngine.UI.Image _dimImage;
        private UnityEngine.UI.Image _proximityEdgeImage;
        private UnityEngine.UI.RawImage _proximityGhostImage;
        private UnityEngine.UI.Image _strobeImage;
        private UnityEngine.UI.RawImage _faceFlickerImage;
        private UnityEngine.UI.Image _reckoningFlashImage;
        private UnityEngine.UI.Image _vanishBackdropImage;
        private UnityEngine.UI.RawImage _vanishGlitchImage;
        private bool _dimRunning;
        private float _dimStart;
        private bool _flashRunning;
        private float _flashStart;
        /// <summary>
        /// Random start index into the face frames, chosen per flash in Play.
        /// </summary>
        private int _faceFrameOffset;
        /// <summary>
        /// Face frame texture currently assigned; -1 forces the next valid frame to be assigned,
        /// after which the texture is set only when the index changes.
        /// </summary>
        private int _shownFaceFrame = -1;
        private bool _reckoningRunning;
        private float _reckoningStart;
        private bool _vanishRunning;
        private float _vanishStart;
        /// <summary>
        /// Placement that was current when the blink started. The mesh is hidden only while the
        /// stalker is still at this placement.
        /// </summary>
        private ushort _vanishPlacement;
        /// <summary>
        /// Seed picked per blink and passed with each glitch slot to
        /// BoiledOneScreenAssets.VanishFrame.
        /// </summary>
        private int _vanishSeed;
        private int _shownVanishSlot = -1;
        /// <summary>
        /// Latch kept after a blink so the blinked placement stays hidden. It is cleared by
        /// EndVanishBlink(false) or ClearVanishMeshLatch.
        /// </summary>
        private bool _hasHiddenPlacement;
        private ushort _hiddenPlacement;
        /// <summary>
        /// Written by UpdateProximityDanger so that UpdateOverlay, which runs later in the same
        /// Update, can drive the edge and ghost layers.
        /// </summary>
        private float _proximityDangerStrength;
        private int _shownProximityGhostFrame = -1;

        /// <summary>
        /// Screen picture whose texture is sampled for each blend; if it is lost, the smear ends.
        /// </summary>
        private UnityEngine.UI.RawImage _smearScreen;
        private GameObject _smearObject;
        private UnityEngine.UI.RawImage _smearImage;
        /// <summary>
        /// Running blend of screen frames shown by the smear image. Its contents persist across
        /// StartSmear calls while the smear is alive.
        /// </summary>
        private RenderTexture _smearAccumulation;
        /// <summary>
        /// Opaque copy of the current frame, made before each blend into the accumulation.
        /// </summary>
        private RenderTexture _smearScratch;
        private Material _smearOpaqueMaterial;
        private Material _smearBlendMaterial;
        private bool _smearRunning;
        private float _smearStart;
        /// <summary>
        /// Time of the next blend. Blends run about every 0.027 s, roughly 37 per second, but at
        /// most once per Update.
        /// </summary>
        private float _nextSmearBlend;

        /// <summary>
        /// Strength is 1 throughout the Killing phase, even in the ship. In Haunting it follows
        /// ColourLossStrength of the distance between the local player and this object. It is zero
        /// when the config option is off, the Boiled One is absent, the target is in the ship, or
        /// the current placement is vanish-hidden.
        /// </summary>
        private void UpdateColourLoss(PlayerControllerB local)
        {
            bool killing = _haunt.Phase == BoiledOnePhase.Killing;
            float targetStrength =
                Plugin.ModConfig.ColourLoss.Value
                && _haunt.IsPresent
                && (killing || (!_haunt.TargetInShip && !local.isInHangarShipRoom && !IsVanishHidingCurrentPlacement()))
                    ? killing
                        ? 1f
                        : BoiledOneScreenCurves.ColourLossStrength(
                            Vector3.Distance(local.transform.position, transform.position))
                    : 0f;

            // The volume is built only on the first positive strength and never after a failed
            // build. A zero strength with no volume leaves nothing to update.
            if (targetStrength > 0f && _colourLossVolume == null && !_colourLossFailed)
            {
                CreateColourLoss();
            }

            if (_colourLossVolume != null)
            {
                // Weight and hue step follow the same strength, so at zero the volume adds nothing
                // and the hue override is switched off.
                _colourLossVolume.weight = targetStrength;
                ApplyQuantizedHueCurve(_colourCurves, _colourLossHueCurve, targetStrength,
                    ColourLossHueSteps, redSat: 0.58f, shoulderSat: 0.48f, nonRedSat: 0.05f,
                    ref _appliedColourLossHueStep);
            }
        }

        /// <summary>
        /// Only the Haunting phase counts here, unlike colour loss, which also runs while Killing.
        /// The strength also feeds the overlay layers and, when fear is enabled, a fear floor.
        /// </summary>
        private void UpdateProximityDanger(PlayerControllerB local)
        {
            float targetStrength = _haunt.Phase == BoiledOnePhase.Haunting && _haunt.IsPresent
                && !_haunt.TargetInShip && !local.isInHangarShipRoom
            && !IsVanishHidingCurrentPlacement()
                ? BoiledOneScreenCurves.ProximityDangerStrength(
                    Vector3.Distance(local.transform.position, transform.position))
                : 0f;

            // Stored even when zero, so UpdateOverlay hides the edge and ghost layers in the same
            // frame.
            _proximityDangerStrength = targetStrength;
            if (targetStrength > 0f && _proximityVolume == null && !_proximityVolumeFailed)
            {
                CreateProximityDangerVolume();
            }

            if (_proximityVolume != null)
            {
                _proximityVolume.weight = targetStrength;
            }

            if (targetStrength > 0f && Plugin.ModConfig.FearEnabled.Value)
            {
                // ProximityFearLevel maps the danger strength to a fear level; a zero result skips
                // the call.
                float fearLevel = BoiledOneScreenCurves.ProximityFearLevel(targetStrength);
                if (fearLevel > 0f)
                {
                    // A floor, never a drain: a player who is already more frightened keeps their
                    // higher level.
                    local.JumpToFearLevel(fearLevel, true);
                }
            }
        }

        /// <summary>
        /// Used while the phase is Killing. The volume is kept for reuse, and only its weight and
        /// the overlay strength drop to zero.
        /// </summary>
        private void ZeroProximityDanger()
        {
            _proximityDangerStrength = 0f;
            if (_proximityVolume != null)
            {
                _proximityVolume.weight = 0f;
            }
        }

        /// <summary>
        /// Built on the insanity filter's layer (layer 0 if it is absent) and above every HUD
        /// volume. Without a HUDManager nothing is built, and because the failure flag stays unset,
        /// the next frame tries again.
        /// </summary>
        private void CreateProximityDangerVolume()
        {
            HUDManager hud = HUDManager.Instance;
            if (hud == null)
            {
                return;
            }

            try
            {
                _proximityHost = new GameObject("BoiledOneProximityDanger");
                _proximityHost.layer = hud.insanityScreenFilter != null
                    ? hud.insanityScreenFilter.gameObject.layer
                    : 0;
                _proximityVolume = _proximityHost.AddComponent<Volume>();
                _proximityVolume.isGlobal = true;
                // Above the highest HUD volume and the colour loss volume.
                _proximityVolume.priority = HighestHudVolumePriority(hud) + 1.5f;
                // Starts weightless; UpdateProximityDanger assigns the real weight right after
                // this returns.
                _proximityVolume.weight = 0f;

                // The profile is created in code, so this component owns it and destroys it in
                // DestroyProximityDanger. Assigning it as sharedProfile makes the volume use this
                // instance, so the component references below stay live.
                _proximityProfile = ScriptableObject.CreateInstance<VolumeProfile>();
                _proximityVolume.sharedProfile = _proximityProfile;

                // Add<T>(false) adds the component without overriding its parameters; only the
                // parameters given Override below take effect.
                _proximityVignette = _proximityProfile.Add<Vignette>(false);
                _proximityVignette.mode.Override(VignetteMode.Procedural);
                _proximityVignette.color.Override(new Color(0.24f, 0.01f, 0.01f, 1f));
                _proximityVignette.intensity.Override(0.62f);
                _proximityVignette.smoothness.Override(0.38f);
                _proximityVignette.roundness.Override(1f);

                _proximityChromatic = _proximityProfile.Add<ChromaticAberration>(false);
                _proximityChromatic.intensity.Override(0.85f);

                _proximityGrain = _proximityProfile.Add<FilmGrain>(false);
                _proximityGrain.type.Override(FilmGrainLookup.Large01);
                _proximityGrain.intensity.Override(0.75f);
                _proximityGrain.response.Override(0.65f);
            }
            catch (Exception error)
            {
                // The partial build is torn down, and the failure flag stops retries until
                // Release.
                Plugin.Log.LogWarning(
                    "The Boiled One proximity danger volume could not be created: " + error.Message);

                DestroyProximityDanger();
                _proximityVolumeFailed = true;
            }
        }

        /// <summary>
        /// Weight and enabled are cleared first because Destroy only takes effect at the end of the
        /// frame. The profile and its components are objects separate from the host, so each is
        /// destroyed in turn. Every field is nulled so that a repeat call or a fresh creation
        /// starts clean.
        /// </summary>
        private void DestroyProximityDanger()
        {
            _proximityDangerStrength = 0f;
            if (_proximityVolume != null)
            {
                _proximityVolume.weight = 0f;
                _proximityVolume.enabled = false;
            }

            if (_proximityHost != null)
            {
                Destroy(_proximityHost);
            }

            if (_proximityVignette != null)
            {
                Destroy(_proximityVignette);
            }

            if (_proximityChromatic != null)
            {
                Destroy(_proximityChromatic);
            }

            if (_proximityGrain != null)
            {
                Destroy(_proximityGrain);
            }

            if (_proximityProfile != null)
            {
                Destroy(_proximityProfile);
            }

            _proximityHost = null;
            _proximityVolume = null;
            _proximityProfile = null;
            _proximityVignette = null;
            _proximityChromatic = null;
            _proximityGrain = null;
        }

        /// <summary>
        /// Runs only while a flash is active; otherwise it keeps the volume weightless and the
        /// light gone. Volume weight and light intensity both come from the seconds since
        /// _flashStart, and the light is lit only while the Boiled One is present.
        /// </summary>
        private void UpdateNightmareVision(PlayerControllerB local)
        {
            if (!_flashRunning)
            {
                ZeroNightmareVolume();
                DestroyNightmareLight();
                return;
            }

            float elapsed = Time.time - _flashStart;
            float volumeWeight = BoiledOneScreenCurves.NightmareVolumeWeight(elapsed);
            // As with the other volumes, this one is built lazily on a positive weight and not
            // retried after a failure until Release.
            if (volumeWeight > 0f && _nightmareVolume == null && !_nightmareVolumeFailed)
            {
                CreateNightmareVolume();
            }

            if (_nightmareVolume != null)
            {
                _nightmareVolume.weight = volumeWeight;
                ApplyQuantizedHueCurve(_nightmareCurves, _nightmareHueCurve, volumeWeight,
                    NightmareHueSteps, redSat: 0.68f, shoulderSat: 0.50f, nonRedSat: 0.02f,
                    ref _appliedNightmareHueStep);
            }

            // The red light follows the flash while the Boiled One is present.
            float lightFactor = _haunt.IsPresent ? BoiledOneScreenCurves.NightmareLightFactor(elapsed) : 0f;
            if (lightFactor > 0f)
            {
                EnsureNightmareLight();
                // Intensity is 55 lumens scaled by the light factor, so a factor of 0.4 gives 22
                // lumens. The return skips the branch that darkens the light.
                if (_nightmareLightHost != null && _nightmareLightData != null)
                {
                    PositionNightmareLight(local);
                    _nightmareLightData.SetIntensity(55f * lightFactor, LightUnit.Lumen);
                    return;
                }
            }
            else if (_nightmareLightData != null)
            {
                // With a zero factor the light is kept but darkened, so it can relight later in
                // the same flash without being rebuilt.
                _nightmareLightData.SetIntensity(0f, LightUnit.Lumen);
            }
        }

        /// <summary>
        /// Keeps the volume object for the next flash. The hue override is turned off directly and
        /// the applied step is set to 0, so a following call with step 0 returns early, while any
        /// higher step rebuilds the curve.
        /// </summary>
        private void ZeroNightmareVolume()
        {
            if (_nightmareVolume != null)
            {
                _nightmareVolume.weight = 0f;
            }

            if (_nightmareCurves != null)
            {
                _nightmareCurves.hueVsSat.overrideState = false;
            }

            _appliedNightmareHueStep = 0;
        }

        /// <summary>
        /// Shared by colour loss and nightmare vision. The weight is clamped to 0..1 and turned
        /// into a step, and only a change of step touches the curve. Step 0 switches the hue
        /// override off without moving keys; higher steps move the keys to BlendHueSat values at
        /// the step fraction. With 20 steps, a weight of 0.47 gives step 9 and hueT 0.45, and any
        /// later weight that also rounds to 9 causes no work.
        /// </summary>
        private static void ApplyQuantizedHueCurve(ColorCurves curves, TextureCurve hueCurve,
            float weight, int steps, float redSat, float shoulderSat, float nonRedSat,
            ref int appliedStep)
        {
            // Missing curves, as before creation or after a failed build, leave appliedStep
            // unchanged.
            if (curves == null || hueCurve == null)
            {
                return;
            }

            // Rebuilding the hue curve re-uploads its texture, so the weight is quantized into a
            // few steps instead of rebuilding it every frame.
            int step = Mathf.RoundToInt(Mathf.Clamp01(weight) * steps);
            if (step == appliedStep)
            {
                return;
            }

            appliedStep = step;
            bool visible = step > 0;
            curves.hueVsSat.overrideState = visible;
            if (!visible)
            {
                return;
            }

            // The quantized fraction is used rather than the raw weight, so each step maps to one
            // fixed curve.
            float hueT = (float)step / steps;
            UpdateSelectiveRedHueCurve(hueCurve,
                BoiledOneScreenCurves.BlendHueSat(redSat, hueT),
                BoiledOneScreenCurves.BlendHueSat(shoulderSat, hueT),
                BoiledOneScreenCurves.BlendHueSat(nonRedSat, hueT));
        }

        /// <summary>
        /// Builds the colour loss volume one priority above the highest HUD volume, on the insanity
        /// filter's layer. It sets exposure, contrast, a channel mix, the selective red hue curve
        /// and a warm gain. On any exception the partial build is destroyed and _colourLossFailed
        /// is set, which blocks retries until Release.
        /// </summary>
        private void CreateColourLoss()
        {
            HUDManager hud = HUDManager.Instance;
            if (hud == null)
            {
                return;
            }

            try
            {
                _colourLossHost = new GameObject("BoiledOneColourLoss");
                _colourLossHost.layer = hud.insanityScreenFilter != null
                    ? hud.insanityScreenFilter.gameObject.layer
                    : 0;
                _colourLossVolume = _colourLossHost.AddComponent<Volume>();
                _colourLossVolume.isGlobal = true;
                _colourLossVolume.priority = HighestHudVolumePriority(hud) + 1f;
                _colourLossVolume.weight = 0f;

                _colourLossProfile = ScriptableObject.CreateInstance<VolumeProfile>();
                _colourLossVolume.sharedProfile = _colourLossProfile;

                _colourAdjustments = _colourLossProfile.Add<ColorAdjustments>(false);
                // Slightly lowered exposure and a contrast raise.
                _colourAdjustments.postExposure.Override(Mathf.Log(0.82f, 2f));
                _colourAdjustments.contrast.Override(12f);

                // Each output row sums to 100. Red stays almost pure red, while green and blue are
                // both rebuilt from mostly green plus blue, which pulls them towards each other.
                _channelMixer = _colourLossProfile.Add<ChannelMixer>(false);
                _channelMixer.redOutRedIn.Override(96f);
                _channelMixer.redOutGreenIn.Override(4f);
                _channelMixer.redOutBlueIn.Override(0f);
                _channelMixer.greenOutRedIn.Override(6f);
                _channelMixer.greenOutGreenIn.Override(66f);
                _channelMixer.greenOutBlueIn.Override(28f);
                _channelMixer.blueOutRedIn.Override(6f);
                _channelMixer.blueOutGreenIn.Override(62f);
                _channelMixer.blueOutBlueIn.Override(32f);

                // Red keeps more saturation than the other hues; the curve starts hidden and is
                // stepped in with the volume weight.
                _colourCurves = _colourLossProfile.Add<ColorCurves>(false);
                // Built with every key at 0.5, the same value given as the curve's zero value;
                // ApplyQuantizedHueCurve overwrites the keys on the first non-zero step.
                _colourLossHueCurve = CreateSelectiveRedHueCurve(0.5f, 0.5f, 0.5f);
                _colourCurves.hueVsSat.value = _colourLossHueCurve;
                _colourCurves.hueVsSat.overrideState = false;
                // -1 forces the next ApplyQuantizedHueCurve call to act, even for step 0.
                _appliedColourLossHueStep = -1;

                _liftGammaGain = _colourLossProfile.Add<LiftGammaGain>(false);
                // Gain raises red by 6% and lowers green and blue by 4%.
                _liftGammaGain.gain.Override(new Vector4(1.06f, 0.96f, 0.96f, 0f));
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning(
                    "The Boiled One colour loss volume could not be created; no colour loss this haunt: "
                    + error.Message);

                DestroyColourLoss();
                _colourLossFailed = true;
            }
        }

        /// <summary>
        /// Same build pattern as colour loss, one priority step higher (HUD maximum + 2). It adds a
        /// stronger red mix, darker exposure, higher contrast, and its own vignette, grain and
        /// chromatic aberration.
        /// </summary>
        private void CreateNightmareVolume()
        {
            HUDManager hud = HUDManager.Instance;
            if (hud == null)
            {
                return;
            }

            try
            {
                _nightmareHost = new GameObject("BoiledOneNightmareVision");
                _nightmareHost.layer = hud.insanityScreenFilter != null
                    ? hud.insanityScreenFilter.gameObject.layer
                    : 0;
                _nightmareVolume = _nightmareHost.AddComponent<Volume>();
                _nightmareVolume.isGlobal = true;
                _nightmareVolume.priority = HighestHudVolumePriority(hud) + 2f;
                _nightmareVolume.weight = 0f;

                _nightmareProfile = ScriptableObject.CreateInstance<VolumeProfile>();
                _nightmareVolume.sharedProfile = _nightmareProfile;

                _nightmareAdjustments = _nightmareProfile.Add<ColorAdjustments>(false);
                // -0.75 EV scales linear brightness to about 59% (2 to the power -0.75).
                _nightmareAdjustments.postExposure.Override(-0.75f);
                _nightmareAdjustments.contrast.Override(52f);

                _nightmareMixer = _nightmareProfile.Add<ChannelMixer>(false);
                // Red output is 110% of red input, while the green and blue rows still sum to 100.
                _nightmareMixer.redOutRedIn.Override(110f);
                _nightmareMixer.redOutGreenIn.Override(0f);
                _nightmareMixer.redOutBlueIn.Override(0f);
                _nightmareMixer.greenOutRedIn.Override(4f);
                _nightmareMixer.greenOutGreenIn.Override(62f);
                _nightmareMixer.greenOutBlueIn.Override(34f);
                _nightmareMixer.blueOutRedIn.Override(4f);
                _nightmareMixer.blueOutGreenIn.Override(58f);
                _nightmareMixer.blueOutBlueIn.Override(38f);

                // Same selective red hue curve as the colour loss, stepped in with the volume weight.
                _nightmareCurves = _nightmareProfile.Add<ColorCurves>(false);
                _nightmareHueCurve = CreateSelectiveRedHueCurve(0.5f, 0.5f, 0.5f);
                _nightmareCurves.hueVsSat.value = _nightmareHueCurve;
                _nightmareCurves.hueVsSat.overrideState = false;
                _appliedNightmareHueStep = -1;

                _nightmareVignette = _nightmareProfile.Add<Vignette>(false);
                _nightmareVignette.mode.Override(VignetteMode.Procedural);
                _nightmareVignette.color.Override(new Color(0.06f, 0f, 0f, 1f));
                _nightmareVignette.intensity.Override(0.58f);
                _nightmareVignette.smoothness.Override(0.45f);
                _nightmareVignette.roundness.Override(1f);

                _nightmareGrain = _nightmareProfile.Add<FilmGrain>(false);
                _nightmareGrain.type.Override(FilmGrainLookup.Large01);
                _nightmareGrain.intensity.Override(0.85f);
                _nightmareGrain.response.Override(0.7f);

                _nightmareChromatic = _nightmareProfile.Add<ChromaticAberration>(false);
                _nightmareChromatic.intensity.Override(0.45f);
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning(
                    "The Boiled One nightmare vision volume could not be created: " + error.Message);

                DestroyNightmareVision();
                _nightmareVolumeFailed = true;
            }
        }

        // Hue-vs-saturation curve: red at both hue ends, a shoulder on either side of it and a flat
        // non-red value in between.
        private static TextureCurve CreateSelectiveRedHueCurve(float redSat, float shoulderSat, float nonRedSat)
        {
            // Seven keys with flat tangents, at hues 0, 0.055, 0.11, 0.5, 0.89, 0.945 and 1.
            // UpdateSelectiveRedHueCurve moves these keys by index, so their count and order must
            // match between the two methods.
            Keyframe[] keys =
            {
                new Keyframe(0f, redSat, 0f, 0f),
                new Keyframe(0.055f, shoulderSat, 0f, 0f),
                new Keyframe(0.11f, nonRedSat, 0f, 0f),
                new Keyframe(0.5f, nonRedSat, 0f, 0f),
                new Keyframe(0.89f, nonRedSat, 0f, 0f),
                new Keyframe(0.945f, shoulderSat, 0f, 0f),
                new Keyframe(1f, redSat, 0f, 0f),
            };

            // Looping with bounds 0..1, so the curve wraps across hue 0 and 1 and its two red ends
            // meet; 0.5 is passed as the zero value.
            return new TextureCurve(keys, 0.5f, true, new Vector2(0f, 1f));
        }

        /// <summary>
        /// Rewrites keys 0 to 6 in place at the same hue positions used at creation, changing only
        /// their saturations.
        /// </summary>
        private static void UpdateSelectiveRedHueCurve(TextureCurve curve, float redSat, float shoulderSat,
            float nonRedSat)
        {
            curve.MoveKey(0, new Keyframe(0f, redSat, 0f, 0f));
            curve.MoveKey(1, new Keyframe(0.055f, shoulderSat, 0f, 0f));
            curve.MoveKey(2, new Keyframe(0.11f, nonRedSat, 0f, 0f));
            curve.MoveKey(3, new Keyframe(0.5f, nonRedSat, 0f, 0f));
            curve.MoveKey(4, new Keyframe(0.89f, nonRedSat, 0f, 0f));
            curve.MoveKey(5, new Keyframe(0.945f, shoulderSat, 0f, 0f));
            curve.MoveKey(6, new Keyframe(1f, redSat, 0f, 0f));
        }

        /// <summary>
        /// Built at most once while its host exists and destroyed with the flash. The 4.2 range and
        /// the colour are set both on the Light and through HDAdditionalLightData, so the two
        /// agree.
        /// </summary>
        private void EnsureNightmareLight()
        {
            if (_nightmareLightHost != null)
            {
                return;
            }

            // A warm red point light with a short range; shadows, volumetrics and specular are off,
            // and it starts dark.
            Color red = new Color(1f, 0.32f, 0.25f);

            _nightmareLightHost = new GameObject("BoiledOneNightmareLight");
            Light pointLight = _nightmareLightHost.AddComponent<Light>();
            pointLight.type = LightType.Point;
            pointLight.range = 4.2f;
            pointLight.color = red;
            pointLight.shadows = LightShadows.None;

            _nightmareLightData = _nightmareLightHost.AddComponent<HDAdditionalLightData>();
            _nightmareLightData.SetRange(4.2f);
            _nightmareLightData.SetColor(red);
            _nightmareLightData.EnableShadows(false);
            _nightmareLightData.volumetricDimmer = 0f;
            _nightmareLightData.affectsVolumetric = false;
            _nightmareLightData.affectSpecular = false;
            _nightmareLightData.SetIntensity(0f, LightUnit.Lumen);
        }

        /// <summary>
        /// The offset runs along the eye-to-camera direction and is capped at 0.85 and at 40% of
        /// the distance. A camera 3 m away gives min(0.85, 1.2) = 0.85 m, and one 1 m away gives
        /// 0.4 m. Under 0.25 m the light goes 0.65 m along this object's forward instead.
        /// </summary>
        private void PositionNightmareLight(PlayerControllerB local)
        {
            // Placed a short way from the eye towards the player's camera; falls back to above the
            // body if the eye is missing.
            Vector3 eye = _enemy != null && _enemy.eye != null
                ? _enemy.eye.position
                : transform.position + (Vector3.up * 2f);

            Vector3 towardsPlayer = (local.gameplayCamera != null
                ? local.gameplayCamera.transform.position
                : local.transform.position + (Vector3.up * 1.6f)) - eye;
            const float LightSetBack = 0.85f;

            float distance = towardsPlayer.magnitude;
            Vector3 offset = distance > 0.25f
                ? towardsPlayer / distance * Mathf.Min(LightSetBack, distance * 0.4f)
                : transform.forward * 0.65f;
            _nightmareLightHost.transform.position = eye + offset;
        }

        /// <summary>
        /// Destroying the host also removes its light components; the fields are cleared so
        /// EnsureNightmareLight rebuilds the light on the next flash.
        /// </summary>
        private void DestroyNightmareLight()
        {
            if (_nightmareLightHost != null)
            {
                Destroy(_nightmareLightHost);
            }

            _nightmareLightHost = null;
            _nightmareLightData = null;
        }

        /// <summary>
        /// Highest priority among the HUD's screen volumes. Missing volumes are skipped, and the
        /// result is never below 0 because the scan starts at 0.
        /// </summary>
        private static float HighestHudVolumePriority(HUDManager hud)
        {
            float priority = 0f;
            priority = Higher(priority, hud.playerGraphicsVolume);
            priority = Higher(priority, hud.drunknessFilter);
            priority = Higher(priority, hud.poisonFilter);
            priority = Higher(priority, hud.insanityScreenFilter);
            priority = Higher(priority, hud.flashbangScreenFilter);
            priority = Higher(priority, hud.CadaverBloomFilter);
            priority = Higher(priority, hud.underwaterScreenFilter);
            return priority;
        }

        private static float Higher(float priority, Volume volume)
        {
            return volume != null && volume.priority > priority ? volume.priority : priority;
        }

        /// <summary>
        /// Same teardown pattern as the proximity volume, with two extra steps: the hue override is
        /// switched off, and the hue curve's texture is released before the profile goes. The
        /// applied step returns to -1, so a rebuilt volume applies its first step.
        /// </summary>
        private void DestroyColourLoss()
        {
            if (_colourLossVolume != null)
            {
                _colourLossVolume.weight = 0f;
                _colourLossVolume.enabled = false;
            }

            if (_colourCurves != null)
            {
                _colourCurves.hueVsSat.overrideState = false;
            }

            if (_colourLossHueCurve != null)
            {
                _colourLossHueCurve.Release();
            }

            if (_colourLossHost != null)
            {
                Destroy(_colourLossHost);
            }

            if (_colourAdjustments != null)
            {
                Destroy(_colourAdjustments);
            }

            if (_channelMixer != null)
            {
                Destroy(_channelMixer);
            }

            if (_colourCurves != null)
            {
                Destroy(_colourCurves);
            }

            if (_liftGammaGain != null)
            {
                Destroy(_liftGammaGain);
            }

            if (_colourLossProfile != null)
            {
                Destroy(_colourLossProfile);
            }

            _colourLossHost = null;
            _colourLossVolume = null;
            _colourLossProfile = null;
            _colourAdjustments = null;
            _channelMixer = null;
            _colourCurves = null;
            _colourLossHueCurve = null;
            _liftGammaGain = null;
            _appliedColourLossHueStep = -1;
        }

        /// <summary>
        /// The red light is removed first, then the volume and its profile, in the same
        /// check-destroy-null pattern as the other volumes.
        /// </summary>
        private void DestroyNightmareVision()
        {
            DestroyNightmareLight();

            if (_nightmareVolume != null)
            {
                _nightmareVolume.weight = 0f;
                _nightmareVolume.enabled = false;
            }

            if (_nightmareCurves != null)
            {
                _nightmareCurves.hueVsSat.overrideState = false;
            }

            if (_nightmareHueCurve != null)
            {
                _nightmareHueCurve.Release();
            }

            if (_nightmareHost != null)
            {
                Destroy(_nightmareHost);
            }

            if (_nightmareAdjustments != null)
            {
                Destroy(_nightmareAdjustments);
            }

            if (_nightmareMixer != null)
            {
                Destroy(_nightmareMixer);
            }

            if (_nightmareCurves != null)
            {
                Destroy(_nightmareCurves);
            }

            if (_nightmareVignette != null)
            {
                Destroy(_nightmareVignette);
            }

            if (_nightmareGrain != null)
            {
                Destroy(_nightmareGrain);
            }

            if (_nightmareChromatic != null)
            {
                Destroy(_nightmareChromatic);
            }

            if (_nightmareProfile != null)
            {
                Destroy(_nightmareProfile);
            }

            _nightmareHost = null;
            _nightmareVolume = null;
            _nightmareProfile = null;
            _nightmareAdjustments = null;
            _nightmareMixer = null;
            _nightmareCurves = null;
            _nightmareHueCurve = null;
            _nightmareVignette = null;
            _nightmareGrain = null;
            _nightmareChromatic = null;
            _appliedNightmareHueStep = -1;
        }

        /// <summary>
        /// All three references are looked up on this GameObject. A missing _haunt makes IsActive
        /// false, while _ai and _enemy are null-checked where they are used.
        /// </summary>
        private void Awake()
        {
            _haunt = GetComponent<IBoiledOneHaunt>();
            _ai = GetComponent<BoiledOneAI>();
            _enemy = GetComponent<EnemyAI>();
        }

        /// <summary>
        /// Each frame, everything is released unless the local target is active. Otherwise the
        /// short effects are trimmed according to phase and ship state, the shared slow effect is
        /// ticked, and each effect is updated in a fixed order.
        /// </summary>
        private void Update()
        {
            if (!IsActive(out PlayerControllerB local))
            {
                Release();
                return;
            }

            BoiledOneScreenAssets.EnsureLoaded();

            // IsActive only passes Haunting or Killing, so this branch runs while Killing. It
            // stops the flash, blink, reckoning flash and proximity danger, while colour loss
            // keeps running at full strength.
            if (_haunt.Phase != BoiledOnePhase.Haunting)
            {
                StopActiveHauntEffects();
            }
            // In the ship the short effects stop.
            else if (_haunt.TargetInShip || local.isInHangarShipRoom)
            {
                EndFlash();
                EndVanishBlink(false);
                EndReckoningFlash();
            }

            // The static slow helper is advanced with the current time each frame; Play registers
            // holds with it and Release drops them.
            BoiledOneScreenSlow.Tick(Time.time);
            // Order matters. UpdateProximityDanger stores the strength that UpdateOverlay reads,
            // and UpdateOverlay may end the flash or blink before UpdateVanishAudio checks the
            // blink.
            UpdateColourLoss(local);
            UpdateProximityDanger(local);
            UpdateNightmareVision(local);
            UpdateOverlay();
            UpdateSmear();
            UpdateVanishAudio();
        }

        /// <summary>
        /// Disabling and destroying both release every created object. Release can run repeatedly
        /// because each teardown checks for null and clears its fields.
        /// </summary>
        private void OnDisable()
        {
            Release();
        }

        private void OnDestroy()
        {
            Release();
        }

        /// <summary>
        /// Handles one batch of exhaustion events, ignored unless the local target is active, the
        /// phase is Haunting and the target is outside the ship. Flags are handled in a fixed
        /// order: fear floor, horn and dim, whisper and smear, scare flash, reckoning flash, vanish
        /// blink. The overlay, and the nightmare volume when flashing, are then updated at once so
        /// they show this frame.
        /// </summary>
        public void Play(BoiledOneExhaustionEvents events)
        {
            if (!IsActive(out PlayerControllerB local)
                || _haunt.Phase != BoiledOnePhase.Haunting
                || _haunt.TargetInShip
                || local.isInHangarShipRoom)
            {
                return;
            }

            float fearLevel = BoiledOneExhaustionRules.FearLevel(events);
            if (fearLevel > 0f && Plugin.ModConfig.FearEnabled.Value)
            {
                // A floor, same as the continuous proximity fear.
                local.JumpToFearLevel(fearLevel, true);
            }

            BoiledOneScreenAssets.EnsureLoaded();
            EnsureAudio();

            bool withFlash = (events & BoiledOneExhaustionEvents.ScareFlash) != 0;
            bool withReckoningFlash = (events & BoiledOneExhaustionEvents.ReckoningFlash) != 0;

            if ((events & BoiledOneExhaustionEvents.HornAndDim) != 0)
            {
                if (BoiledOneScreenAssets.Horn != null)
                {
                    // The horn plays at 0.75 when a scare flash is in the same batch and at full
                    // volume otherwise. The dim starts only when neither flash is in the batch.
                    float hornVolume = withFlash ? 0.75f : 1f;
                    _hornSource.PlayOneShot(BoiledOneScreenAssets.Horn, hornVolume);
                }

                if (!withFlash && !withReckoningFlash)
                {
                    StartDim();
                }
            }

            if ((events & BoiledOneExhaustionEvents.Whisper) != 0)
            {
                // Whisper: a random line at 0.8 volume, the smear, and a BoiledOneScreenSlow hold
                // for the local player lasting until five seconds from now.
                PlayLine(_voiceSource, BoiledOneScreenAssets.WhisperLines, 0.8f);

                StartSmear();
                BoiledOneScreenSlow.Hold(this, local, Time.time + 5f);
            }

            if (withFlash)
            {
                // A running blink is ended and the hidden-placement latch is cleared before the
                // flash starts.
                EndVanishBlink(false);
                // The integer Random.Range excludes its upper bound, so the offset runs from 0 to
                // FaceFrameCount - 1.
                StartNightmareVision(UnityEngine.Random.Range(0, BoiledOneScreenCurves.FaceFrameCount));
                // A scream over the flash.
                PlayLine(_screamSource, BoiledOneScreenAssets.Screams, 0.8f);
            }

            if (withReckoningFlash)
            {
                EndVanishBlink(false);
                StartReckoningFlash();
            }

            if ((events & BoiledOneExhaustionEvents.VanishBlink) != 0)
            {
                // Without a BoiledOneAI the placement is 0. The seed is a random value from 0 to
                // 1023.
                ushort placement = _ai != null ? _ai.CurrentPlacement : (ushort)0;
                StartVanishBlink(placement, UnityEngine.Random.Range(0, 1024));
                // A screen-space glitch over the dark plus a scream.
                PlayVanishCue();
            }

            UpdateOverlay();
            if (withFlash)
            {
                UpdateNightmareVision(local);
            }

            // Runs after UpdateOverlay, which may already have latched the placement at zero
            // elapsed time, so the refresh sees the current vanish state.
            if ((events & BoiledOneExhaustionEvents.VanishBlink) != 0 && _ai != null)
            {
                // Refresh now so the mesh is hidden at once.
                _ai.RefreshPresentation();
            }
        }

        // Only the haunt's local target, alive and in control, sees these effects.
        private bool IsActive(out PlayerControllerB local)
        {
            // local is assigned on every path and is null on the early false returns.
            local = null;
            if (_haunt == null || !_haunt.IsLocalTarget)
            {
                return false;
            }

            switch (_haunt.Phase)
            {
                case BoiledOnePhase.Haunting:
                case BoiledOnePhase.Killing:
                    break;
                default:
                    return false;
            }

            // Beyond the phase check, the local player must exist, be alive and be
            // player-controlled.
            GameNetworkManager networkManager = GameNetworkManager.Instance;
            local = networkManager != null ? networkManager.localPlayerController : null;
            return local != null && !local.isPlayerDead && local.isPlayerControlled;
        }

        /// <summary>
        /// Called every Update while Killing. The end methods return early or only reset flags when
        /// already stopped, so repeating them costs little. The proximity volume is only zeroed,
        /// not destroyed.
        /// </summary>
        private void StopActiveHauntEffects()
        {
            if (_voiceSource != null && _voiceSource.isPlaying)
            {
                // A whisper still talking when the haunt ends is stopped rather than faded.
                _voiceSource.Stop();
            }

            EndFlash();
            EndVanishBlink(false);
            EndReckoningFlash();
            ZeroProximityDanger();
        }

        /// <summary>
        /// Tears everything down in one pass: the slow hold, smear, overlay (which also ends dim,
        /// flash and blink), audio and all three volumes. It then clears the three failure flags so
        /// a later activation may try building them again.
        /// </summary>
        private void Release()
        {
            BoiledOneScreenSlow.Drop(this);
            EndSmear();
            DestroyOverlay();
            DestroyAudio();
            DestroyColourLoss();
            DestroyProximityDanger();
            DestroyNightmareVision();
            _colourLossFailed = false;
            _proximityVolumeFailed = false;
            _nightmareVolumeFailed = false;
        }

        /// <summary>
        /// The four sources are created together once per activation and reused; DestroyAudio
        /// removes them with their host.
        /// </summary>
        private void EnsureAudio()
        {
            if (_audioHost != null)
            {
                return;
            }

            _audioHost = new GameObject("BoiledOneScreenAudio");
            _hornSource = AddSource(_audioHost);
            _voiceSource = AddSource(_audioHost);
            _screamSource = AddSource(_audioHost);
            _vanishSource = AddSource(_audioHost);
        }

        /// <summary>
        /// spatialBlend 0 is set after the shared spatial setup, so the source plays fully 2D.
        /// Reverb zones are bypassed, and nothing plays on creation.
        /// </summary>
        private static AudioSource AddSource(GameObject host)
        {
            AudioSource source = host.AddComponent<AudioSource>();

            global::ObnoTec.Shared.CreatureAudioSetup.ConfigureSpatial(source, false);
            source.spatialBlend = 0f;
            source.playOnAwake = false;
            source.bypassReverbZones = true;
            return source;
        }

        /// <summary>
        /// Stops the current sound first, so a new line cuts off the old one. If the randomly
        /// picked clip is null, the source stays silent rather than replaying its previous clip.
        /// </summary>
        private static void PlayLine(AudioSource source, AudioClip[] clips, float volume)
        {
            source.Stop();
            AudioClip clip = clips[UnityEngine.Random.Range(0, clips.Length)];
            if (clip == null)
            {
                return;
            }

            source.clip = clip;
            source.volume = volume;
            source.Play();
        }

        /// <summary>
        /// Plays a random scream, or the horn when that entry is null, pitched up by 1.35 and
        /// starting at the envelope's start level. UpdateVanishAudio then shapes the volume each
        /// frame.
        /// </summary>
        private void PlayVanishCue()
        {
            if (_vanishSource == null)
            {
                return;
            }

            _vanishSource.Stop();
            AudioClip clip = BoiledOneScreenAssets.Screams[
                UnityEngine.Random.Range(0, BoiledOneScreenAssets.Screams.Length)];
            if (clip == null)
            {
                // Falls back to the horn when the scream is missing.
                clip = BoiledOneScreenAssets.Horn;
            }

            if (clip == null)
            {
                return;
            }

            _vanishSource.clip = clip;
            _vanishSource.pitch = 1.35f;
            _vanishSource.volume = BoiledOneScreenCurves.VanishAudioStartLevel;
            _vanishSource.Play();
        }

        /// <summary>
        /// Volume follows VanishAudioEnvelope of the blink's elapsed time. The clip is cut when the
        /// blink ends or the envelope reaches zero, whichever comes first.
        /// </summary>
        private void UpdateVanishAudio()
        {
            if (_vanishSource == null || !_vanishSource.isPlaying)
            {
                return;
            }

            if (!_vanishRunning)
            {
                _vanishSource.Stop();
                return;
            }

            float level = BoiledOneScreenCurves.VanishAudioEnvelope(Time.time - _vanishStart);
            if (level <= 0f)
            {
                _vanishSource.Stop();
                return;
            }

            _vanishSource.volume = level;
        }

        /// <summary>
        /// Destroying the host removes all four sources with it.
        /// </summary>
        private void DestroyAudio()
        {
            if (_audioHost != null)
            {
                Destroy(_audioHost);
            }

            _audioHost = null;
            _hornSource = null;
            _voiceSource = null;
            _screamSource = null;
            _vanishSource = null;
        }

        // The stalker's mesh is hidden for the blinked placement while the vanish frame is over it,
        // and stays hidden for that placement once latched.
        internal bool VanishHidesMeshFor(ushort currentPlacement)
        {
            // Returns true in two cases: a running blink whose curve says to hide at the same
            // placement, or afterwards through the latch. A blink at placement 3 latches 3; once
            // the current placement is 4, this returns false.
            if (_vanishRunning && _vanishPlacement == currentPlacement
                && BoiledOneScreenCurves.VanishShouldHideMesh(Time.time - _vanishStart))
            {
                return true;
            }

            return _hasHiddenPlacement && _hiddenPlacement == currentPlacement;
        }

        /// <summary>
        /// Clears only the latch; a running blink can still hide its placement.
        /// </summary>
        internal void ClearVanishMeshLatch()
        {
            _hasHiddenPlacement = false;
        }

        /// <summary>
        /// Always false without a BoiledOneAI. It switches off colour loss and proximity danger
        /// while the current placement is hidden.
        /// </summary>
        private bool IsVanishHidingCurrentPlacement()
        {
            return _ai != null && VanishHidesMeshFor(_ai.CurrentPlacement);
        }

        /// <summary>
        /// Restarting resets the start time, so a second horn restarts the dim curve from zero.
        /// </summary>
        private void StartDim()
        {
            _dimRunning = true;
            _dimStart = Time.time;
            EnsureOverlay();
        }

        /// <summary>
        /// Start methods only record state and make sure the overlay exists; UpdateOverlay and
        /// UpdateNightmareVision draw from that state.
        /// </summary>
        private void StartNightmareVision(int faceFrameOffset)
        {
            _flashRunning = true;
            _flashStart = Time.time;
            _faceFrameOffset = faceFrameOffset;
            _shownFaceFrame = -1;
            EnsureOverlay();
        }

        private void StartReckoningFlash()
        {
            _reckoningRunning = true;
            _reckoningStart = Time.time;
            EnsureOverlay();
        }

        private void EndReckoningFlash()
        {
            _reckoningRunning = false;
        }

        /// <summary>
        /// Resetting _shownVanishSlot makes the first glitch slot assign its texture, even if it
        /// matches the previous blink's slot.
        /// </summary>
        private void StartVanishBlink(ushort placement, int seed)
        {
            _vanishRunning = true;
            _vanishStart = Time.time;
            _vanishPlacement = placement;
            _vanishSeed = seed;
            _shownVanishSlot = -1;
            EnsureOverlay();
        }

        /// <summary>
        /// With keepMeshLatch true, the blink's placement is latched, but only while a blink is
        /// running. With false, any latch is cleared even if no blink is running. Audio is stopped
        /// only when a blink was actually running.
        /// </summary>
        private void EndVanishBlink(bool keepMeshLatch)
        {
            if (keepMeshLatch && _vanishRunning)
            {
                _hasHiddenPlacement = true;
                _hiddenPlacement = _vanishPlacement;
            }
            else if (!keepMeshLatch)
            {
                _hasHiddenPlacement = false;
            }

            if (!_vanishRunning)
            {
                return;
            }

            _vanishRunning = false;
            _shownVanishSlot = -1;
            if (_vanishSource != null && _vanishSource.isPlaying)
            {
                _vanishSource.Stop();
            }
        }

        /// <summary>
        /// Returns early when no flash runs, so repeated calls from Update do nothing. Otherwise it
        /// zeros the volume and destroys the light straight away, without waiting for
        /// UpdateNightmareVision.
        /// </summary>
        private void EndFlash()
        {
            if (!_flashRunning)
            {
                return;
            }

            _flashRunning = false;
            _shownFaceFrame = -1;
            ZeroNightmareVolume();
            DestroyNightmareLight();

            // A still-ringing scream is stopped with the flash rather than fading.
            if (_screamSource != null)
            {
                _screamSource.Stop();
            }
        }

        /// <summary>
        /// Advances each overlay timer and colours its layer, then toggles every layer and the root
        /// by whether they have something to show. Timers run and expire even with no overlay; only
        /// colouring and showing need the images. A layer's colour is written only when its alpha
        /// is positive, and a layer with zero alpha is hidden instead.
        /// </summary>
        private void UpdateOverlay()
        {
            if (_dimRunning)
            {
                float elapsed = Time.time - _dimStart;
                // The dim ends once DimSeconds have passed, and its layer is hidden further down
                // in the same call.
                if (elapsed >= BoiledOneScreenCurves.DimSeconds)
                {
                    _dimRunning = false;
                }
                else if (_dimImage != null)
                {
                    _dimImage.color = new Color(0f, 0f, 0f, BoiledOneScreenCurves.DimAlpha(elapsed));
                }
            }

            float proximityEdgeAlpha = 0f;
            float proximityGhostAlpha = 0f;
            bool proximityGhostShown = false;

            // The proximity layers stay away while the nightmare flash or the vanish blink runs.
            if (_proximityDangerStrength > 0f && !_flashRunning && !_vanishRunning)
            {
                // The overlay is built here too because proximity danger has no start method of
                // its own.
                EnsureOverlay();

                proximityEdgeAlpha = BoiledOneScreenCurves.ProximityEdgeFlickerAlpha(
                    _proximityDangerStrength, Time.time);
                if (_proximityEdgeImage != null && proximityEdgeAlpha > 0f)
                {
                    _proximityEdgeImage.color = new Color(0.28f, 0.01f, 0.01f, proximityEdgeAlpha);
                }

                proximityGhostAlpha = BoiledOneScreenCurves.ProximityGhostFlickerAlpha(
                    _proximityDangerStrength, Time.time);
                if (proximityGhostAlpha > 0f && _proximityGhostImage != null)
                {
                    // Frames cycle at 18 per second; at Time.time 10.5 the index is 189 modulo
                    // SilhouetteFrameCount.
                    int frame = (int)(Time.time * 18f) % BoiledOneScreenAssets.SilhouetteFrameCount;
                    Texture2D ghostFrame = BoiledOneScreenAssets.StaticSilhouetteFrames[frame];
                    if (ghostFrame != null)
                    {
                        // The texture is assigned only when the frame changes. The colour is
                        // written every frame because the flicker alpha changes.
                        if (frame != _shownProximityGhostFrame)
                        {
                            _shownProximityGhostFrame = frame;
                            _proximityGhostImage.texture = ghostFrame;
                        }

                        _proximityGhostImage.color = new Color(0.95f, 0.18f, 0.14f, proximityGhostAlpha);
                        proximityGhostShown = true;
                    }
                }
            }

            float strobeAlpha = 0f;
            float faceAlpha = 0f;
            bool faceShown = false;

            if (_flashRunning)
            {
                float elapsed = Time.time - _flashStart;
                // The flash ends itself once its curve reports it inactive, and EndFlash also
                // zeros the nightmare volume.
                if (!BoiledOneScreenCurves.NightmareActive(elapsed))
                {
                    EndFlash();
                }
                else
                {
                    // Strobe alpha, face alpha and face frame all come from the seconds since
                    // _flashStart; the face index also adds this flash's random offset.
                    strobeAlpha = BoiledOneScreenCurves.NightmareStrobeBlackAlpha(elapsed);
                    if (_strobeImage != null && strobeAlpha > 0f)
                    {
                        _strobeImage.color = new Color(0f, 0f, 0f, strobeAlpha);
                    }

                    faceAlpha = BoiledOneScreenCurves.NightmareFaceFlickerAlpha(elapsed);
                    // A negative frame index means no face at this moment, and the layer stays
                    // hidden.
                    int frame = BoiledOneScreenCurves.NightmareFaceFrameIndex(elapsed, _faceFrameOffset);
                    if (faceAlpha > 0f && frame >= 0 && _faceFlickerImage != null)
                    {
                        Texture2D faceFrame = BoiledOneScreenAssets.FaceFlickerFrames[frame];
                        if (faceFrame != null)
                        {
                            if (frame != _shownFaceFrame)
                            {
                                _shownFaceFrame = frame;
                                _faceFlickerImage.texture = faceFrame;
                            }

                            _faceFlickerImage.color = new Color(1f, 0.85f, 0.85f, faceAlpha);
                            faceShown = true;
                        }
                    }
                }
            }

            float reckoningAlpha = 0f;
            if (_reckoningRunning)
            {
                reckoningAlpha = BoiledOneScreenCurves.ReckoningFlashAlpha(Time.time - _reckoningStart);
                // The reckoning flash stops once its alpha curve reaches zero.
                if (reckoningAlpha <= 0f)
                {
                    _reckoningRunning = false;
                }
                else if (_reckoningFlashImage != null)
                {
                    _reckoningFlashImage.color = new Color(0.16f, 0.01f, 0.01f, reckoningAlpha);
                }
            }

            float backdropAlpha = 0f;
            float glitchAlpha = 0f;
            bool glitchShown = false;

            if (_vanishRunning)
            {
                float elapsed = Time.time - _vanishStart;
                // Once the curve says to hide, the placement is latched. RefreshPresentation is
                // called only when the latch actually changes, not every frame.
                if (BoiledOneScreenCurves.VanishShouldHideMesh(elapsed))
                {
                    bool changed = !_hasHiddenPlacement || _hiddenPlacement != _vanishPlacement;
                    _hasHiddenPlacement = true;
                    _hiddenPlacement = _vanishPlacement;
                    if (changed && _ai != null)
                    {
                        _ai.RefreshPresentation();
                    }
                }

                if (!BoiledOneScreenCurves.VanishBlinkActive(elapsed))
                {
                    // Keep the mesh latch so the old placement cannot flash back.
                    EndVanishBlink(true);
                }
                else
                {
                    backdropAlpha = BoiledOneScreenCurves.VanishBackdropAlpha(elapsed);
                    if (_vanishBackdropImage != null && backdropAlpha > 0f)
                    {
                        _vanishBackdropImage.color = new Color(0.1f, 0f, 0f, backdropAlpha);
                    }

                    // Slot and seed together pick the glitch frame; a negative slot shows no
                    // glitch.
                    int slot = BoiledOneScreenCurves.VanishGlitchFrameSlot(elapsed);
                    glitchAlpha = BoiledOneScreenCurves.VanishGlitchAlpha(elapsed);
                    if (slot >= 0 && glitchAlpha > 0f && _vanishGlitchImage != null)
                    {
                        Texture2D glitchFrame = BoiledOneScreenAssets.VanishFrame(slot, _vanishSeed);
                        if (glitchFrame != null)
                        {
                            if (slot != _shownVanishSlot)
                            {
                                _shownVanishSlot = slot;
                                _vanishGlitchImage.texture = glitchFrame;
                            }

                            _vanishGlitchImage.color = new Color(1f, 0.28f, 0.24f, glitchAlpha);
                            glitchShown = true;
                        }
                    }
                }
            }

            // Without an overlay the timers above still run and expire, but nothing is drawn.
            if (_overlayRoot == null)
            {
                return;
            }

            // Each shown flag combines a positive alpha with, where there is one, the effect's
            // running state after the updates above.
            bool proximityEdgeShown = proximityEdgeAlpha > 0f;
            bool strobeShown = _flashRunning && strobeAlpha > 0f;
            bool reckoningShown = _reckoningRunning && reckoningAlpha > 0f;
            bool backdropShown = _vanishRunning && backdropAlpha > 0f;

            Show(_dimImage, _dimRunning);
            Show(_proximityEdgeImage, proximityEdgeShown);
            Show(_proximityGhostImage, proximityGhostShown);
            Show(_strobeImage, strobeShown);
            Show(_faceFlickerImage, faceShown);
            Show(_reckoningFlashImage, reckoningShown);
            Show(_vanishBackdropImage, backdropShown);
            Show(_vanishGlitchImage, glitchShown);

            bool shown = _dimRunning || proximityEdgeShown || proximityGhostShown || strobeShown
                         || faceShown || reckoningShown || backdropShown || glitchShown;

            // The root is only toggled, and moved to the top again whenever it is shown.
            if (_overlayRoot.activeSelf != shown)
            {
                _overlayRoot.SetActive(shown);
                if (shown)
                {
                    _overlayRoot.transform.SetAsLastSibling();
                }
            }
        }

        /// <summary>
        /// SetActive is called only on a change, so layers whose state is unchanged cost nothing.
        /// </summary>
        private static void Show(UnityEngine.UI.Graphic graphic, bool show)
        {
            if (graphic != null && graphic.gameObject.activeSelf != show)
            {
                graphic.gameObject.SetActive(show);
            }
        }

        /// <summary>
        /// Built once under the canvas of HUDManager's player screen picture. With no HUD, picture
        /// or canvas it returns without an overlay, and the next call tries again. Layers are added
        /// in drawing order, dim at the back and vanish glitch in front, since later siblings draw
        /// on top. All start clear and inactive until UpdateOverlay shows them.
        /// </summary>
        private void EnsureOverlay()
        {
            if (_overlayRoot != null)
            {
                return;
            }

            HUDManager hud = HUDManager.Instance;
            UnityEngine.UI.RawImage screenPicture = hud != null ? hud.playerScreenTexture : null;
            Canvas pictureCanvas = screenPicture != null ? screenPicture.canvas : null;
            if (pictureCanvas == null)
            {
                return;
            }

            try
            {
                _overlayRoot = new GameObject("BoiledOneScreen", typeof(RectTransform));
                RectTransform rootRect = (RectTransform)_overlayRoot.transform;
                rootRect.SetParent(pictureCanvas.transform, false);
                Stretch(rootRect);

                // Above the picture on the same canvas.
                rootRect.SetAsLastSibling();

                _dimImage = AddLayer<UnityEngine.UI.Image>(rootRect, "Dim");
                _dimImage.color = Color.clear;
                _proximityEdgeImage = AddLayer<UnityEngine.UI.Image>(rootRect, "ProximityEdge");
                _proximityEdgeImage.color = Color.clear;
                _proximityGhostImage = AddLayer<UnityEngine.UI.RawImage>(rootRect, "ProximityGhost");
                _proximityGhostImage.uvRect = new Rect(0f, 0f, 0.9987805f, 1f);
                _proximityGhostImage.color = Color.clear;
                _strobeImage = AddLayer<UnityEngine.UI.Image>(rootRect, "NightmareStrobe");
                _strobeImage.color = Color.clear;
                _faceFlickerImage = AddLayer<UnityEngine.UI.RawImage>(rootRect, "NightmareFaceFlicker");
                _faceFlickerImage.uvRect = new Rect(0f, 0f, 0.9987805f, 1f);
                _faceFlickerImage.color = Color.clear;
                _reckoningFlashImage = AddLayer<UnityEngine.UI.Image>(rootRect, "ReckoningFlash");
                _reckoningFlashImage.color = Color.clear;
                _vanishBackdropImage = AddLayer<UnityEngine.UI.Image>(rootRect, "VanishBackdrop");
                _vanishBackdropImage.color = Color.clear;
                _vanishGlitchImage = AddLayer<UnityEngine.UI.RawImage>(rootRect, "VanishGlitch");
                _vanishGlitchImage.uvRect = new Rect(0f, 0f, 0.9987805f, 1f);
                _vanishGlitchImage.color = Color.clear;

                _dimImage.gameObject.SetActive(false);
                _proximityEdgeImage.gameObject.SetActive(false);
                _proximityGhostImage.gameObject.SetActive(false);
                _strobeImage.gameObject.SetActive(false);
                _faceFlickerImage.gameObject.SetActive(false);
                _reckoningFlashImage.gameObject.SetActive(false);
                _vanishBackdropImage.gameObject.SetActive(false);
                _vanishGlitchImage.gameObject.SetActive(false);
                _overlayRoot.SetActive(false);
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning(
                    "The Boiled One screen overlay could not be created; no dim, vanish or nightmare strobe this time: "
                    + error.Message);

                // A partial overlay is destroyed, which also ends any running dim, flash and
                // blink.
                DestroyOverlay();
            }
        }

        /// <summary>
        /// Creates a full-size child graphic that does not catch pointer raycasts.
        /// </summary>
        internal static T AddLayer<T>(RectTransform parent, string name) where T : UnityEngine.UI.Graphic
        {
            GameObject host = new GameObject(name, typeof(RectTransform));
            RectTransform rect = (RectTransform)host.transform;
            rect.SetParent(parent, false);
            Stretch(rect);

            T graphic = host.AddComponent<T>();
            graphic.raycastTarget = false;
            return graphic;
        }

        /// <summary>
        /// Anchors to the parent's corners with zero offsets and unit scale, so the rect exactly
        /// matches its parent.
        /// </summary>
        internal static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.localScale = Vector3.one;
        }

        private void DestroyOverlay()
        {
            // A destroyed overlay must not outlive its visibility effect and leave the stalker
            // looking vanished forever.
            _dimRunning = false;
            // Overlay-driven state is reset along with the objects, so no timer keeps running for
            // layers that no longer exist. EndVanishBlink(false) also clears the mesh latch.
            _proximityDangerStrength = 0f;
            _shownProximityGhostFrame = -1;
            EndReckoningFlash();
            EndVanishBlink(false);
            EndFlash();

            if (_overlayRoot != null)
            {
                Destroy(_overlayRoot);
            }

            _overlayRoot = null;
            _dimImage = null;
            _proximityEdgeImage = null;
            _proximityGhostImage = null;
            _strobeImage = null;
            _faceFlickerImage = null;
            _reckoningFlashImage = null;
            _vanishBackdropImage = null;
            _vanishGlitchImage = null;
        }

        // The screen picture is copied into an accumulation texture, later frames are blended into
        // it at 4%, and it is shown just above the picture with a fading opacity.
        private void StartSmear()
        {
            // A new whisper while a smear exists only restarts the fade timer and keeps the
            // accumulated image.
            _smearStart = Time.time;
            if (_smearAccumulation != null)
            {
                _smearRunning = true;
                return;
            }

            HUDManager hud = HUDManager.Instance;
            UnityEngine.UI.RawImage screenPicture = hud != null ? hud.playerScreenTexture : null;
            RenderTexture source = screenPicture != null ? screenPicture.texture as RenderTexture : null;
            // The smear needs the picture to be backed by a RenderTexture and to have a parent to
            // sit in. Otherwise there is no smear, and the next try is at the next whisper.
            if (source == null || screenPicture.rectTransform.parent == null)
            {
                return;
            }

            try
            {
                // Both textures copy the picture's format and size, but with no depth and no MSAA,
                // giving single-sample colour targets for Blit.
                RenderTextureDescriptor descriptor = source.descriptor;
                descriptor.depthBufferBits = 0;
                descriptor.msaaSamples = 1;
                descriptor.bindMS = false;

                _smearAccumulation = new RenderTexture(descriptor)
                {
                    name = "BoiledOneSmear"
                };
                _smearAccumulation.Create();

                _smearScratch = new RenderTexture(descriptor)
                {
                    name = "BoiledOneSmearScratch"
                };
                _smearScratch.Create();

                Shader uiShader = Shader.Find("UI/Default");
                if (uiShader == null)
                {
                    throw new InvalidOperationException("the UI/Default shader was not found");
                }

                _smearOpaqueMaterial = new Material(uiShader)
                {
                    color = Color.white
                };
                // This material adds 1 to the sampled alpha and writes only the alpha channel, so
                // the second blit in CopyOpaque makes the copy fully opaque without touching
                // colour.
                _smearOpaqueMaterial.SetVector("_TextureSampleAdd", new Vector4(0f, 0f, 0f, 1f));
                _smearOpaqueMaterial.SetFloat("_ColorMask", (float)UnityEngine.Rendering.ColorWriteMask.Alpha);

                // Writes red, green and blue only (mask 14 = 8 + 4 + 2), so the accumulation stays
                // opaque. Blending by source alpha, each pass weights the new frame 0.04 and the
                // old image 0.96. After 37 blends, about one second, a frame's share falls to
                // 0.96^37, about 22%.
                _smearBlendMaterial = new Material(uiShader)
                {
                    // Each new frame blends in at 4%.
                    color = new Color(1f, 1f, 1f, 0.04f)
                };
                _smearBlendMaterial.SetVector("_TextureSampleAdd", Vector4.zero);
                _smearBlendMaterial.SetFloat("_ColorMask", 14f);

                // The accumulation starts as an opaque copy of the current frame, so the first
                // blends fade from it.
                CopyOpaque(source, _smearAccumulation);

                _smearObject = new GameObject("BoiledOneSmear", typeof(RectTransform));
                RectTransform smearRect = (RectTransform)_smearObject.transform;
                RectTransform pictureRect = screenPicture.rectTransform;
                smearRect.SetParent(pictureRect.parent, false);
                // Inserted right after the picture in the same parent, so it draws just above it.
                // It copies the picture's anchors, pivot, offsets, rotation and scale to cover the
                // same area.
                smearRect.SetSiblingIndex(pictureRect.GetSiblingIndex() + 1);
                smearRect.anchorMin = pictureRect.anchorMin;
                smearRect.anchorMax = pictureRect.anchorMax;
                smearRect.pivot = pictureRect.pivot;
                smearRect.offsetMin = pictureRect.offsetMin;
                smearRect.offsetMax = pictureRect.offsetMax;
                smearRect.localRotation = pictureRect.localRotation;
                smearRect.localScale = pictureRect.localScale;

                _smearImage = _smearObject.AddComponent<UnityEngine.UI.RawImage>();
                _smearImage.raycastTarget = false;
                _smearImage.texture = _smearAccumulation;
                // Uses the picture's uvRect and starts transparent; UpdateSmear sets its opacity.
                _smearImage.uvRect = screenPicture.uvRect;
                _smearImage.color = new Color(1f, 1f, 1f, 0f);

                _smearScreen = screenPicture;
                _nextSmearBlend = Time.time + 0.027f;
                _smearRunning = true;
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning(
                    "The Boiled One whisper smear could not be created; no smear this whisper: "
                    + error.Message);

                EndSmear();
            }
        }

        /// <summary>
        /// Ends the smear when its curve has run out (ignoring a zero at the very first instant),
        /// or when the image or screen picture is gone. Otherwise it blends at most once per call,
        /// about every 0.027 s, and sets the opacity to 60% of the curve, so a SmearAmount of 0.5
        /// gives alpha 0.3.
        /// </summary>
        private void UpdateSmear()
        {
            if (!_smearRunning)
            {
                return;
            }

            float elapsed = Time.time - _smearStart;
            float intensity = BoiledOneScreenCurves.SmearAmount(elapsed);
            // && binds tighter than ||, so the elapsed check applies only to the intensity test.
            if (intensity <= 0f && elapsed > 0f
                || _smearImage == null
                || _smearScreen == null)
            {
                EndSmear();
                return;
            }

            if (Time.time >= _nextSmearBlend)
            {
                _nextSmearBlend = Time.time + 0.027f;
                Texture currentScreen = _smearScreen.texture;
                if (currentScreen != null)
                {
                    // The frame is made opaque in the scratch texture first, then blended over the
                    // accumulation.
                    CopyOpaque(currentScreen, _smearScratch);
                    Graphics.Blit(_smearScratch, _smearAccumulation, _smearBlendMaterial);
                }
            }

            _smearImage.color = new Color(1f, 1f, 1f, intensity * 0.6f);
        }

        /// <summary>
        /// A plain copy first for colour, then the alpha-only pass; _smearOpaqueMaterial must
        /// already exist when this is called.
        /// </summary>
        private void CopyOpaque(Texture source, RenderTexture target)
        {
            Graphics.Blit(source, target);
            Graphics.Blit(source, target, _smearOpaqueMaterial);
        }

        /// <summary>
        /// Also runs on a partly built smear: each object is checked before destruction and every
        /// field is nulled, so StartSmear builds afresh next time.
        /// </summary>
        private void EndSmear()
        {
            _smearRunning = false;
            if (_smearObject != null)
            {
                Destroy(_smearObject);
            }

            if (_smearOpaqueMaterial != null)
            {
                Destroy(_smearOpaqueMaterial);
            }

            if (_smearBlendMaterial != null)
            {
                Destroy(_smearBlendMaterial);
            }

            DestroyTexture(_smearAccumulation);
            DestroyTexture(_smearScratch);

            _smearScreen = null;
            _smearObject = null;
            _smearImage = null;
            _smearOpaqueMaterial = null;
            _smearBlendMaterial = null;
            _smearAccumulation = null;
            _smearScratch = null;
        }

        private static void DestroyTexture(RenderTexture texture)
        {
            if (texture == null)
            {
                return;
            }

            // Release frees the texture's GPU memory at once, and Destroy then removes the object
            // itself.
            texture.Release();
            Destroy(texture);
        }
    }
}
