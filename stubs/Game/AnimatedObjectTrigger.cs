// Stand-in for the game's AnimatedObjectTrigger (Assembly-CSharp): a two-state animated object (a door) with its animator bool.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class AnimatedObjectTrigger : NetworkBehaviour
{
    public Animator triggerAnimator;
    public string animationString = "open";
    public bool boolValue;

    public void TriggerAnimation(PlayerControllerB playerWhoTriggered)
    {
        SetBoolOnClientOnly(!boolValue);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetBoolOnClientOnly(bool setTo)
    {
        boolValue = setTo;
        if (triggerAnimator != null)
        {
            triggerAnimator.SetBool(animationString, setTo);
        }
    }
}
