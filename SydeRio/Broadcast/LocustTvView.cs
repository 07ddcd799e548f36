using UnityEngine;

namespace SydeRio.Broadcast;

/// <summary>
/// One broadcasting TV: a client-side instance of the bundle's LocustTV prefab. Its screen
/// shows dark, static, the picture or a broken face; static and picture are drawn locally
/// onto a copy of the live screen's material (<see cref="StaticNoise"/> or the flipbook
/// atlases), the sound is a loop plus a voice channel, and interacting switches it off.
/// </summary>
internal sealed class LocustTvView : System.IDisposable
{
    const string ScreenDarkPath = "VisualRoot/LocustTV/Screen1";
    internal const string ScreenLivePath = "VisualRoot/LocustTV/Screen2";
    const string ScreenBrokenPath = "VisualRoot/LocustTV/Screen3";
    internal static readonly int UnlitColorMapId = Shader.PropertyToID("_UnlitColorMap");
    const string InteractAction = "Interact";

    /// <summary>
    /// The cursor raycast must hit the root on this layer as well as by its tag for the switch-off
    /// trigger to be found.
    /// </summary>
    const int InteractableObjectLayer = 9;

    const float StaticLoopVolume = 0.85f;
    const float PictureLoopVolume = 1f;
    const float VoiceVolume = 1f;

    readonly GameObject _root;
    readonly InteractTrigger _trigger;
    readonly GameObject _screenDark, _screenLive, _screenBroken;
    internal byte TvIndex { get; }
    internal TvPose Pose { get; }

    /// <summary>
    /// The screen face's centre in the TV's own local space, from the instantiated
    /// Screen2 mesh, or a fixed point when the mesh is missing.
    /// </summary>
    internal Vector3 ScreenCentreLocal { get; }

    internal Vector3 Forward { get; }

    static Sprite s_hoverIcon;
    static bool s_warnedNoIcon;

    private readonly Material _screenMaterial;
    private readonly Texture _picture;
    private readonly ScreenAudio _sound;

    private readonly bool _hasIcon;

    /// <summary>
    /// Null until the first Tick, so that tick always runs Show and sets the screens and the sound.
    /// </summary>
    private ScreenState? _screen;
    /// <summary>
    /// These mirror what the screen material currently holds so the setters below run only on a
    /// change. The constructor seeds them with the material's own texture at identity scale and
    /// offset.
    /// </summary>
    private Texture _appliedTexture;
    private float _appliedScaleX;
    private float _appliedScaleY;
    private float _appliedOffsetX;
    private float _appliedOffsetY;
    /// <summary>
    /// MinValue means no slot has been spoken yet. Show resets it, so returning to the picture
    /// speaks the current slot again.
    /// </summary>
    private long _speechSlot = long.MinValue;
    private bool _disposed;
    /// <summary>
    /// Starts null so the first Tick always writes the hover tip.
    /// </summary>
    private string _hoverLabel;
    private LocustTvView(byte tvIndex, TvPose pose, System.Action<byte> switchOff)
    {
        TvIndex = tvIndex;
        Pose = pose;
        var rotation = Quaternion.Euler(0f, pose.Yaw, 0f);
        Forward = rotation * Vector3.forward;
        _root = Object.Instantiate(Plugin.LocustTvPrefab, pose.Position, rotation);
        _root.name = $"LocustTV (broadcast #{tvIndex + 1})";
        _root.layer = InteractableObjectLayer;
        // The bundle's own tag, so the game's cursor raycast resolves its InteractTrigger.
        _root.tag = "InteractTrigger";
        _screenDark = _root.transform.Find(ScreenDarkPath).gameObject;
        var liveScreen = _root.transform.Find(ScreenLivePath);
        _screenLive = liveScreen.gameObject;
        _screenBroken = _root.transform.Find(ScreenBrokenPath).gameObject;

        // The screen centre comes from the live screen's mesh bounds; a fixed point
        // stands in when there is none.
        var liveMesh = liveScreen.GetComponent<MeshFilter>();
        // The bounds centre is in the Screen2 mesh's space. It goes through world space into the
        // root's local space, so it also holds when Screen2 is offset or rotated under the root.
        ScreenCentreLocal = liveMesh != null && liveMesh.sharedMesh != null
            ? _root.transform.InverseTransformPoint(liveScreen.TransformPoint(liveMesh.sharedMesh.bounds.center))
            : new Vector3(TvGeometry.ScreenCentreX, TvGeometry.ScreenCentreY, TvGeometry.ScreenZ);

        var screenRenderer = liveScreen.GetComponent<Renderer>();
        // Read the picture before the copy replaces the shared material. The copy belongs to this
        // TV only, so later texture changes leave the prefab and the other TVs untouched. Dispose
        // destroys it.
        _picture = screenRenderer.sharedMaterial.GetTexture(UnlitColorMapId);
        _screenMaterial = new Material(screenRenderer.sharedMaterial);
        screenRenderer.sharedMaterial = _screenMaterial;
        _appliedTexture = _picture;
        _appliedScaleX = 1f;
        _appliedScaleY = 1f;
        _appliedOffsetX = 0f;
        _appliedOffsetY = 0f;

        _trigger = AddSwitchOffTrigger(_root, () => switchOff(tvIndex));
        // With no icon the trigger is never made interactable, so the TV cannot be switched off.
        _hasIcon = _trigger.hoverIcon != null;

        // A fixed 3D source at the screen, on the facility rolloff curve.
        float maxDistance = Plugin.ModConfig != null ? Plugin.ModConfig.TvAudioMaxDistance.Value : BroadcastSettings.DefaultTvAudioMaxDistance;
        _sound = new ScreenAudio(_root.transform, $"Tv{tvIndex + 1}", ScreenCentreLocal,
            ScreenAudio.FacilityMinDistance, maxDistance, true);
        Plugin.Log.LogInfo($"Locust TV #{tvIndex + 1} built at {pose.Position} yaw {pose.Yaw:0.#}");
    }

    /// <summary>
    /// The constructor looks up these three children without null checks. A false result here means
    /// no TV may be built from this prefab.
    /// </summary>
    internal static bool Prepare(GameObject prefab)
    {
        var dark = prefab.transform.Find(ScreenDarkPath);
        var liveScreen = prefab.transform.Find(ScreenLivePath);
        var broken = prefab.transform.Find(ScreenBrokenPath);
        var liveMesh = liveScreen != null ? liveScreen.GetComponent<MeshFilter>() : null;
        var liveRenderer = liveScreen != null ? liveScreen.GetComponent<Renderer>() : null;
        if (dark == null || broken == null || liveMesh == null || liveMesh.sharedMesh == null
            || liveRenderer == null || liveRenderer.sharedMaterial == null)
        {
            Plugin.Log.LogWarning(
                "LocustTV prefab lacks VisualRoot/LocustTV/Screen1, VisualRoot/LocustTV/Screen3, "
                + "or a mesh, renderer and material on VisualRoot/LocustTV/Screen2; every instance "
                + "of The Locust that spawns is removed again.");
            return false;
        }

        TvScreenAtlases.Load(Plugin.ModAssets);
        return true;
    }

    internal static LocustTvView Create(byte tvIndex, TvPose pose, System.Action<byte> switchOff)
    {
        // Null when no prefab is loaded; callers must handle a missing view.
        return Plugin.LocustTvPrefab == null ? null : new LocustTvView(tvIndex, pose, switchOff);
    }

    /// <summary>
    /// Built from the pose rather than the live transform. It moves depthInFront along the TV's
    /// facing, away from the screen centre.
    /// </summary>
    internal Vector3 ScreenWorldPoint(float depthInFront)
    {
        return Pose.Position
            + Quaternion.Euler(0f, Pose.Yaw, 0f) * (ScreenCentreLocal + Vector3.forward * depthInFront);
    }

    /// <summary>
    /// Uses the same fixed point as the constructor's fallback, so it works without an instance.
    /// Keep the two in step.
    /// </summary>
    internal static Vector3 GeometryScreenPoint(TvPose pose, float depthInFront)
    {
        return pose.Position
            + Quaternion.Euler(0f, pose.Yaw, 0f)
              * new Vector3(TvGeometry.ScreenCentreX, TvGeometry.ScreenCentreY, TvGeometry.ScreenZ + depthInFront);
    }

    /// <summary>
    /// Updates the TV locally from its slot snapshot and the clock, with no network
    /// traffic: the prompt, the screen, the flipbook and the speech.
    /// </summary>
    internal void Tick(in TvSlotSnapshot slot, float charge01, bool isEmerging, bool manifested, double now)
    {
        if (_disposed || _root == null) return;

        // Route is retried each tick until both audio sources have been configured.
        _sound.Route();
        if (Plugin.ModConfig != null) _sound.SetMaxDistance(Plugin.ModConfig.TvAudioMaxDistance.Value);

        var actionLabel = ObnoTec.Shared.LocalActionLabel.Of(InteractAction);
        if (actionLabel != _hoverLabel)
        {
            _hoverLabel = actionLabel;
            _trigger.hoverTip = "Switch off : [" + actionLabel + "]";
        }

        TvPhase phase = slot.CurrentPhase;
        // The prompt needs both an icon and a phase that allows switching off.
        _trigger.interactable = _hasIcon && BroadcastRules.ShowsPrompt(phase, manifested);

        ScreenState screen = BroadcastRules.Screen(phase, slot.PhaseStart, now);
        // Only a change of screen calls Show, because Show restarts the loop from the shared
        // clock.
        if (screen != _screen) Show(screen, now);

        if (screen == ScreenState.Static || screen == ScreenState.Picture)
        {
            TvFlipbookSample sample = TvScreenFlipbook.Evaluate(
                phase, charge01, now - slot.PhaseStart, isEmerging);
            ApplyScreenSample(sample, slot.PhaseStart, now);
        }

        if (screen == ScreenState.Picture) Speak(now);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Stop the sources before destroying the root that parents them. The material is this
        // view's own copy, so it is destroyed here too.
        _sound.StopVoice();
        _sound.StopLoop();
        if (_root != null) Object.Destroy(_root);
        if (_screenMaterial != null) Object.Destroy(_screenMaterial);
        Plugin.Log.LogInfo($"Locust TV #{TvIndex + 1} removed");
    }

    private void Show(ScreenState screen, double now)
    {
        _screen = screen;
        _screenDark.SetActive(screen == ScreenState.Dark);
        _screenLive.SetActive(screen == ScreenState.Static || screen == ScreenState.Picture);
        _screenBroken.SetActive(screen == ScreenState.Broken);

        // Every screen change restarts the sound: the static hiss, the programme's
        // idle loop, or silence.
        _speechSlot = long.MinValue;
        _sound.StopVoice();
        if (screen == ScreenState.Static) _sound.PlayLoop(StaticNoise.Hiss, now, StaticLoopVolume);
        else if (screen == ScreenState.Picture) _sound.PlayLoop(Plugin.TvIdleLoop, now, PictureLoopVolume);
        else _sound.StopLoop();
    }

    private void ApplyScreenSample(in TvFlipbookSample sample, double phaseStart, double now)
    {
        // When a stage's atlas is missing, Static falls back to a procedural static frame and
        // every other stage shows the picture.
        Texture2D texture = TvScreenAtlases.Get(sample.Stage);
        if (texture != null)
        {
            ApplyMaterialTexture(texture, sample.ScaleX, sample.ScaleY, sample.OffsetX, sample.OffsetY);
        }
        else if (sample.Stage == TvScreenStage.Static)
        {
            int frame = BroadcastRules.StaticFrame(phaseStart, now);
            ApplyMaterialTexture(StaticNoise.Frames[frame], 1f, 1f, 0f, 0f);
        }
        else
        {
            ApplyMaterialTexture(_picture, 1f, 1f, 0f, 0f);
        }
    }

    private void ApplyMaterialTexture(
        Texture texture, float scaleX, float scaleY, float offsetX, float offsetY)
    {
        if (_screenMaterial == null) return;

        if (texture != _appliedTexture)
        {
            _appliedTexture = texture;
            _screenMaterial.SetTexture(UnlitColorMapId, texture);
        }

        if (scaleX != _appliedScaleX || scaleY != _appliedScaleY)
        {
            _appliedScaleX = scaleX;
            _appliedScaleY = scaleY;
            _screenMaterial.SetTextureScale(UnlitColorMapId, new Vector2(scaleX, scaleY));
        }

        if (offsetX != _appliedOffsetX || offsetY != _appliedOffsetY)
        {
            _appliedOffsetX = offsetX;
            _appliedOffsetY = offsetY;
            _screenMaterial.SetTextureOffset(UnlitColorMapId, new Vector2(offsetX, offsetY));
        }
    }

    // One voiceline per speech slot, on this TV's own timeline and clip order.
    private void Speak(double now)
    {
        double shared = BroadcastRules.SpeechTimeForTv(now, TvIndex);
        long slot = BroadcastRules.SpeechSlot(shared);
        // When there are no clips the index is -1 and the slot is spoken with a null clip. Nothing
        // plays, but the slot still counts as used.
        if (slot == _speechSlot) return;  // once per slot
        _speechSlot = slot;

        AudioClip[] clips = Plugin.TvSpeech;
        int index = clips != null
            ? BroadcastRules.SpeechClipForTv(slot, TvIndex, clips.Length)
            : -1;
        AudioClip clip = index >= 0 ? clips[index] : null;
        _sound.Speak(clip, BroadcastRules.SpeechOffset(shared), VoiceVolume);
    }

    // ===== The switch-off trigger =====

    /// <summary>
    /// An <c>InteractTrigger</c> added at runtime that switches the TV off on interaction;
    /// it starts non-interactable.
    /// </summary>
    private static InteractTrigger AddSwitchOffTrigger(GameObject root, System.Action switchOff)
    {
        var icon = HoverIcon();
        var trigger = root.AddComponent<InteractTrigger>();
        trigger.hoverIcon = icon;
        trigger.disabledHoverTip = string.Empty;
        // Tick decides each frame whether the trigger is interactable.
        trigger.interactable = false;
        trigger.oneHandedItemAllowed = true;
        trigger.twoHandedItemAllowed = true;
        trigger.holdInteraction = false;
        trigger.interactCooldown = true;
        // The one-second cooldown keeps one press from sending repeated switch-off calls.
        trigger.cooldownTime = 1f;
        trigger.disableTriggerMesh = false;

        // A trigger added at runtime gets its events here.
        trigger.holdingInteractEvent = new InteractEventFloat();
        trigger.onInteractEarlyOtherClients = new InteractEvent();
        trigger.onInteract = new InteractEvent();
        trigger.onInteractEarly = new InteractEvent();
        trigger.onStopInteract = new InteractEvent();
        trigger.onCancelAnimation = new InteractEvent();
        trigger.onInteract.AddListener(_ => switchOff());
        return trigger;
    }

    // A trigger added at runtime has no icon; borrow one from another trigger in the
    // loaded scenes, or the TV cannot be switched off.
    private static Sprite HoverIcon()
    {
        // The icon is shared by every TV. When none is found it is not cached, so the next TV
        // searches again, but the warning is logged only once.
        if (s_hoverIcon != null) return s_hoverIcon;

        var triggers = Object.FindObjectsOfType<InteractTrigger>();
        // Stops at the first trigger that has an icon.
        for (var i = 0; i < triggers.Length && s_hoverIcon == null; i++)
            s_hoverIcon = triggers[i].hoverIcon;

        if (s_hoverIcon == null && !s_warnedNoIcon)
        {
            s_warnedNoIcon = true;
            Plugin.Log.LogWarning("Locust TV: no interact icon in the loaded scenes; the TV cannot be switched off.");
        }
        return s_hoverIcon;
    }
}
