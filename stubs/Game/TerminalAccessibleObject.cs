// Stand-in for the game's TerminalAccessibleObject (Assembly-CSharp): a facility object the ship terminal controls (big doors).
using Unity.Netcode;
using UnityEngine;

public class TerminalAccessibleObject : NetworkBehaviour
{
    public string objectCode;
    public bool isBigDoor;
    public bool isDoorOpen;
    public bool isPoweredOn = true;

    public void SetDoorOpen(bool open)
    {
        isDoorOpen = open;
        AnimatedObjectTrigger picture = gameObject.GetComponent<AnimatedObjectTrigger>();
        if (picture != null)
        {
            picture.SetBoolOnClientOnly(open);
        }
    }
}
