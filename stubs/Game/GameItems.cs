// Stand-in for the game's item kinds the plug-ins tell apart (Assembly-CSharp): ragdoll bodies, shotgun, shovel, stun grenade, flashlight.
using System.Runtime.CompilerServices;
using UnityEngine;

public class RagdollGrabbableObject : GrabbableObject
{
    public DeadBodyInfo ragdoll;
    public int bodyID = -1;
    public bool heldByEnemy;
}

public class ShotgunItem : GrabbableObject
{
    public EnemyAI heldByEnemy;
    public int shellsLoaded = 2;

    /// <summary>
    /// This stub only spends a shell; the game's shotgun also fires, plays its sound and deals
    /// damage.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootGun(Vector3 shotgunPosition, Vector3 shotgunForward)
    {
        if (shellsLoaded <= 0)
        {
            return;
        }
        shellsLoaded--;
    }
}

public class Shovel : GrabbableObject
{
}

public class StunGrenadeItem : GrabbableObject
{
}

public class FlashlightItem : GrabbableObject
{
    public bool usingPlayerHelmetLight;
    public Light flashlightBulb;

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        base.ItemActivate(used, buttonDown);
        if (flashlightBulb != null)
        {
            flashlightBulb.enabled = isBeingUsed;
        }
    }
}
