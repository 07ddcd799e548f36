using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using ObnoTec.Shared;

namespace AlsaTix.Patches
{
    /// <summary>
    /// A single validated reading of "some client's player was hurt here". Reached
    /// from four places because a hit can arrive as any one of them: the local victim's own
    /// <c>DamagePlayer</c>, the victim's <c>KillPlayer</c> fallback, an enemy's victim RPC on
    /// the victim's client, or the class-blind melee broadcast on every OTHER client.
    /// </summary>
    internal static class WitnessVictim
    {
        /// <summary>
        /// Whether any live Anklager is on this round. When none is, every patch below
        /// forwards to the original and reports nothing.
        /// </summary>
        internal static bool Open => AnklagerWitnessCapture.Open(AnklagerAI.Live.Count);

        /// <summary>
        /// Who attacked <paramref name="player"/>, by live identity, decided from the
        /// scope set by the reaching patch and the enemy the player itself names.
        /// </summary>
        internal static AnklagerActor Attacker(PlayerControllerB player)
        {
            // Both candidates are handed over: the scope opened by whichever patch is on the
            // stack, and the enemy the player is animating with. Which one wins is decided inside
            // AnklagerWitnessCapture, not here.
            return AnklagerWitnessCapture.Attacker(AnklagerWitnessScope.Current, AnklagerActors.From(player.inAnimationWithEnemy));
        }

        internal static Vector3 Centre(PlayerControllerB player)
        {
            // The feet, not the lagged model: the same centre the witnesses use, so the
            // victim's own account and theirs agree.
            return AnklagerWitnessService.Centre(AnklagerActors.From(player), player.transform.position);
        }
    }

    /// <summary>
    /// The local victim's own <c>DamagePlayer</c>. Every authority's path ends here
    /// with a nonzero amount against the living victim, and this prefix is the earliest point
    /// the attacker is still recorded in <c>inAnimationWithEnemy</c>.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer))]
    internal static class WitnessDamagePlayerPatch
    {
        /// <summary>
        /// The hit <c>KillPlayer</c> must understand rather than re-report. The
        /// out-set is the snapshot of the previous victim and health, restored by the
        /// finalizer once this call is over.
        /// </summary>
        internal struct Hurt
        {
            /// <summary>
            /// default(Hurt) leaves Armed false, so a prefix that returned early makes the postfix
            /// and the finalizer do nothing.
            /// </summary>
            internal readonly bool Armed;
            internal readonly PlayerControllerB PreviousVictim;
            internal readonly int PreviousHealth;
            internal readonly int Health;

            internal Hurt(PlayerControllerB previousVictim, int previousHealth, int health)
            {
                Armed = true;
                PreviousVictim = previousVictim;
                PreviousHealth = previousHealth;
                Health = health;
            }
        }

        /// <summary>
        /// Set only while an armed DamagePlayer call is on the stack, and read by the KillPlayer
        /// prefix. Each armed call saves the outer values in its Hurt, and the finalizer puts them
        /// back, so nested calls unwind in order.
        /// </summary>
        internal static PlayerControllerB Victim;
        internal static int HealthBefore;

        [HarmonyPrefix]
        static void DamagePlayerPrefix(PlayerControllerB __instance, out Hurt __state)
        {
            __state = default;
            // Only the owning client of a living victim arms the call. On any other client, or for
            // a dead player, nothing is reported from here.
            if (!WitnessVictim.Open || !__instance.IsOwner || __instance.isPlayerDead)
            {
                return;
            }

            // The outer values are captured before they are overwritten. Health here is the
            // victim's health before this hit.
            __state = new Hurt(Victim, HealthBefore, __instance.health);
            Victim = __instance;
            HealthBefore = __instance.health;
        }

        [HarmonyPostfix]
        static void DamagePlayerPostfix(PlayerControllerB __instance, Hurt __state)
        {
            if (!__state.Armed)
            {
                return;
            }

            // A fault in reporting is logged and swallowed, so the game's own damage handling
            // carries on.
            try
            {
                var attacker = WitnessVictim.Attacker(__instance);
                // The amount is the health lost in this call: 100 before and 80 after reports 20.
                if (AnklagerWitnessCapture.IsReportedInjury(false, __instance.isPlayerDead, __state.Health, __instance.health, attacker))
                {
                    AnklagerAI.WitnessReport(__instance, attacker, __state.Health - __instance.health, false, WitnessVictim.Centre(__instance));
                }
                else if (AnklagerWitnessCapture.IsInjury(false, __instance.isPlayerDead, __state.Health, __instance.health))
                {
                    // An injury with no named attacker is logged as not sent rather than
                    // reported, which leaves its absence visible rather than silent.
                    AnklagerAI.LogNotSent(__instance, attacker, false, "no attacker was named");
                }
            }
            catch (Exception exception)
            {
                AnklagerAI.Fault("WitnessDamagePlayer", exception);
            }
        }

        /// <summary>
        /// A finalizer rather than a postfix, so the static pair is restored even when the original
        /// method throws.
        /// </summary>
        [HarmonyFinalizer]
        static void DamagePlayerFinalizer(Hurt __state)
        {
            if (!__state.Armed)
            {
                return;
            }

            Victim = __state.PreviousVictim;
            HealthBefore = __state.PreviousHealth;
        }
    }

    /// <summary>
    /// A VICTIM's death, from the <c>KillPlayer</c> fallback. The attacker, the
    /// health before the fatal hit and the centre are snapshotted in the prefix, before the
    /// death takes effect.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer))]
    internal static class WitnessKillPlayerPatch
    {
        internal readonly struct Death
        {
            internal readonly bool Armed;
            internal readonly AnklagerActor Attacker;
            internal readonly int Health;
            internal readonly Vector3 Centre;

            internal Death(AnklagerActor attacker, int health, Vector3 centre)
            {
                Armed = true;
                Attacker = attacker;
                Health = health;
                Centre = centre;
            }
        }

        [HarmonyPrefix]
        static void KillPlayerPrefix(PlayerControllerB __instance, out Death __state)
        {
            __state = default;
            if (!WitnessVictim.Open || !__instance.IsOwner || __instance.isPlayerDead)
            {
                return;
            }

            try
            {
                // When this kill comes from inside DamagePlayer on the same player, it uses the
                // health recorded on entry to that call, not what health reads at this point.
                // Otherwise it uses the current health.
                var totalHealth = ReferenceEquals(WitnessDamagePlayerPatch.Victim, __instance)
                    ? WitnessDamagePlayerPatch.HealthBefore
                    : __instance.health;
                __state = new Death(WitnessVictim.Attacker(__instance), totalHealth, WitnessVictim.Centre(__instance));
            }
            catch (Exception exception)
            {
                // On a fault __state stays default, so the postfix reports nothing for this death.
                AnklagerAI.Fault("WitnessKillPlayer", exception);
            }
        }

        [HarmonyPostfix]
        static void KillPlayerPostfix(PlayerControllerB __instance, Death __state)
        {
            // Only a kill that actually died is reported.
            if (!__state.Armed || !AnklagerWitnessCapture.IsReportedDeath(false, __instance.isPlayerDead))
            {
                return;
            }

            try
            {
                // For a death, the amount reported is the whole health the victim had before the
                // fatal hit.
                AnklagerAI.WitnessReport(__instance, __state.Attacker, __state.Health, true, __state.Centre);
            }
            catch (Exception exception)
            {
                AnklagerAI.Fault("WitnessKillPlayer", exception);
            }
        }
    }

    /// <summary>
    /// An enemy's own attack on a player it touches. The scope opens on the
    /// touching enemy for the duration of the call. The attribution decision
    /// re-tests the concrete type anyway; this patch only supplies the identity for a path
    /// that carries none.
    /// </summary>
    [HarmonyPatch(typeof(EnemyAICollisionDetect), nameof(EnemyAICollisionDetect.OnTriggerStay))]
    internal static class WitnessEnemyTouchPatch
    {
        [HarmonyPrefix]
        static void OnTriggerStayPrefix(EnemyAICollisionDetect __instance, out AnklagerActor __state)
        {
            // When no Anklager is live, no scope is entered and the current scope is passed
            // through, so the finalizer can call Exit unconditionally.
            __state = WitnessVictim.Open
                ? AnklagerWitnessScope.Enter(AnklagerActors.From(__instance.mainScript))
                : AnklagerWitnessScope.Current;
        }

        /// <summary>
        /// Exit runs from a finalizer, so the scope closes even when the original throws.
        /// </summary>
        [HarmonyFinalizer]
        static void OnTriggerStayFinalizer(AnklagerActor __state)
        {
            AnklagerWitnessScope.Exit(__state);
        }
    }

    /// <summary>
    /// The ranged and one-off attacks whose damage arrives by an enemy's own victim RPC
    /// rather than the caller's collider — Jester, Nutcracker, CaveDweller,
    /// Centipede, GiantKiwi, RadMech, RedLocust.
    /// </summary>
    [HarmonyPatch]
    internal static class WitnessEnemyAttackPatch
    {
        /// <summary>
        /// Targets are looked up by name at patch time. A missing one is skipped on its own, so the
        /// rest stay patched.
        /// </summary>
        static readonly (Type Type, string Method)[] Attacks =
        {
            (typeof(JesterAI), "KillPlayerClientRpc"),
            (typeof(NutcrackerEnemyAI), "LegKickPlayer"),
            (typeof(CaveDwellerAI), "KillPlayerAnimationClientRpc"),
            (typeof(CentipedeAI), "DamagePlayerOnIntervals"),
            (typeof(GiantKiwiAI), "AnimationEventB"),
            (typeof(RadMechAI), "SetExplosion"),
            (typeof(RedLocustBees), "BeeKillPlayerOnLocalClient"),
        };

        [HarmonyTargetMethods]
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var (type, name) in Attacks)
            {
                // DeclaredMethod finds only a method declared on that type itself, not one it
                // inherits.
                var method = AccessTools.DeclaredMethod(type, name);
                if (method != null)
                {
                    yield return method;
                    continue;
                }

                // A renamed target is the anticipated update failure, and a patch that
                // silently filed no reports would look exactly like a quiet night.
                Plugin.Log.LogWarning($"[Anklager] {type.Name}.{name} is missing; that attack is no longer attributed to the enemy.");
            }
        }

        /// <summary>
        /// Harmony binds __instance as EnemyAI for every target, so each listed type must derive
        /// from EnemyAI.
        /// </summary>
        [HarmonyPrefix]
        static void AttackPrefix(EnemyAI __instance, out AnklagerActor __state)
        {
            __state = WitnessVictim.Open
                ? AnklagerWitnessScope.Enter(AnklagerActors.From(__instance))
                : AnklagerWitnessScope.Current;
        }

        [HarmonyFinalizer]
        static void AttackFinalizer(AnklagerActor __state)
        {
            AnklagerWitnessScope.Exit(__state);
        }
    }

    /// <summary>
    /// The class-blind melee broadcast every client receives for a hit from another
    /// client. It carries no attacker, so the scope names whatever
    /// <see cref="VictimRpc"/> maps the hitting slot to.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayerFromOtherClientClientRpc))]
    internal static class WitnessMeleePatch
    {
        [HarmonyPrefix]
        static void MeleePrefix(int playerWhoHit, out AnklagerActor __state)
        {
            __state = WitnessVictim.Open
                ? AnklagerWitnessScope.Enter(AnklagerActors.From(VictimRpc.FromSlot(playerWhoHit)))
                : AnklagerWitnessScope.Current;
        }

        [HarmonyFinalizer]
        static void MeleeFinalizer(AnklagerActor __state)
        {
            AnklagerWitnessScope.Exit(__state);
        }
    }

    /// <summary>
    /// A shotgun shot. A gun held by an enemy is that enemy's <c>heldByEnemy</c>,
    /// so the scope opens on that enemy and closes over the whole shot; a gun held
    /// by a player names that player.
    /// </summary>
    [HarmonyPatch(typeof(ShotgunItem), nameof(ShotgunItem.ShootGun))]
    internal static class WitnessShotgunPatch
    {
        /// <summary>
        /// ___heldByEnemy is Harmony's injection of the gun's heldByEnemy field, read without it
        /// needing to be public.
        /// </summary>
        [HarmonyPrefix]
        static void ShootGunPrefix(ShotgunItem __instance, EnemyAI ___heldByEnemy, out AnklagerActor __state)
        {
            if (!WitnessVictim.Open)
            {
                __state = AnklagerWitnessScope.Current;
                return;
            }

            // The enemy holding the gun owns the shot; otherwise the player holding it does,
            // and a gun held by no one names no one.
            var owner = ___heldByEnemy != null
                ? AnklagerActors.From(___heldByEnemy)
                : __instance.isHeld ? AnklagerActors.From(__instance.playerHeldBy) : AnklagerActor.None;
            // Every open path enters a scope, even with AnklagerActor.None, so the finalizer's
            // Exit always pairs with an Enter.
            __state = AnklagerWitnessScope.Enter(owner);
        }

        [HarmonyFinalizer]
        static void ShootGunFinalizer(AnklagerActor __state)
        {
            AnklagerWitnessScope.Exit(__state);
        }
    }
}
