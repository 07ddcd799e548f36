using System;
using UnityEngine;

namespace RalraTec
{
    /// <summary>
    /// The victim's own kill cues and fades, on the victim's client: the cue sounds of the kill
    /// clip, the fade from black (held 0.6 s, cleared over 1 s) and, for a proximity kill, the
    /// 0.18 s lunge flash (blood backdrop and three face frames) that runs into that fade. All
    /// timing comes from BoiledOneKillTimeline. The effects outlive a finished kill; only Clear
    /// (an aborted hold, a round reset) stops them.
    /// </summary>
    internal static class BoiledOneVictimEffects
    {
        /// <summary>The cue names the victim hold plays; each is a clip in the bundle's audio folder.</summary>
        internal static readonly string[] CueNames =
        {
            "down", "attack speak", "heartbeat", "finalattack", "scaryattacksound", "dead"
        };

        private static readonly Color BackdropColor = new Color(0.16f, 0.01f, 0.01f, 0f);

        private static GameObject _host;
        private static AudioSource _source;
        private static GameObject _overlayRoot;
        private static UnityEngine.UI.Image _fadeImage;
        private static UnityEngine.UI.Image _backdropImage;
        private static UnityEngine.UI.RawImage _faceImage;

        private static bool _fadeRunning;
        private static float _fadeStart;
        private static bool _lungeRunning;
        private static float _lungeStart;
        private static bool _fadeAfterLunge;

        /// <summary>True while a fade or lunge is still on screen.</summary>
        internal static bool Running => _fadeRunning || _lungeRunning;

        /// <summary>The alpha of the black fade this frame (0 when none runs).</summary>
        internal static float CurrentFadeAlpha =>
            _fadeRunning ? BoiledOneKillTimeline.FadeAlpha(Time.time - _fadeStart) : 0f;

        /// <summary>The proximity kill's opening: a lunge flash, then the fade from black.</summary>
        internal static void LungeFlashIntoFade()
        {
            EnsureHost();
            _lungeRunning = true;
            _lungeStart = Time.time;
            _fadeAfterLunge = true;
            // The fade waits for the lunge to end; a fade still running from before is cut.
            _fadeRunning = false;
            PlayClip(PickScream(), BoiledOneKillTimeline.ProximityLungeAudioVolume);
            Step();
        }

        /// <summary>Black at once, held, then cleared.</summary>
        internal static void FadeFromBlack()
        {
            EnsureHost();
            StartFade();
            Step();
        }

        /// <summary>Plays one cue of the kill clip; an unknown or missing clip plays nothing.</summary>
        internal static void Play(string cue)
        {
            AudioClip clip = BoiledOneScreenAssets.Cue(cue);
            if (clip == null)
            {
                return;
            }
            EnsureHost();
            PlayClip(clip, 1f);
        }

        /// <summary>Stops every sound and fade at once and removes the overlay and audio host.</summary>
        internal static void Clear()
        {
            _fadeRunning = false;
            _lungeRunning = false;
            _fadeAfterLunge = false;
            if (_source != null)
            {
                _source.Stop();
            }
            if (_overlayRoot != null)
            {
                UnityEngine.Object.Destroy(_overlayRoot);
            }
            if (_host != null)
            {
                UnityEngine.Object.Destroy(_host);
            }
            _host = null;
            _source = null;
            _overlayRoot = null;
            _fadeImage = null;
            _backdropImage = null;
            _faceImage = null;
        }

        /// <summary>Advances the fade and lunge; run every frame by the host's runner.</summary>
        internal static void Step()
        {
            float now = Time.time;
            float backdropAlpha = 0f;
            float faceAlpha = 0f;
            int faceSlot = -1;
            if (_lungeRunning)
            {
                float t = now - _lungeStart;
                if (!BoiledOneKillTimeline.ProximityLungeActive(t))
                {
                    _lungeRunning = false;
                    if (_fadeAfterLunge)
                    {
                        _fadeAfterLunge = false;
                        StartFade();
                    }
                }
                else
                {
                    backdropAlpha = BoiledOneKillTimeline.ProximityLungeBackdropAlpha(t);
                    faceSlot = BoiledOneKillTimeline.ProximityLungeFaceSlot(t);
                    faceAlpha = BoiledOneKillTimeline.ProximityLungeFaceAlpha(t);
                }
            }

            float fadeAlpha = 0f;
            if (_fadeRunning)
            {
                float t = now - _fadeStart;
                if (t >= BoiledOneKillTimeline.FadeSeconds)
                {
                    _fadeRunning = false;
                }
                else
                {
                    fadeAlpha = BoiledOneKillTimeline.FadeAlpha(t);
                }
            }

            if (_overlayRoot == null)
            {
                return;
            }
            Texture2D face = null;
            if (faceSlot >= 0 && faceSlot < BoiledOneScreenAssets.LungeFaceFrames.Length)
            {
                face = BoiledOneScreenAssets.LungeFaceFrames[faceSlot];
            }
            SetLayer(_backdropImage, backdropAlpha > 0f, new Color(BackdropColor.r, BackdropColor.g, BackdropColor.b, backdropAlpha));
            if (_faceImage != null && face != null)
            {
                _faceImage.texture = face;
            }
            SetLayer(_faceImage, face != null && faceAlpha > 0f, new Color(1f, 0.85f, 0.85f, faceAlpha));
            SetLayer(_fadeImage, fadeAlpha > 0f, new Color(0f, 0f, 0f, fadeAlpha));
            bool shown = backdropAlpha > 0f || fadeAlpha > 0f || (face != null && faceAlpha > 0f);
            if (_overlayRoot.activeSelf != shown)
            {
                _overlayRoot.SetActive(shown);
                if (shown)
                {
                    _overlayRoot.transform.SetAsLastSibling();
                }
            }
        }

        private static void StartFade()
        {
            _fadeRunning = true;
            _fadeStart = Time.time;
        }

        private static AudioClip PickScream()
        {
            BoiledOneScreenAssets.EnsureLoaded();
            AudioClip[] screams = BoiledOneScreenAssets.Screams;
            return screams.Length > 0 ? screams[UnityEngine.Random.Range(0, screams.Length)] : null;
        }

        private static void PlayClip(AudioClip clip, float volume)
        {
            if (clip == null || _source == null)
            {
                return;
            }
            _source.PlayOneShot(clip, volume);
        }

        private static void EnsureHost()
        {
            if (_host == null)
            {
                _host = new GameObject("BoiledOneVictimEffects");
                _source = _host.AddComponent<AudioSource>();
                global::ObnoTec.Shared.CreatureAudioSetup.ConfigureSpatial(_source, false);
                // A 2D cue heard only by the victim.
                _source.spatialBlend = 0f;
                _source.playOnAwake = false;
                _source.bypassReverbZones = true;
                _host.AddComponent<BoiledOneVictimEffectsRunner>();
            }
            if (_overlayRoot == null)
            {
                EnsureOverlay();
            }
        }

        private static void EnsureOverlay()
        {
            HUDManager hud = HUDManager.Instance;
            UnityEngine.UI.RawImage screenPicture = hud != null ? hud.playerScreenTexture : null;
            Canvas canvas = screenPicture != null ? screenPicture.canvas : null;
            // Without the picture's canvas only the sounds play; the next cue tries again.
            if (canvas == null)
            {
                return;
            }
            try
            {
                _overlayRoot = new GameObject("BoiledOneVictimOverlay", typeof(RectTransform));
                RectTransform root = (RectTransform)_overlayRoot.transform;
                root.SetParent(canvas.transform, false);
                BoiledOneScreen.Stretch(root);
                root.SetAsLastSibling();
                // Bottom to top: the blood backdrop, the lunging face, then the black fade.
                _backdropImage = BoiledOneScreen.AddLayer<UnityEngine.UI.Image>(root, "LungeBackdrop");
                _faceImage = BoiledOneScreen.AddLayer<UnityEngine.UI.RawImage>(root, "LungeFace");
                _faceImage.uvRect = new Rect(0f, 0f, BoiledOneKillTimeline.ProximityLungeUvWidth, 1f);
                _fadeImage = BoiledOneScreen.AddLayer<UnityEngine.UI.Image>(root, "Fade");
                SetLayer(_backdropImage, false, Color.clear);
                SetLayer(_faceImage, false, Color.clear);
                SetLayer(_fadeImage, false, Color.clear);
                _overlayRoot.SetActive(false);
            }
            catch (Exception error)
            {
                Plugin.Log?.LogWarning("The Boiled One kill overlay could not be created; no fade this time: " + error.Message);
                if (_overlayRoot != null)
                {
                    UnityEngine.Object.Destroy(_overlayRoot);
                }
                _overlayRoot = null;
                _fadeImage = null;
                _backdropImage = null;
                _faceImage = null;
            }
        }

        private static void SetLayer(UnityEngine.UI.Graphic graphic, bool show, Color color)
        {
            if (graphic == null)
            {
                return;
            }
            if (show)
            {
                graphic.color = color;
            }
            if (graphic.gameObject.activeSelf != show)
            {
                graphic.gameObject.SetActive(show);
            }
        }
    }

    /// <summary>Drives BoiledOneVictimEffects once a frame from its audio host.</summary>
    internal sealed class BoiledOneVictimEffectsRunner : MonoBehaviour
    {
        private void Update()
        {
            BoiledOneVictimEffects.Step();
        }
    }
}
