// Stand-in for the game's DeadBodyInfo (Assembly-CSharp): a dead player's ragdoll, its limbs and what holds it.
using GameNetcodeStuff;
using UnityEngine;

public class DeadBodyInfo : MonoBehaviour
{
    public PlayerControllerB playerScript;
    public int playerObjectId;
    public CauseOfDeath causeOfDeath;
    public Rigidbody[] bodyParts;
    public Rigidbody attachedLimb;
    public Transform attachedTo;
    public bool matchPositionExactly = true;
    public bool lerpBeforeMatchingPosition;
    public bool wasMatchingPosition;
    public bool deactivated;
    public bool bodyBleedingHeavily;
    public bool canBeGrabbedBackByPlayers;
    public bool overrideSpawnPosition;
    public GrabbableObject grabBodyObject;

    // The body follows whatever it is attached to: one limb pinned to the anchor, the rest of the ragdoll carried along.
    private void LateUpdate()
    {
        if (deactivated || attachedTo == null || attachedLimb == null)
        {
            wasMatchingPosition = false;
            return;
        }
        Transform limb = attachedLimb.transform;
        Vector3 target = attachedTo.position;
        if (!matchPositionExactly || (lerpBeforeMatchingPosition && !wasMatchingPosition))
        {
            target = Vector3.Lerp(limb.position, attachedTo.position, Mathf.Clamp01(Time.deltaTime * 12f));
            wasMatchingPosition = Vector3.Distance(target, attachedTo.position) < 0.05f;
        }
        else
        {
            wasMatchingPosition = true;
        }
        Vector3 shift = target - limb.position;
        transform.position += shift;
        if (matchPositionExactly)
        {
            limb.rotation = attachedTo.rotation;
        }
    }
}
