/*
 * Turns burst and guilt messages into effects seen and heard only on this machine. Bursts give
 * camera shake, pooled point lights and glow sprites. Guilt gives heartbeat, whisper, tension and
 * ring sounds, raised fear, and a screen overlay built from a post-processing volume and UI
 * layers. Get creates the single shared runner on demand and enables it. Update advances guilt and
 * then bursts, and disables the runner once nothing is active; OnDisable then destroys the lights,
 * audio and screen objects, so the next enable starts from scratch. LateUpdate draws the glow
 * sprites, and the AnklagerPresentation helpers compute every value applied here.
 */
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Buffers.Binary;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Random = UnityEngine.Random;

namespace AlsaTix
{
    /// <summary>
    /// Get keeps one shared instance in _instance on a hidden object that survives scene loads;
    /// that object also parents the lights, audio and volume.
    /// </summary>
    internal sealed class AnklagerEffectsRunner : MonoBehaviour
    {
        /// <summary>
        /// When all 16 slots are full, ReceiveBurst drops the oldest burst. Only four bursts at a
        /// time can hold a light; the rest still draw their sprites.
        /// </summary>
        const int MaxBursts = 16;
        const int MaxBurstLights = 4;
        /// <summary>
        /// Live bursts sit packed in slots 0 to _burstCount-1, oldest first, because RemoveBurst
        /// shifts later entries down.
        /// </summary>
        readonly Burst[] _bursts = new Burst[MaxBursts];
        int _burstCount;

        /// <summary>
        /// Light holds a slot index into the light pool, or -1 when the burst is unlit. Start is
        /// the Time.time at arrival, and progress is derived from the time elapsed since then.
        /// </summary>
        struct Burst
        {
            internal AnklagerBurst Kind;
            internal Vector3 Position;
            internal float Scale;
            internal float Start;
            internal int Light;
        }

        /// <summary>
        /// The four arrays below run in parallel, indexed by light slot. TakeLight creates each
        /// slot's objects on first use, and they are kept disabled for reuse until ClearBursts
        /// destroys them.
        /// </summary>
        readonly GameObject[] _lightObjects = new GameObject[MaxBurstLights];
        readonly Light[] _lights = new Light[MaxBurstLights];
        readonly HDAdditionalLightData[] _lightData = new HDAdditionalLightData[MaxBurstLights];
        /// <summary>
        /// True while a burst owns the slot; ReleaseLight clears it.
        /// </summary>
        readonly bool[] _lightTaken = new bool[MaxBurstLights];

        static AnklagerEffectsRunner _instance;
        /// <summary>
        /// A time far in the past that marks "no guilt message yet"; ClearGuilt restores the same
        /// value.
        /// </summary>
        float _lastMessage = -100f;
        /// <summary>
        /// These three targets come straight from the latest ReceiveGuilt; _intensity and
        /// _judgement ease toward them each frame in UpdateGuilt.
        /// </summary>
        float _targetIntensity;
        float _targetJudgement;
        bool _paralysed;
        float _intensity;
        float _judgement;
        /// <summary>
        /// _flash builds up in ReceiveFlash and decays each frame; _beat jumps to 1 on each
        /// heartbeat and decays, driving the screen pulse.
        /// </summary>
        float _flash;
        float _beat;
        float _nextBeat;
        float _nextWhisper;
        bool _tensionOn;
        float _tensionVolume;

        GameObject _audioHost;
        AudioSource _heartbeatSource;
        AudioSource _whisperSource;
        AudioSource _tensionSource;
        AudioSource _ringSource;
        /// <summary>
        /// True only once ConfigureSpatial has succeeded for all four sources; until then
        /// EnsureAudio retries on every call.
        /// </summary>
        bool _audioRouted;

        /// <summary>
        /// Static, so the texture is loaded once for every runner. _vignetteLoaded stops a failed
        /// load from being tried again.
        /// </summary>
        static Texture2D _vignetteTexture;
        static bool _vignetteLoaded;
        GameObject _volumeHost;
        VolumeProfile _profile;
        ColorAdjustments _colour;
        LiftGammaGain _lift;
        Bloom _bloom;
        MotionBlur _blur;
        /// <summary>
        /// Set when CreateVolume throws, so it is not retried every frame; ClearGuilt resets it.
        /// _screenFailed works the same way for CreateScreen.
        /// </summary>
        bool _volumeFailed;

        GameObject _screenRoot;
        UnityEngine.UI.RawImage _gameView;
        AnklagerWarpImage _warp;
        UnityEngine.UI.RawImage _vignette;
        UnityEngine.UI.Image _white;
        bool _screenFailed;


        /// <summary>
        /// A full buffer first drops burst 0 (freeing its light), then the new burst is appended.
        /// With 16 stored, the old slots 1 to 15 move down to 0 to 14 and the new burst takes slot
        /// 15. Shake runs once, at arrival, not every frame.
        /// </summary>
        internal void ReceiveBurst(AnklagerBurst kind, Vector3 position, float scale)
        {
            if (_burstCount == MaxBursts)
            {
                RemoveBurst(0);
            }

            _bursts[_burstCount++] = new Burst
            {
                Kind = kind,
                Position = position,
                Scale = scale,
                Start = Time.time,
                Light = -1
            };
            Shake(kind, position, scale);
        }


        /// <summary>
        /// Only a local, living player is shaken. Amplitude depends on the kind, the scale, the
        /// player's distance from the burst and the configured BlastRange. VanillaShake maps that
        /// amplitude to one of the game's ScreenShakeType values, or to a negative number for no
        /// shake.
        /// </summary>
        static void Shake(AnklagerBurst kind, Vector3 position, float scale)
        {
            PlayerControllerB local = LocalLivingPlayer();
            HUDManager hud = HUDManager.Instance;
            if (local == null || hud == null)
            {
                return;
            }

            float amplitude = AnklagerPresentationBursts.ShakeAmplitude(
                kind, scale, Vector3.Distance(local.transform.position, position),
                Plugin.ModConfig.BlastRange.Value);
            int vanilla = AnklagerPresentationBursts.VanillaShake(amplitude);
            if (vanilla >= 0)
            {
                hud.ShakeCamera((ScreenShakeType)vanilla);
            }
        }


        /// <summary>
        /// Walks backwards so that removing a finished burst, which shifts later entries down,
        /// never skips one. With lights turned off in config, any held light is released. An unlit
        /// burst asks for a slot every frame, so it can pick up one freed by a burst that has
        /// ended.
        /// </summary>
        void UpdateBursts(float now)
        {
            if (_burstCount == 0)
            {
                return;
            }

            AnklagerConfig config = Plugin.ModConfig;
            bool lights = config.LightsEnabled.Value;
            float brightness = config.LightIntensity.Value;
            for (int index = _burstCount - 1; index >= 0; index--)
            {
                // Taken by ref so that setting Light is written back into the array.
                ref Burst burst = ref _bursts[index];
                float progress = AnklagerPresentationBursts.Progress(burst.Kind, now - burst.Start);
                if (progress >= 1f)
                {
                    RemoveBurst(index);
                    continue;
                }

                if (!lights)
                {
                    ReleaseLight(ref burst);
                    continue;
                }

                if (burst.Light < 0)
                {
                    burst.Light = TakeLight();
                }

                if (burst.Light >= 0)
                {
                    HDAdditionalLightData data = _lightData[burst.Light];
                    _lightObjects[burst.Light].transform.position = burst.Position;
                    // Brightness is scaled by the configured LightIntensity and converted to
                    // lumens before HDRP applies it.
                    data.SetIntensity(AnklagerPresentationGlow.Lumens(AnklagerPresentationBursts
                        .LightBrightness(burst.Kind, burst.Scale, progress, brightness)),
                        LightUnit.Lumen);
                    data.SetRange(AnklagerPresentationBursts.LightRadius(burst.Kind, burst.Scale, progress));
                }
            }
        }


        /// <summary>
        /// Runs from LateUpdate. The material is only looked up when there are bursts, and nothing
        /// is drawn while it is null. Sprite size also follows the creature's BodyScale. Any burst
        /// whose progress has reached 1 is skipped, since only UpdateBursts removes bursts.
        /// </summary>
        void DrawBursts(float now)
        {
            Material material = _burstCount == 0 ? null : AnklagerGlowSprite.Glow;
            if (material == null)
            {
                return;
            }

            float bodyScale = AnklagerCreatureView.BodyScale;
            for (int index = 0; index < _burstCount; index++)
            {
                Burst burst = _bursts[index];
                float progress = AnklagerPresentationBursts.Progress(burst.Kind, now - burst.Start);
                if (progress >= 1f)
                {
                    continue;
                }

                AnklagerGlowSprite.Draw(material, burst.Position,
                    AnklagerPresentationBursts.SpriteSide(burst.Kind, burst.Scale, progress, bodyScale),
                    AnklagerPresentationBursts.SpriteColour,
                    AnklagerPresentationBursts.SpriteAlpha(progress));
            }
        }


        /// <summary>
        /// Frees the light before shifting. For example, removing slot 0 from three bursts moves
        /// slots 1 and 2 to 0 and 1 and leaves a count of 2. The stale copy left in the old last
        /// slot lies outside the count and is overwritten later.
        /// </summary>
        void RemoveBurst(int index)
        {
            ReleaseLight(ref _bursts[index]);
            _burstCount--;
            for (int at = index; at < _burstCount; at++)
            {
                _bursts[at] = _bursts[at + 1];
            }
        }


        /// <summary>
        /// Hands out the first free slot and creates its light on first use. Returns -1 when all
        /// four slots are taken, and the burst stays unlit.
        /// </summary>
        int TakeLight()
        {
            for (int index = 0; index < MaxBurstLights; index++)
            {
                if (!_lightTaken[index])
                {
                    if (_lightObjects[index] == null)
                    {
                        CreateLight(index);
                    }

                    _lightTaken[index] = true;
                    _lights[index].enabled = true;
                    return index;
                }
            }

            return -1;
        }


        /// <summary>
        /// Clears the burst's index through the ref, so a second call does nothing. The null check
        /// covers a slot whose light objects are gone.
        /// </summary>
        void ReleaseLight(ref Burst burst)
        {
            if (burst.Light < 0)
            {
                return;
            }

            _lightTaken[burst.Light] = false;
            if (_lights[burst.Light] != null)
            {
                _lights[burst.Light].enabled = false;
            }

            burst.Light = -1;
        }


        /// <summary>
        /// The light is made a child of the runner so it lives under the persistent host. Shadows
        /// are off on both the Light and its HDRP data, and the light starts disabled until
        /// TakeLight switches it on.
        /// </summary>
        void CreateLight(int index)
        {
            GameObject host = new GameObject("AnklagerBurstLight");
            host.transform.SetParent(transform, false);
            Color colour = new Color(AnklagerPresentationBursts.LightColour[0],
                AnklagerPresentationBursts.LightColour[1], AnklagerPresentationBursts.LightColour[2]);
            Light light = host.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = colour;
            light.shadows = LightShadows.None;
            light.enabled = false;
            HDAdditionalLightData data = host.AddComponent<HDAdditionalLightData>();
            data.SetColor(colour);
            data.EnableShadows(false);
            _lightObjects[index] = host;
            _lights[index] = light;
            _lightData[index] = data;
        }


        /// <summary>
        /// Unlike ReleaseLight, this destroys the pooled lights outright, so the next TakeLight
        /// builds them again.
        /// </summary>
        void ClearBursts()
        {
            _burstCount = 0;
            for (int index = 0; index < MaxBurstLights; index++)
            {
                if (_lightObjects[index] != null)
                {
                    Destroy(_lightObjects[index]);
                }

                _lightObjects[index] = null;
                _lights[index] = null;
                _lightData[index] = null;
                _lightTaken[index] = false;
            }
        }

        /// <summary>
        /// The host is hidden, not saved, and kept across scene loads. Enabling on every call wakes
        /// a runner that Update or ResetAll had disabled.
        /// </summary>
        internal static AnklagerEffectsRunner Get()
        {
            if (_instance == null)
            {
                GameObject host = new GameObject("AnklagerEffects") { hideFlags = HideFlags.HideAndDontSave };
                DontDestroyOnLoad(host);
                _instance = host.AddComponent<AnklagerEffectsRunner>();
            }

            _instance.enabled = true;
            return _instance;
        }

        /// <summary>
        /// When no enabled runner exists, a zero intensity is passed in place of the smoothed
        /// value.
        /// </summary>
        internal static float LocalIntensity => AnklagerPresentationGuilt.LocalIntensity(
            LocalLivingPlayer() != null,
            _instance != null && _instance.enabled,
            _instance != null && _instance.enabled ? _instance._intensity : 0f);

        /// <summary>
        /// Disabling fires OnDisable, which clears all guilt and burst state; the runner object
        /// itself is kept for the next Get.
        /// </summary>
        internal static void ResetAll()
        {
            if (_instance != null)
            {
                _instance.enabled = false;
            }
        }

        /// <summary>
        /// Returns null when there is no network manager or local controller, or when the player is
        /// not controlled or is dead. Most effects check this before acting.
        /// </summary>
        static PlayerControllerB LocalLivingPlayer()
        {
            GameNetworkManager manager = GameNetworkManager.Instance;
            PlayerControllerB local = manager != null ? manager.localPlayerController : null;
            return local != null && local.isPlayerControlled && !local.isPlayerDead ? local : null;
        }


        /// <summary>
        /// Guilt runs before bursts. The runner switches itself off once guilt is idle and no
        /// bursts remain, which tears everything down through OnDisable. Exceptions are reported
        /// through AnklagerAI.Fault instead of propagating.
        /// </summary>
        void Update()
        {
            try
            {
                float now = Time.time;
                UpdateGuilt(Time.deltaTime, now);
                UpdateBursts(now);
                if (GuiltIdle() && _burstCount == 0)
                {
                    enabled = false;
                }
            }
            catch (Exception exception)
            {
                AnklagerAI.Fault("EffectsRunner.Update", exception);
            }
        }


        void LateUpdate()
        {
            try
            {
                DrawBursts(Time.time);
            }
            catch (Exception exception)
            {
                AnklagerAI.Fault("EffectsRunner.LateUpdate", exception);
            }
        }


        void OnDisable()
        {
            ClearGuilt();
            ClearBursts();
        }


        /// <summary>
        /// Clears the static reference only when it still points here, so a different live instance
        /// is never forgotten.
        /// </summary>
        void OnDestroy()
        {
            ClearGuilt();
            ClearBursts();
            if (_instance == this)
            {
                _instance = null;
            }
        }


        /// <summary>
        /// Only stores the targets; easing happens in UpdateGuilt. The timestamp feeds the silence
        /// check that zeroes the targets once messages stop.
        /// </summary>
        internal void ReceiveGuilt(in AnklagerGuiltState state)
        {
            _targetIntensity = state.Intensity;
            _targetJudgement = state.Judgement;
            _paralysed = state.Paralysed;
            _lastMessage = Time.time;
        }


        /// <summary>
        /// Ignored when there is no local living player. FlashAfter merges the new strength into
        /// the current flash. The ring sound plays only when RingPlays allows it, at a volume
        /// scaled by the configured effect strength, and audio objects are created only then.
        /// </summary>
        internal void ReceiveFlash(float strength, bool ring)
        {
            if (LocalLivingPlayer() == null)
            {
                return;
            }

            _flash = AnklagerPresentationGuilt.FlashAfter(_flash, strength);
            if (!AnklagerPresentationGuilt.RingPlays(ring, strength))
            {
                return;
            }

            EnsureAudio();
            PlayPrivate(_ringSource, AnklagerSound.FlashRing,
                AnklagerPresentationGuilt.RingVolume(strength, Plugin.ModConfig.GuiltEffectStrength.Value), 1f);
        }


        /// <summary>
        /// Without a local living player, everything is cleared each frame, including audio and
        /// screen objects. Stale messages or an empty AnklagerAI.Live zero the targets, and the
        /// smoothed values then fade toward zero instead of snapping. Config strength scales
        /// intensity and judgement for the effects, while the unscaled _intensity and _judgement
        /// still drive the tension target and its stop check.
        /// </summary>
        void UpdateGuilt(float dt, float now)
        {
            PlayerControllerB local = LocalLivingPlayer();
            if (local == null)
            {
                ClearGuilt();
                return;
            }

            if (now - _lastMessage > AnklagerPresentationGuilt.SilenceSeconds || AnklagerAI.Live.Count == 0)
            {
                _targetIntensity = 0f;
                _targetJudgement = 0f;
                _paralysed = false;
            }

            _intensity = AnklagerPresentationGuilt.SmoothIntensity(_intensity, _targetIntensity, dt);
            _judgement = AnklagerPresentationGuilt.SmoothJudgement(_judgement, _targetJudgement, dt);
            _flash = AnklagerPresentationGuilt.FlashDecay(_flash, dt);
            _beat = AnklagerPresentationGuilt.BeatDecay(_beat, dt);

            AnklagerConfig config = Plugin.ModConfig;
            float strength = config.GuiltEffectStrength.Value;
            float intensity = _intensity * strength;
            float judgement = _judgement * strength;

            // While the heartbeat is off, _nextBeat keeps being pushed HeartbeatPostponeSeconds
            // ahead. The first beat after it turns on therefore waits that long, and then beats
            // follow at HeartbeatInterval.
            if (AnklagerPresentationGuilt.HeartbeatOn(intensity, config.HeartbeatEnabled.Value))
            {
                if (now >= _nextBeat)
                {
                    _nextBeat = now + AnklagerPresentationGuilt.HeartbeatInterval(intensity);
                    _beat = 1f;
                    EnsureAudio();
                    PlayPrivate(_heartbeatSource, AnklagerSound.Heartbeat,
                        AnklagerPresentationGuilt.HeartbeatVolume(intensity),
                        AnklagerPresentationGuilt.HeartbeatPitch(intensity));
                }
            }
            else
            {
                _nextBeat = now + AnklagerPresentationGuilt.HeartbeatPostponeSeconds;
            }

            UpdateTension(intensity, dt);

            if (AnklagerPresentationGuilt.WhisperOn(intensity, config.WhispersEnabled.Value)
                && now >= _nextWhisper)
            {
                // Random.value makes the gap between whispers vary on top of its dependence on
                // intensity.
                _nextWhisper = now + AnklagerPresentationGuilt.WhisperDelay(Random.value, intensity);
                EnsureAudio();
                // Random.Range with ints excludes the upper bound, so this picks Whisper1 or one
                // of the next two sound values. The pitch range adds 1 to make its maximum
                // inclusive and is read in hundredths; for example, 90 and 110 would give pitches
                // from 0.90 to 1.10.
                AnklagerSound whisper = (AnklagerSound)(byte)((byte)AnklagerSound.Whisper1 + Random.Range(0, 3));
                PlayPrivate(_whisperSource, whisper,
                    AnklagerPresentationGuilt.WhisperVolume(intensity), Random.Range(AnklagerPresentationGuilt.WhisperPitchMin, AnklagerPresentationGuilt.WhisperPitchMax + 1) / 100f);
            }

            if (config.FearEnabled.Value)
            {
                RaiseFear(local, AnklagerPresentationGuilt.FearLevel(intensity));
            }

            // The pulse is _beat times intensity, so the screen pulse peaks on each heartbeat and
            // fades with BeatDecay.
            UpdateScreen(intensity, judgement, _beat * intensity, config.DistortionEnabled.Value);
        }


        /// <summary>
        /// When TensionOn holds, the loop starts (if it is off) and its volume eases toward its
        /// target over TensionRiseSeconds. When it no longer holds, the volume fades to 0 over
        /// TensionFallSeconds, and the loop stops only once the unscaled intensity drops below
        /// TensionStopBelow. Stopping returns early, so the volume is not written to a stopped
        /// source.
        /// </summary>
        void UpdateTension(float intensity, float dt)
        {
            if (AnklagerPresentationGuilt.TensionOn(intensity))
            {
                if (!_tensionOn)
                {
                    StartTension();
                }

                _tensionVolume = AnklagerPresentationGuilt.FadeStep(_tensionVolume,
                    AnklagerPresentationGuilt.TensionTarget(intensity, _judgement), AnklagerPresentationGuilt.TensionRiseSeconds, dt);
            }
            else if (_tensionOn)
            {
                _tensionVolume = AnklagerPresentationGuilt.FadeStep(_tensionVolume, 0f, AnklagerPresentationGuilt.TensionFallSeconds, dt);
                if (_intensity < AnklagerPresentationGuilt.TensionStopBelow)
                {
                    _tensionOn = false;
                    _tensionSource.Stop();
                    return;
                }
            }

            if (_tensionOn)
            {
                _tensionSource.volume = _tensionVolume;
            }
        }


        /// <summary>
        /// A missing clip leaves _tensionOn false, so UpdateTension tries again on the next frame.
        /// </summary>
        void StartTension()
        {
            AudioClip clip = AnklagerAssets.Clip(AnklagerSound.GuiltTension);
            if (clip == null)
            {
                return;
            }

            EnsureAudio();
            _tensionOn = true;
            _tensionVolume = AnklagerPresentationGuilt.TensionStartVolume;
            _tensionSource.clip = clip;
            _tensionSource.loop = true;
            _tensionSource.volume = _tensionVolume;
            _tensionSource.Play();
        }


        /// <summary>
        /// Only raises fear, and only when the round's current fearLevel is below the requested
        /// level; it never lowers fear.
        /// </summary>
        static void RaiseFear(PlayerControllerB local, float level)
        {
            StartOfRound round = StartOfRound.Instance;
            if (level > 0f && round != null && round.fearLevel < level)
            {
                local.JumpToFearLevel(level, adaptToCurrentRoomOdds: true);
            }
        }


        /// <summary>
        /// Every condition must hold, including that no private audio is still playing, so one-shot
        /// sounds finish before OnDisable destroys their host.
        /// </summary>
        bool GuiltIdle()
        {
            return !_tensionOn && _targetIntensity <= 0f && _targetJudgement <= 0f && !_paralysed
                && AnklagerPresentationGuilt.ScreenIdle(_intensity, _judgement, _flash)
                && !PrivateAudioPlaying();
        }

        /// <summary>
        /// Reading the four sources is safe once the host exists, because EnsureAudio creates all
        /// four together.
        /// </summary>
        bool PrivateAudioPlaying()
        {
            return _audioHost != null
                && (_heartbeatSource.isPlaying || _whisperSource.isPlaying
                    || _tensionSource.isPlaying || _ringSource.isPlaying);
        }

        /// <summary>
        /// Resets every guilt value and destroys the screen, volume and audio host. The failure
        /// flags are also reset, so a later activation tries to build the volume and screen again.
        /// </summary>
        void ClearGuilt()
        {
            _targetIntensity = 0f;
            _targetJudgement = 0f;
            _paralysed = false;
            _lastMessage = -100f;
            _intensity = 0f;
            _judgement = 0f;
            _flash = 0f;
            _beat = 0f;
            _nextBeat = 0f;
            _nextWhisper = 0f;
            _tensionOn = false;
            _tensionVolume = 0f;
            DestroyScreen();
            _volumeFailed = false;
            _screenFailed = false;
            if (_audioHost != null)
            {
                Destroy(_audioHost);
            }
            _audioHost = null;
            _heartbeatSource = null;
            _whisperSource = null;
            _tensionSource = null;
            _ringSource = null;
        }


        /// <summary>
        /// All four sources share one child object. The &amp;&amp; chain stops at the first
        /// ConfigureSpatial that fails, and the whole set is tried again on the next call.
        /// </summary>
        void EnsureAudio()
        {
            if (_audioHost == null)
            {
                _audioHost = new GameObject("AnklagerGuiltAudio");
                _audioHost.transform.SetParent(transform, false);
                _heartbeatSource = AddPrivateSource(_audioHost);
                _whisperSource = AddPrivateSource(_audioHost);
                _tensionSource = AddPrivateSource(_audioHost);
                _ringSource = AddPrivateSource(_audioHost);
                _audioRouted = false;
            }

            if (!_audioRouted)
            {
                _audioRouted = ObnoTec.Shared.CreatureAudioSetup.ConfigureSpatial(_heartbeatSource, false)
                    && ObnoTec.Shared.CreatureAudioSetup.ConfigureSpatial(_whisperSource, false)
                    && ObnoTec.Shared.CreatureAudioSetup.ConfigureSpatial(_tensionSource, false)
                    && ObnoTec.Shared.CreatureAudioSetup.ConfigureSpatial(_ringSource, false);
            }
        }


        /// <summary>
        /// Spatial blend 0 makes the source non-positional, and it bypasses reverb zones.
        /// </summary>
        static AudioSource AddPrivateSource(GameObject host)
        {
            AudioSource source = host.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 0f;
            source.bypassReverbZones = true;
            return source;
        }


        /// <summary>
        /// A missing clip is skipped without error. Pitch is set on the source itself before the
        /// one-shot plays.
        /// </summary>
        static void PlayPrivate(AudioSource source, AnklagerSound sound, float volume, float pitch)
        {
            AudioClip clip = AnklagerAssets.Clip(sound);
            if (clip == null)
            {
                return;
            }

            source.pitch = pitch;
            source.PlayOneShot(clip, volume);
        }


        /// <summary>
        /// An idle screen destroys the volume and images. Otherwise each is built once, lazily,
        /// unless its earlier attempt failed. Helper functions turn effect amounts into the units
        /// used by the Volume and the UI.
        /// </summary>
        void UpdateScreen(float intensity, float judgement, float pulse, bool distortion)
        {
            float flash = _flash;
            if (AnklagerPresentationGuilt.ScreenIdle(intensity, judgement, flash))
            {
                DestroyScreen();
                return;
            }

            if (_volumeHost == null && !_volumeFailed)
            {
                CreateVolume();
            }

            if (_volumeHost != null)
            {
                // The vignette below uses the raw _beat, while these volume values use the pulse
                // passed in.
                _colour.postExposure.value = AnklagerPresentationGuilt
                    .PostExposure(AnklagerPresentationGuilt.Brightness(intensity, pulse, judgement, flash));
                _colour.contrast.value = AnklagerPresentationGuilt
                    .ContrastPercent(AnklagerPresentationGuilt.Contrast(intensity, judgement));
                _colour.saturation.value = AnklagerPresentationGuilt
                    .SaturationPercent(AnklagerPresentationGuilt.Saturation(intensity, judgement, flash));
                AnklagerPresentationGuilt.Lift(
                    AnklagerPresentationGuilt.ColourAddRed(pulse),
                    AnklagerPresentationGuilt.ColourAddBlue(intensity),
                    out float liftRed, out float liftGreen, out float liftBlue, out float liftLuma);
                _lift.lift.value = new Vector4(liftRed, liftGreen, liftBlue, liftLuma);
                _bloom.active = AnklagerPresentationGuilt.BloomOn(flash, judgement);
                _bloom.intensity.value = AnklagerPresentationGuilt.BloomIntensity(
                    AnklagerPresentationGuilt.BloomMultiply(flash, judgement));
                _blur.active = AnklagerPresentationGuilt.MotionBlurOn(intensity, distortion);
                _blur.intensity.value = AnklagerPresentationGuilt
                    .MotionBlurIntensity(AnklagerPresentationGuilt.MotionBlurAmount(intensity));
            }

            if (_screenRoot == null && !_screenFailed)
            {
                CreateScreen();
            }

            if (_screenRoot == null)
            {
                return;
            }

            if (_vignette != null)
            {
                _vignette.color = new Color(1f, 1f, 1f, AnklagerPresentationGuilt.VignetteAlpha(intensity, _beat, judgement, _paralysed));
            }

            float alpha = AnklagerPresentationGuilt.WhiteAlpha(flash, judgement);
            _white.enabled = alpha > AnklagerPresentationGuilt.WhiteFloor;
            _white.color = new Color(AnklagerPresentationGuilt.WhiteColour[0],
                AnklagerPresentationGuilt.WhiteColour[1], AnklagerPresentationGuilt.WhiteColour[2], alpha);

            // Warp needs the normal texture loaded and a captured game view, as well as WarpOn
            // allowing it.
            bool warp = AnklagerPresentationGuilt.WarpOn(intensity, judgement, distortion)
                && AnklagerWarpImage.NormalLoaded() && _gameView != null;
            if (_warp.gameObject.activeSelf != warp)
            {
                _warp.gameObject.SetActive(warp);
            }

            if (warp)
            {
                _warp.Show(_gameView, AnklagerPresentationGuilt.Refraction(intensity, judgement, pulse), Time.time);
            }
        }


        /// <summary>
        /// The volume goes on the layer of the game's insanity filter, or layer 0 when that filter
        /// is absent. Its priority is set one above the highest HUD volume so its overrides win.
        /// Parameters start at neutral overrides, with bloom and blur inactive. If building fails,
        /// partly made objects are destroyed and the failure flag blocks any retry until
        /// ClearGuilt.
        /// </summary>
        void CreateVolume()
        {
            HUDManager hud = HUDManager.Instance;
            if (hud == null)
            {
                return;
            }

            try
            {
                _volumeHost = new GameObject("AnklagerGuiltVolume");
                _volumeHost.transform.SetParent(transform, false);
                _volumeHost.layer = hud.insanityScreenFilter != null
                    ? hud.insanityScreenFilter.gameObject.layer : 0;
                Volume volume = _volumeHost.AddComponent<Volume>();
                volume.isGlobal = true;
                volume.priority = HighestHudVolumePriority(hud) + 1f;
                volume.weight = 1f;
                _profile = ScriptableObject.CreateInstance<VolumeProfile>();
                volume.sharedProfile = _profile;

                _colour = _profile.Add<ColorAdjustments>();
                _colour.postExposure.Override(0f);
                _colour.contrast.Override(0f);
                _colour.saturation.Override(0f);
                _lift = _profile.Add<LiftGammaGain>();
                _lift.lift.Override(Vector4.zero);
                _bloom = _profile.Add<Bloom>();
                _bloom.threshold.Override(0.65f);
                _bloom.intensity.Override(0f);
                _bloom.active = false;
                _blur = _profile.Add<MotionBlur>();
                _blur.intensity.Override(0f);
                _blur.active = false;
            }
            catch (Exception exception)
            {
                Plugin.ErrorOnce("guilt-volume",
                    $"[ZENRIRIX Anklager] The guilt screen volume could not be made; no darkening, colour loss, bloom or blur: {exception.Message}");
                DestroyVolume();
                _volumeFailed = true;
            }
        }

        /// <summary>
        /// Takes the highest priority across seven HUD volumes, skipping nulls and starting at 0,
        /// so negative priorities are ignored. For example, priorities 1 and 3 plus a missing
        /// filter give 3, and the guilt volume then gets 4.
        /// </summary>
        static float HighestHudVolumePriority(HUDManager hud)
        {
            return Higher(Higher(Higher(Higher(Higher(Higher(Higher(0f,
                hud.playerGraphicsVolume), hud.drunknessFilter), hud.poisonFilter),
                hud.insanityScreenFilter), hud.flashbangScreenFilter), hud.CadaverBloomFilter),
                hud.underwaterScreenFilter);
        }

        static float Higher(float priority, Volume volume)
        {
            return volume != null && volume.priority > priority ? volume.priority : priority;
        }


        /// <summary>
        /// The overlay root is placed as the next sibling after the game's screen texture and
        /// copies its rect layout. It therefore draws over the same area as the game view, and
        /// above it.
        /// </summary>
        void CreateScreen()
        {
            HUDManager hud = HUDManager.Instance;
            UnityEngine.UI.RawImage view = hud != null ? hud.playerScreenTexture : null;
            if (view == null || view.rectTransform.parent == null)
            {
                return;
            }

            try
            {
                _gameView = view;
                _screenRoot = new GameObject("AnklagerGuiltScreen", typeof(RectTransform));
                RectTransform root = (RectTransform)_screenRoot.transform;
                RectTransform source = view.rectTransform;
                root.SetParent(source.parent, false);
                root.SetSiblingIndex(source.GetSiblingIndex() + 1);
                root.anchorMin = source.anchorMin;
                root.anchorMax = source.anchorMax;
                root.pivot = source.pivot;
                root.offsetMin = source.offsetMin;
                root.offsetMax = source.offsetMax;
                root.localRotation = source.localRotation;
                root.localScale = source.localScale;

                // Layers are added in the order warp, vignette, white; later siblings draw on top,
                // so the white-out covers the others. The vignette layer exists only when its
                // texture loaded.
                _warp = AddLayer<AnklagerWarpImage>(root, "Warp", 0f);
                _warp.gameObject.SetActive(false);
                if (!_vignetteLoaded)
                {
                    _vignetteLoaded = true;
                    _vignetteTexture = AnklagerAssets.Texture("vignette");
                }

                if (_vignetteTexture != null)
                {
                    _vignette = AddLayer<UnityEngine.UI.RawImage>(root, "Vignette", AnklagerPresentationGuilt.VignetteOverscan);
                    _vignette.texture = _vignetteTexture;
                    _vignette.color = Color.clear;
                }

                _white = AddLayer<UnityEngine.UI.Image>(root, "White", 0f);
                _white.color = Color.clear;
            }
            catch (Exception exception)
            {
                Plugin.ErrorOnce("guilt-screen",
                    $"[ZENRIRIX Anklager] The guilt screen images could not be made; no warp, dark edges or white-out: {exception.Message}");
                DestroyImages();
                _screenFailed = true;
            }
        }

        /// <summary>
        /// Anchors reach past the parent by the overscan fraction on every side. An overscan of 0.1
        /// gives anchors from -0.1 to 1.1, which is 120% of the parent's size. Raycasts are off so
        /// the overlays never catch UI input.
        /// </summary>
        static T AddLayer<T>(RectTransform parent, string name, float overscan)
            where T : UnityEngine.UI.Graphic
        {
            GameObject host = new GameObject(name, typeof(RectTransform));
            RectTransform rect = (RectTransform)host.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = new Vector2(-overscan, -overscan);
            rect.anchorMax = new Vector2(1f + overscan, 1f + overscan);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.localScale = Vector3.one;
            T graphic = host.AddComponent<T>();
            graphic.raycastTarget = false;
            return graphic;
        }

        void DestroyScreen()
        {
            DestroyVolume();
            DestroyImages();
        }

        /// <summary>
        /// The profile and its components were made as separate objects through CreateInstance and
        /// Add, so each is destroyed on its own, not only the host GameObject.
        /// </summary>
        void DestroyVolume()
        {
            if (_volumeHost != null)
            {
                Destroy(_volumeHost);
            }

            if (_colour != null)
            {
                Destroy(_colour);
            }

            if (_lift != null)
            {
                Destroy(_lift);
            }

            if (_bloom != null)
            {
                Destroy(_bloom);
            }

            if (_blur != null)
            {
                Destroy(_blur);
            }

            if (_profile != null)
            {
                Destroy(_profile);
            }

            _volumeHost = null;
            _profile = null;
            _colour = null;
            _lift = null;
            _bloom = null;
            _blur = null;
        }

        /// <summary>
        /// Destroying the root also removes its warp, vignette and white child layers; the game
        /// view reference is only dropped, not destroyed.
        /// </summary>
        void DestroyImages()
        {
            if (_screenRoot != null)
            {
                Destroy(_screenRoot);
            }

            _screenRoot = null;
            _gameView = null;
            _warp = null;
            _vignette = null;
            _white = null;
        }
    }
}
