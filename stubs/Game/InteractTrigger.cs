// Stand-in for the game's InteractTrigger and its events (Assembly-CSharp): something a player can use, with hover text and callbacks.
using System;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Events;

[Serializable]
public class InteractEvent : UnityEvent<PlayerControllerB>
{
}

[Serializable]
public class InteractEventFloat : UnityEvent<float>
{
}

public class InteractTrigger : MonoBehaviour
{
    public Sprite hoverIcon;
    public string hoverTip = "Interact";
    public string disabledHoverTip;
    public bool interactable = true;
    public bool oneHandedItemAllowed = true;
    public bool twoHandedItemAllowed;
    public bool holdInteraction;
    public bool interactCooldown = true;
    public float cooldownTime = 1f;
    public float currentCooldownValue;
    public bool disableTriggerMesh = true;
    public bool triggerOnce;
    public bool isBeingHeldByPlayer;
    public InteractEventFloat holdingInteractEvent = new InteractEventFloat();
    public InteractEvent onInteract = new InteractEvent();
    public InteractEvent onInteractEarly = new InteractEvent();
    public InteractEvent onInteractEarlyOtherClients = new InteractEvent();
    public InteractEvent onStopInteract = new InteractEvent();
    public InteractEvent onCancelAnimation = new InteractEvent();

    private bool _usedOnce;

    // A player uses the trigger: refused while not interactable, cooling down, or already used when it triggers once.
    public void Interact(Transform playerTransform)
    {
        if (!interactable || currentCooldownValue > 0f || (triggerOnce && _usedOnce))
        {
            return;
        }
        PlayerControllerB player = playerTransform != null ? playerTransform.GetComponent<PlayerControllerB>() : null;
        _usedOnce = true;
        if (interactCooldown)
        {
            currentCooldownValue = cooldownTime;
        }
        onInteractEarly?.Invoke(player);
        onInteract?.Invoke(player);
    }

    public void StopInteraction()
    {
        if (isBeingHeldByPlayer)
        {
            isBeingHeldByPlayer = false;
            onStopInteract?.Invoke(null);
        }
    }

    private void Update()
    {
        if (currentCooldownValue > 0f)
        {
            currentCooldownValue -= Time.deltaTime;
        }
    }
}
