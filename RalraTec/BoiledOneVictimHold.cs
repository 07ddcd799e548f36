/*
 * Begin accepts only the local owning player, records the camera pose, throw flag and light states
 * it will change, then locks input and starts the sequence. The static _active field makes sure
 * that at most one instance runs per client. Each frame, Update samples the camera, and then
 * LateUpdate advances a clock and asks BoiledOneKillTimeline for a step: hold the view, kill,
 * finish or abort. Kill returns the view and, a few frames later, kills the player. Every exit
 * goes through End, which undoes what Begin set; a _running check makes repeated calls harmless.
 * The high execution order runs these callbacks after scripts that have lower orders.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using ObnoTec.Shared;

namespace RalraTec;

// Runs the Killing phase on the victim's client: the victim's view is posed at the Boiled One's
// camera bone, lights are placed on the camera and face bones, the victim's input is locked and
// their flashlights are muted, then the victim is killed and everything is put back.
// Update samples the camera's settled local position so LateUpdate can tell whether something
// else moved the camera this frame.
[DisallowMultipleComponent]
[DefaultExecutionOrder(10000)]
internal sealed class BoiledOneVictimHold : MonoBehaviour
{
    /// <summary>
    /// The same holder key is passed to Acquire and Release, so the lock taken here is the one
    /// released.
    /// </summary>
    private const string InputLockHolder = "RalraTec";
    private const string CameraBoneName = "camera";
    private const string FaceLightBoneName = "facelight";
    private const string AttackState = "Attack";
    private const string IdleState = "Idle";
    private const float CameraLightRangeMetres = 4.572f;
    private const float FaceLightRangeMetres = 3.048f;
    private const float CameraLightLumens = 105f;
    private const float FaceLightLumens = 30f;
    private static readonly Color CameraLightColor = new(1f, 0.85f, 0.8f);
    private static readonly Color FaceLightColor = new(1f, 0.55f, 0.45f);
    /// <summary>
    /// Accessor for the player's throwingObject field by name; reads and writes go straight to that
    /// field.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerControllerB, bool> VanillaThrowingObject =
        AccessTools.FieldRefAccess<PlayerControllerB, bool>("throwingObject");
    /// <summary>
    /// Kill runs once per frame after the view returns. The first call restores the view and sets
    /// the counter to 0, the next raises it to 1 and returns, and the third reaches 2 and calls
    /// KillPlayer.
    /// </summary>
    private const int KillDelayFrames = 2;

    /// <summary>
    /// The running instance on this client. Begin replaces it, and End clears it only when it still
    /// points at that instance.
    /// </summary>
    private static BoiledOneVictimHold _active;

    /// <summary>
    /// True only while an instance is running and holds this exact player.
    /// </summary>
    internal static bool HoldsLocalPlayer(PlayerControllerB player)
    {
        var active = _active;
        return active != null && active._running && active._player == player;
    }

    private bool _bonesResolved;
    private Transform _cameraBone;
    private Transform _faceLightBone;
    private PlayerControllerB _player;
    private IBoiledOneHaunt _haunt;
    private Animator _animator;
    private GameObject _cameraLight;
    private GameObject _faceLight;
    private bool _flashlightsMuted;
    private bool _bodyHidden;
    private readonly List<Renderer> _bodyRenderers = new();
    private readonly List<MutedLight> _mutedLights = new(8);
    private readonly List<Light> _itemLightsScratch = new(4);
    private bool _running;
    private bool _killed;
    private BoiledOneKillTrigger _killTrigger;
    /// <summary>
    /// The value is -1 while the view is held; Kill sets it to 0 when it restores the view and
    /// counts frames from there.
    /// </summary>
    private int _framesSinceViewReturned;
    private bool _clockStarted;
    private bool _vanillaThrowPending;
    private float _seconds;
    /// <summary>
    /// Starts at -1 so the first window handed to CuesDue begins below zero.
    /// </summary>
    private float _previousSeconds;
    private Vector3 _savedContainerLocalPosition;
    private Quaternion _savedCameraLocalRotation;
    private Vector3 _sampleCameraLocalPosition;
    /// <summary>
    /// int.MinValue means no sample exists yet, so the camera check treats the camera as unmoved.
    /// </summary>
    private int _sampleFrame = int.MinValue;

    private bool ViewReturned => _framesSinceViewReturned >= 0;

    internal void Begin(
        PlayerControllerB player,
        IBoiledOneHaunt haunt,
        Animator animator,
        BoiledOneKillTrigger trigger = BoiledOneKillTrigger.Exhaustion)
    {
        // One victim at a time per client. Replacing the active instance must restore its
        // input, camera, flashlight and hand state before this one records its "previous"
        // values, or those values are this instance's own forced ones and never restored.
        var active = _active;
        if (active != null && active._running)
        {
            active.End(aborted: true);
        }
        var manager = GameNetworkManager.Instance;
        // Only the local player who owns the controller and has a camera and container can be
        // held.
        if (player == null
            || haunt == null
            || manager == null
            || player != manager.localPlayerController
            || !player.IsOwner
            || player.gameplayCamera == null
            || player.cameraContainerTransform == null)
        {
            return;
        }
        ResolveBones();
        if (_cameraBone == null || _faceLightBone == null)
        {
            return;
        }
        // Returning here leaves nothing changed, since no field, light or flag has been touched
        // yet.
        if (PlayerInputLock.IsHeldExternally(player))
        {
            Plugin.Log.LogInfo("[ZENRIRIX Boiled One] Another holder has the victim's input; the kill sequence does not start.");
            return;
        }
        _player = player;
        _haunt = haunt;
        _animator = animator;
        _killTrigger = trigger;
        // The exact pose LateUpdate is about to overwrite, so teardown can undo the overwrite.
        _savedContainerLocalPosition = player.cameraContainerTransform.localPosition;
        _savedCameraLocalRotation = player.gameplayCamera.transform.localRotation;
        CollectBodyRenderers(player);
        _bodyHidden = false;
        _cameraLight = CreateLight("BoiledOneCameraLight", _cameraBone, CameraLightRangeMetres, CameraLightLumens, CameraLightColor, false);
        _faceLight = CreateLight("BoiledOneFaceLight", _faceLightBone, FaceLightRangeMetres, FaceLightLumens, FaceLightColor, true);
        if (_animator != null)
        {
            // Restarts the Attack state from time 0 on layer 0.
            _animator.Play(AttackState, 0, 0f);
        }
        // Per-run state is reset so a reused component does not carry clock, kill or sample values
        // over.
        _seconds = 0f;
        _previousSeconds = -1f;
        _clockStarted = false;
        _killed = false;
        _framesSinceViewReturned = -1;
        _sampleFrame = int.MinValue;
        _running = true;
        _active = this;
        enabled = true;
        // Remembers whether the throw flag was already set, so End leaves it set in that case.
        _vanillaThrowPending = VanillaThrowingObject(player);
        VanillaThrowingObject(player) = true;
        // _running and _active are set first, so End can undo the lights and throw flag already
        // applied if the lock fails.
        if (!PlayerInputLock.Acquire(player, InputLockHolder))
        {
            End(aborted: true);
            return;
        }
        // Ends an emote locally, tells the server and resets the emote timer.
        if (player.performingEmote)
        {
            player.performingEmote = false;
            player.StopPerformingEmoteServerRpc();
            player.timeSinceStartingEmote = 0f;
        }
        StopHeldItem(player);
        StopHoldInteraction(player);
        MuteFlashlights(player);
    }

    private static void StopHeldItem(PlayerControllerB player)
    {
        var item = player.currentlyHeldObjectServer;
        // Nothing to stop when no item is held or the player is dead.
        if (!player.isHoldingObject || item == null || player.isPlayerDead)
        {
            return;
        }
        // The timeline decides from the item's hold-button use, whether it is in use, and whether
        // it is a Shovel or stun grenade; UseItemOnClient(false) then releases the use.
        if (BoiledOneKillTimeline.StopsHeldItemAtStart(
            item.itemProperties.holdButtonUse, item.isBeingUsed,
            item is Shovel || item is StunGrenadeItem))
        {
            item.UseItemOnClient(false);
        }
    }

    /// <summary>
    /// Cancels a hold-to-interact: clears the flag, empties the HUD fill, and stops both the
    /// previous and current triggers.
    /// </summary>
    private static void StopHoldInteraction(PlayerControllerB player)
    {
        if (!player.isHoldingInteract)
        {
            return;
        }
        player.isHoldingInteract = false;
        if (HUDManager.Instance != null)
        {
            HUDManager.Instance.holdFillAmount = 0f;
        }
        if (player.previousHoveringOverTrigger != null)
        {
            player.previousHoveringOverTrigger.StopInteraction();
        }
        if (player.hoveringOverTrigger != null)
        {
            player.hoveringOverTrigger.StopInteraction();
        }
    }

    internal static void ReleaseActive()
    {
        var active = _active;
        // The static field is cleared before End runs, so End's own check of _active finds nothing
        // to clear.
        _active = null;
        if (active != null)
        {
            active.End(aborted: true);
        }
    }

    private void Update()
    {
        if (!_running || _player == null || _player.gameplayCamera == null)
        {
            return;
        }
        // Record the settled camera position so LateUpdate compares against this frame's
        // sample rather than last frame's stale read.
        _sampleFrame = Time.frameCount;
        _sampleCameraLocalPosition = _player.gameplayCamera.transform.localPosition;
    }

    private void LateUpdate()
    {
        if (!_running)
        {
            return;
        }
        var player = _player;
        if (player == null || player.gameplayCamera == null || player.cameraContainerTransform == null)
        {
            End(aborted: true);
            return;
        }
        // The lock is re-acquired every frame and its result ignored.
        PlayerInputLock.Acquire(player, InputLockHolder);
        // If something else cleared the flag, the recorded "already set" state is dropped, so End
        // clears it.
        if (!VanillaThrowingObject(player))
        {
            _vanillaThrowPending = false;
        }
        // Keep the throw flag forced on so the held item cannot be thrown; End restores it.
        VanillaThrowingObject(player) = true;
        // The first LateUpdate leaves the clock at 0, and later frames add deltaTime.
        if (_clockStarted)
        {
            _seconds += Time.deltaTime;
        }
        _clockStarted = true;
        var manager = GameNetworkManager.Instance;
        // The kill continues only while the haunt is Killing, targets the local client, and
        // targets this same player.
        bool stillKilling = _haunt.Phase == BoiledOnePhase.Killing
            && _haunt.IsLocalTarget
            && ReferenceEquals(_haunt.Target, player);
        bool victimControlsLocally = player.isPlayerControlled && player.IsOwner
            && manager != null && player == manager.localPlayerController;
        var step = BoiledOneKillTimeline.VictimStep(
            _seconds, _killed, stillKilling, player.isPlayerDead, victimControlsLocally,
            player.isInHangarShipRoom);
        if (step == BoiledOneVictimStep.Abort)
        {
            End(aborted: true);
            return;
        }
        if (step == BoiledOneVictimStep.Finish)
        {
            End(aborted: false);
            return;
        }
        // Cues play before the Kill step or view hold. Updating _previousSeconds makes consecutive
        // frames pass adjacent time windows.
        PlayCues(BoiledOneKillTimeline.CuesDue(_previousSeconds, _seconds), _killTrigger);
        _previousSeconds = _seconds;
        if (step == BoiledOneVictimStep.Kill)
        {
            Kill(player);
            return;
        }
        // The view is held only until the kill begins returning it.
        if (!_killed && !ViewReturned)
        {
            HoldView(player);
        }
    }

    private static void PlayCues(BoiledOneKillCues cues, BoiledOneKillTrigger trigger)
    {
        // The cue flags are independent, so several can play in one frame. The trigger picks a
        // lunge flash or a plain fade for Down.
        if ((cues & BoiledOneKillCues.Down) != 0)
        {
            if (BoiledOneKillTimeline.ShouldUseProximityLungeFlash(trigger))
            {
                BoiledOneVictimEffects.LungeFlashIntoFade();
            }
            else
            {
                BoiledOneVictimEffects.FadeFromBlack();
            }
            BoiledOneVictimEffects.Play("down");
        }
        if ((cues & BoiledOneKillCues.Speak) != 0)
        {
            BoiledOneVictimEffects.Play("attack speak");
        }
        if ((cues & BoiledOneKillCues.Heartbeat) != 0)
        {
            BoiledOneVictimEffects.Play("heartbeat");
        }
        if ((cues & BoiledOneKillCues.HorrorFx) != 0)
        {
            BoiledOneVictimEffects.Play("finalattack");
            BoiledOneVictimEffects.Play("scaryattacksound");
        }
    }

    // Aims the camera along the camera bone and moves the container so the camera sits on
    // the bone. If something else moved the camera this frame, the body is shown and the
    // view is left alone.
    private void HoldView(PlayerControllerB player)
    {
        var camera = player.gameplayCamera.transform;
        if (CameraMovedByAnotherOwner(camera))
        {
            SetBodyHidden(false);
            return;
        }
        SetBodyHidden(true);
        var container = player.cameraContainerTransform;
        // The bone's axes differ from the camera's: forward comes from the bone's negative right
        // and up from its forward.
        camera.rotation = Quaternion.LookRotation(-_cameraBone.right, _cameraBone.forward);
        // Resetting to the saved pose first means the shift depends only on this frame's bone and
        // camera positions.
        container.localPosition = _savedContainerLocalPosition;
        container.position += _cameraBone.position - camera.position;
    }

    // True only when, since this frame's Update sample, something other than this class
    // repositioned the camera.
    private bool CameraMovedByAnotherOwner(Transform camera)
    {
        // When Update did not sample this frame, the camera is treated as unmoved.
        if (_sampleFrame != Time.frameCount)
        {
            return false;
        }
        return PlayerLook.CameraMovedByAnotherOwner(camera, _sampleCameraLocalPosition);
    }

    private void Kill(PlayerControllerB player)
    {
        // The first call returns the view, the body, the flashlights and the screen, and the kill
        // waits for later frames.
        if (!ViewReturned)
        {
            RestoreView(player);
            SetBodyHidden(false);
            RestoreFlashlights(player);
            BoiledOneVictimEffects.FadeFromBlack();
            _framesSinceViewReturned = 0;
            return;
        }
        _framesSinceViewReturned++;
        if (_framesSinceViewReturned < KillDelayFrames)
        {
            return;
        }
        // Zero velocity, spawn body flag true, unknown cause.
        player.KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown);
        // If KillPlayer leaves the player alive, the run aborts instead of retrying.
        if (player.isPlayerDead)
        {
            _killed = true;
            BoiledOneVictimEffects.Play("dead");
            return;
        }
        Plugin.Log.LogWarning(
            $"[ZENRIRIX Boiled One] KillPlayer left the victim alive "
            + $"(AllowPlayerDeath={player.AllowPlayerDeath()}); the kill sequence ends.");
        End(aborted: true);
    }

    private void End(bool aborted)
    {
        // Returns early on repeated calls, including the OnDisable that follows enabled = false
        // below.
        if (!_running)
        {
            return;
        }
        _running = false;
        if (_active == this)
        {
            _active = null;
        }
        var player = _player;
        // The throw flag is cleared only when it was not already set before Begin.
        if (player != null && !_vanillaThrowPending)
        {
            VanillaThrowingObject(player) = false;
        }
        _vanillaThrowPending = false;
        SetBodyHidden(false);
        // The view is restored only when Kill has not already done so.
        if (!ViewReturned && player != null)
        {
            RestoreView(player);
        }
        RestoreFlashlights(player);
        DestroyLights();
        PlayerInputLock.Release(player, InputLockHolder);
        if (_animator != null && _animator.isActiveAndEnabled)
        {
            _animator.Play(IdleState, 0, 0f);
        }
        // Effects are cleared only on abort; a finished run leaves the last cues alone.
        if (aborted)
        {
            BoiledOneVictimEffects.Clear();
        }
        // References are dropped so the component holds nothing after the run; disabling it stops
        // Update and LateUpdate.
        _player = null;
        _haunt = null;
        _animator = null;
        _bodyRenderers.Clear();
        _mutedLights.Clear();
        enabled = false;
    }

    private void RestoreView(PlayerControllerB player)
    {
        if (player.cameraContainerTransform != null)
        {
            player.cameraContainerTransform.localPosition = _savedContainerLocalPosition;
        }
        if (player.gameplayCamera != null)
        {
            player.gameplayCamera.transform.localRotation = _savedCameraLocalRotation;
        }
    }

    private struct MutedLight
    {
        public Light Light;
        public bool WasEnabled;
        public FlashlightItem OwnerFlashlight;
    }

    private void CollectBodyRenderers(PlayerControllerB player)
    {
        // The held item's renderers are collected too, so it is hidden along with the body.
        // Otherwise the list is emptied before the player models are added.
        var heldObject = player.currentlyHeldObjectServer;
        if (heldObject != null)
        {
            heldObject.GetComponentsInChildren(true, _bodyRenderers);
        }
        else
        {
            _bodyRenderers.Clear();
        }
        AddBodyRenderer(player.thisPlayerModel);
        AddBodyRenderer(player.thisPlayerModelLOD1);
        AddBodyRenderer(player.thisPlayerModelLOD2);
        AddBodyRenderer(player.thisPlayerModelArms);
    }

    private void AddBodyRenderer(Renderer renderer)
    {
        if (renderer != null)
        {
            _bodyRenderers.Add(renderer);
        }
    }

    private void SetBodyHidden(bool hidden)
    {
        // No-op when the state is unchanged. forceRenderingOff hides the renderers without
        // deactivating their objects.
        if (_bodyHidden == hidden)
        {
            return;
        }
        _bodyHidden = hidden;
        for (int i = 0; i < _bodyRenderers.Count; i++)
        {
            var renderer = _bodyRenderers[i];
            if (renderer != null)
            {
                renderer.forceRenderingOff = hidden;
            }
        }
    }

    private void ResolveBones()
    {
        // The search runs once per instance even if it fails, so missing bones keep Begin
        // returning early.
        if (_bonesResolved)
        {
            return;
        }
        _bonesResolved = true;
        // Inactive children are included. When names repeat, the last match wins.
        var transforms = GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < transforms.Length; i++)
        {
            var t = transforms[i];
            var name = t.name;
            if (name == CameraBoneName)
            {
                _cameraBone = t;
            }
            else if (name == FaceLightBoneName)
            {
                _faceLightBone = t;
            }
        }
        if (_cameraBone == null || _faceLightBone == null)
        {
            Plugin.Log.LogWarning("[ZENRIRIX Boiled One] The camera or facelight bone is missing; the kill sequence will not show.");
        }
    }

    private void MuteFlashlights(PlayerControllerB player)
    {
        _mutedLights.Clear();
        _flashlightsMuted = false;
        // Only the player's main helmet light is tied to the flashlight that drives it. Other
        // helmet lights are recorded with no owner, and TryMuteLight skips repeats.
        var helmetOwner = ResolveHelmetFlashlightOwner(player);
        var helmetLights = player.allHelmetLights;
        if (helmetLights != null)
        {
            for (int i = 0; i < helmetLights.Length; i++)
            {
                var light = helmetLights[i];
                TryMuteLight(light, light == player.helmetLight ? helmetOwner : null);
            }
        }
        TryMuteLight(player.helmetLight, helmetOwner);
        MuteItemLights(player.currentlyHeldObjectServer);
        MuteItemLights(ActivePocketedFlashlight(player));
        // Restoring happens only if at least one light was actually muted.
        _flashlightsMuted = _mutedLights.Count > 0;
    }

    private void MuteItemLights(GrabbableObject item)
    {
        if (item == null)
        {
            return;
        }
        var owner = item as FlashlightItem;
        _itemLightsScratch.Clear();
        item.GetComponentsInChildren(true, _itemLightsScratch);
        for (int i = 0; i < _itemLightsScratch.Count; i++)
        {
            TryMuteLight(_itemLightsScratch[i], owner);
        }
        _itemLightsScratch.Clear();
    }

    private void TryMuteLight(Light light, FlashlightItem owner)
    {
        // Only enabled lights are recorded, so WasEnabled is true for every entry.
        if (light == null || !light.enabled)
        {
            return;
        }
        for (int i = 0; i < _mutedLights.Count; i++)
        {
            if (_mutedLights[i].Light == light)
            {
                return;
            }
        }
        _mutedLights.Add(new MutedLight { Light = light, WasEnabled = true, OwnerFlashlight = owner });
        light.enabled = false;
    }

    private void RestoreFlashlights(PlayerControllerB player)
    {
        if (!_flashlightsMuted)
        {
            return;
        }
        _flashlightsMuted = false;
        // A dying victim's just-muted "still on" light must not snap back at the moment of the kill.
        bool targetDead = player == null || player.isPlayerDead;
        for (int i = 0; i < _mutedLights.Count; i++)
        {
            var muted = _mutedLights[i];
            if (muted.Light == null)
            {
                continue;
            }
            bool ownerKnown = muted.OwnerFlashlight != null;
            bool ownerIsBeingUsed = ownerKnown && muted.OwnerFlashlight.isBeingUsed;
            // The timeline decides each light from whether the target died and whether its owning
            // flashlight is still in use. Lights destroyed meanwhile are skipped.
            if (BoiledOneKillTimeline.ShouldRestoreMutedLight(muted.WasEnabled, targetDead, ownerKnown, ownerIsBeingUsed))
            {
                muted.Light.enabled = true;
            }
        }
        _mutedLights.Clear();
    }

    private static GrabbableObject ActivePocketedFlashlight(PlayerControllerB player)
    {
        var pocketedItem = player.pocketedFlashlight;
        // A pocketed flashlight counts only when it is held by this very player.
        if (pocketedItem == null || !pocketedItem.isHeld || pocketedItem.playerHeldBy != player)
        {
            return null;
        }
        return pocketedItem;
    }

    private static FlashlightItem ResolveHelmetFlashlightOwner(PlayerControllerB player)
    {
        var pocket = ActivePocketedFlashlight(player);
        // A pocketed flashlight driving the helmet light takes precedence over a held one.
        if (pocket != null
            && pocket is FlashlightItem pocketFlashlight
            && pocketFlashlight.usingPlayerHelmetLight)
        {
            return pocketFlashlight;
        }
        var held = player.currentlyHeldObjectServer;
        if (held != null
            && held is FlashlightItem heldFlashlight
            && heldFlashlight.usingPlayerHelmetLight)
        {
            return heldFlashlight;
        }
        return null;
    }

    private static GameObject CreateLight(string name, Transform bone, float range, float lumens, Color color, bool affectSpecular)
    {
        var gameObject = new GameObject(name);
        // Passing false to SetParent places the light at the bone's origin, so it follows the
        // bone.
        gameObject.transform.SetParent(bone, false);
        var light = gameObject.AddComponent<Light>();
        light.type = LightType.Spot;
        light.range = range;
        light.color = color;
        light.shadows = LightShadows.None;
        // HDRP settings repeat the range and colour, turn shadows and volumetrics off, and set
        // intensity in lumens.
        var data = gameObject.AddComponent<HDAdditionalLightData>();
        data.SetRange(range);
        data.SetColor(color);
        data.EnableShadows(false);
        data.volumetricDimmer = 0f;
        data.affectsVolumetric = false;
        data.affectSpecular = affectSpecular;
        data.SetIntensity(lumens, LightUnit.Lumen);
        return gameObject;
    }

    private void DestroyLights()
    {
        if (_cameraLight != null)
        {
            Destroy(_cameraLight);
        }
        if (_faceLight != null)
        {
            Destroy(_faceLight);
        }
        _cameraLight = null;
        _faceLight = null;
    }

    /// <summary>
    /// Disabling or destroying the component mid-run aborts it and restores the player.
    /// </summary>
    private void OnDisable()
    {
        End(aborted: true);
    }

    private void OnDestroy()
    {
        End(aborted: true);
    }
}
