using System;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using ObnoTec.Shared;

namespace AlsaTix.Patches;

/// <summary>
/// The enemy being hit in the current instant, and the player behind it.
/// Saved and restored around each hit so nested hits keep the outer context.
/// </summary>
internal static class WitnessEnemyHarm
{
    /// <summary>
    /// Plain statics, valid only for the duration of one hit. Enter and Exit must always run as a
    /// pair.
    /// </summary>
    internal static EnemyAI HitEnemy;
    internal static AnklagerActor Hitter;

    /// <summary>
    /// The reference hit count a struck creature's share is measured by: the
    /// full health of a fresh one of its kind, however far damaged this
    /// instance is.
    /// </summary>
    internal static float FullHitPoints(EnemyAI enemy)
    {
        GameObject prefab = enemy.enemyType != null ? enemy.enemyType.enemyPrefab : null;
        EnemyAI reference = prefab != null ? prefab.GetComponent<EnemyAI>() : null;
        // Never below 1, so a prefab with 0 HP still gives a usable reference. Without a prefab,
        // the instance's own HP is used, even if already reduced.
        return Mathf.Max(1f, reference != null ? reference.enemyHP : enemy.enemyHP);
    }

    internal readonly struct Mark
    {
        internal readonly EnemyAI Enemy;
        internal readonly AnklagerActor Hitter;
        internal Mark(EnemyAI enemy, AnklagerActor hitter) { Enemy = enemy; Hitter = hitter; }
    }

    internal static Mark Current => new(HitEnemy, Hitter);

    /// <summary>Save the outer context, record the inner one; one hit may
    /// run inside another and the outer frame must survive it.</summary>
    internal static Mark Enter(EnemyAI enemy, AnklagerActor hitter)
    {
        Mark previous = Current;
        HitEnemy = enemy;
        Hitter = hitter;
        return previous;
    }

    internal static void Exit(in Mark previous)
    {
        HitEnemy = previous.Enemy;
        Hitter = previous.Hitter;
    }
}

/// <summary>The local client's own hit.</summary>
[HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.HitEnemyOnLocalClient))]
internal static class WitnessHitEnemyLocalPatch
{
    [HarmonyPrefix]
    private static void HitEnemyOnLocalClientPrefix(EnemyAI __instance,
        PlayerControllerB playerWhoHit, out WitnessEnemyHarm.Mark __state)
    {
        // When capture is closed, the current mark is kept, so the finalizer writes back exactly
        // what was there.
        __state = AnklagerWitnessCapture.Open(AnklagerAI.Live.Count)
            ? WitnessEnemyHarm.Enter(__instance, AnklagerActors.From(playerWhoHit))
            : WitnessEnemyHarm.Current;
    }

    // Restored even when the original throws.
    [HarmonyFinalizer]
    private static void HitEnemyOnLocalClientFinalizer(WitnessEnemyHarm.Mark __state)
        => WitnessEnemyHarm.Exit(in __state);
}

/// <summary>Marks the enemy whose server RPC is running on the server, for
/// the client RPC that runs inside it.</summary>
[HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.HitEnemyServerRpc))]
internal static class WitnessHitEnemyServerPatch
{
    /// <summary>
    /// Set only on the server, and only while that enemy's server RPC runs.
    /// </summary>
    internal static EnemyAI ServerHit;

    [HarmonyPrefix]
    private static void HitEnemyServerRpcPrefix(EnemyAI __instance, out EnemyAI __state)
    {
        // The outer value is saved, so a nested server RPC hands it back in the finalizer even if
        // the RPC throws.
        __state = ServerHit;
        if (AnklagerWitnessCapture.Open(AnklagerAI.Live.Count) && __instance.IsServer)
            ServerHit = __instance;
    }

    [HarmonyFinalizer]
    private static void HitEnemyServerRpcFinalizer(EnemyAI __state) => ServerHit = __state;
}

/// <summary>The client RPC of a hit; when it runs inside the server RPC of
/// the same enemy, the harm is reported to the witness.</summary>
[HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.HitEnemyClientRpc))]
internal static class WitnessHitEnemyClientPatch
{
    [HarmonyPrefix]
    private static void HitEnemyClientRpcPrefix(EnemyAI __instance, int force, int playerWhoHit,
        out WitnessEnemyHarm.Mark __state)
    {
        if (!AnklagerWitnessCapture.Open(AnklagerAI.Live.Count))
        {
            __state = WitnessEnemyHarm.Current;
            return;
        }
        // The mark is entered before the server check, so a kill running inside this RPC still
        // finds its hitter, even on a client.
        __state = WitnessEnemyHarm.Enter(__instance,
            AnklagerActors.From(VictimRpc.FromSlot(playerWhoHit)));
        // Only a client RPC running inside the same enemy's server RPC reports, so each hit is
        // reported once, by the host.
        if (!ReferenceEquals(WitnessHitEnemyServerPatch.ServerHit, __instance)) return;
        // Cleared so that a second client RPC inside the same server RPC does not report the hit
        // again.
        WitnessHitEnemyServerPatch.ServerHit = null;
        try
        {
            AnklagerWitnessService witness = AnklagerSeams.WitnessService;
            AnklagerActor victim = AnklagerActors.From(__instance);
            AnklagerActor hitter = WitnessEnemyHarm.Hitter;
            // A hit with no known hitter or victim is not reported.
            if (witness != null && !victim.IsNone && !hitter.IsNone)
            {
                Vector3 centre = AnklagerWitnessService.Centre(victim, __instance.transform.position);
                // The hit's force serves as damage, and killed stays false. A death is reported
                // separately by the KillEnemy patch.
                witness.HostReport(hitter, victim, witness.IsHarmlessCreature(victim),
                    force, false, WitnessEnemyHarm.FullHitPoints(__instance), centre);
            }
        }
        catch (Exception e)
        {
            AnklagerAI.Fault("WitnessHitEnemy", e);
        }
    }

    // Restored even when the original throws.
    [HarmonyFinalizer]
    private static void HitEnemyClientRpcFinalizer(WitnessEnemyHarm.Mark __state)
        => WitnessEnemyHarm.Exit(in __state);
}

/// <summary>What killed a creature, named where the hit's sender is known.</summary>
[HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.KillEnemyOnOwnerClient))]
internal static class WitnessKillerPatch
{
    [HarmonyPrefix]
    private static void KillEnemyOnOwnerClientPrefix(EnemyAI __instance, bool overrideDestroy)
    {
        // Only the owner names a killer. The creature must still be alive, the current mark must
        // be for this same creature, and the hitter must be known.
        if (!AnklagerWitnessCapture.Open(AnklagerAI.Live.Count)
            || !__instance.IsOwner || __instance.isEnemyDead
            || !ReferenceEquals(WitnessEnemyHarm.HitEnemy, __instance)
            || WitnessEnemyHarm.Hitter.IsNone) return;
        EnemyType type = __instance.enemyType;
        // A kind that can neither die nor be destroyed, and is not forced to be destroyed, has no
        // killer to name.
        if (type == null || (!type.canDie && !type.destroyOnDeath && !overrideDestroy)) return;
        try
        {
            AnklagerAI.WitnessNameKiller(__instance, WitnessEnemyHarm.Hitter);
        }
        catch (Exception e)
        {
            AnklagerAI.Fault("WitnessKiller", e);
        }
    }
}

/// <summary>The server's record of a creature death: the victim, and whether
/// the creature counts as harmless.</summary>
[HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.KillEnemy))]
internal static class WitnessKillEnemyPatch
{
    internal readonly struct Death
    {
        internal readonly bool Armed;
        internal readonly AnklagerActor Victim;
        internal readonly bool Harmless;
        // Where the creature stood when the kill began.
        internal readonly Vector3 Centre;
        // The kind's full health, for the final share of the kill.
        internal readonly float FullHitPoints;

        internal Death(AnklagerActor victim, bool harmless, Vector3 centre, float fullHitPoints)
        {
            Armed = true;
            Victim = victim;
            Harmless = harmless;
            Centre = centre;
            FullHitPoints = fullHitPoints;
        }
    }

    [HarmonyPrefix]
    private static void KillEnemyPrefix(EnemyAI __instance, out Death __state)
    {
        // The default has Armed false, so the postfix does nothing unless this prefix completes.
        __state = default;
        if (!AnklagerWitnessCapture.Open(AnklagerAI.Live.Count)
            || !__instance.IsServer || __instance.isEnemyDead) return;
        try
        {
            AnklagerWitnessService witness = AnklagerSeams.WitnessService;
            AnklagerActor victim = AnklagerActors.From(__instance);
            if (witness != null && !victim.IsNone)
            {
                // Read before the kill: the body is still where it fell.
                Vector3 centre = AnklagerWitnessService.Centre(victim, __instance.transform.position);
                __state = new Death(victim, witness.IsHarmlessCreature(victim), centre,
                    WitnessEnemyHarm.FullHitPoints(__instance));
            }
        }
        catch (Exception e)
        {
            AnklagerAI.Fault("WitnessKillEnemy", e);
        }
    }

    [HarmonyPostfix]
    private static void KillEnemyPostfix(EnemyAI __instance, bool destroy, Death __state)
    {
        // Reports only if the creature is now dead, or is being destroyed and its kind can be
        // destroyed.
        if (!__state.Armed
            || (!__instance.isEnemyDead && (!destroy || __instance.enemyType == null
                || !__instance.enemyType.canBeDestroyed))) return;
        try
        {
            // The attacker is None: the killer is named separately through WitnessNameKiller.
            // Damage is 0 because the kill itself is the harm.
            AnklagerSeams.WitnessService?.HostReport(AnklagerActor.None, __state.Victim,
                __state.Harmless, 0, true, __state.FullHitPoints, __state.Centre);
        }
        catch (Exception e)
        {
            AnklagerAI.Fault("WitnessKillEnemy", e);
        }
    }
}
