// Stand-in for the game's GrabbableObject and Item (Assembly-CSharp): items players and enemies pick up and use.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class GrabbableObject : NetworkBehaviour
{
    public bool grabbable = true;
    public bool grabbableToEnemies = true;
    public bool deactivated;
    public bool isHeld;
    public bool isHeldByEnemy;
    public bool isBeingUsed;
    public bool heldByPlayerOnServer;
    public PlayerControllerB playerHeldBy;
    public Item itemProperties;
    public int scrapValue;

    public void UseItemOnClient(bool buttonDown = true)
    {
        if (deactivated || itemProperties == null)
        {
            return;
        }
        if (!itemProperties.holdButtonUse && !buttonDown)
        {
            return;
        }
        ItemActivate(buttonDown, buttonDown);
    }

    public virtual void ItemActivate(bool used, bool buttonDown = true)
    {
        if (itemProperties != null && itemProperties.holdButtonUse)
        {
            isBeingUsed = buttonDown;
        }
        else if (buttonDown)
        {
            isBeingUsed = !isBeingUsed;
        }
    }
}

public class Item : ScriptableObject
{
    public bool twoHanded;
    public bool holdButtonUse;
    public float weight = 1f;
}
