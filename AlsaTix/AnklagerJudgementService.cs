/*
 * Answers judgement questions about actors for anklagers: how exposed a target is to the
 * anklager's head, whether a quick blast is possible now, and whether an enemy may be judged at
 * all. Exposure casts three lines from the head glow, to the target's top, its feet and a point
 * just above its centre. It counts the lines that are clear of cover and steps over hits on the
 * target's own vehicle. CanBlast checks readiness, presence, judgeability, a range cut and
 * exposure before the rules decide.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;
using ObnoTec.Shared;

namespace AlsaTix;

internal sealed class AnklagerJudgementService : IAnklagerJudgement
{
    /// <summary>
    /// The layers that count as cover between the anklager's head and a target.
    /// </summary>
    internal const int CoverMask = 1107299073;

    private const int MaxCoverPasses = 16;

    /// <summary>
    /// Kept past each block that is stepped over, so a surface the line grazes is not
    /// hit twice.
    /// </summary>
    private const float CoverStepMetres = 0.01f;

    private const float BodyAxisSeparation = 0.2286f;
    private const float QuickBlastRangeFactor = 0.85f;

    internal static AnklagerJudgementStrikes Strikes { get; } = new();

    public float Exposure(AnklagerAI anklager, AnklagerActor actor)
    {
        if (anklager == null || anklager.HeadGlow == null ||
            !AnklagerActors.TryGetPoints(actor, out Vector3 top, out Vector3 feet, out Vector3 centre))
            return 0f;

        Vector3 from = anklager.HeadGlow.position;
        Transform ownVehicle = OwnVehicle(AnklagerActors.Player(actor));
        // Each clear line adds one, so the rules map a count of 0 to 3 to an exposure.
        int clear = (IsClear(from, top, ownVehicle) ? 1 : 0) +
                    (IsClear(from, feet, ownVehicle) ? 1 : 0) +
                    (IsClear(from, centre + Vector3.up * BodyAxisSeparation, ownVehicle) ? 1 : 0);
        return AnklagerJudgementRules.Exposure(clear);
    }

    public bool BlastReady(AnklagerAI anklager)
        => anklager != null && anklager.JudgementBlastReady;

    public bool CanBlast(AnklagerAI anklager, AnklagerActor actor)
    {
        if (anklager == null || !anklager.JudgementBlastReady || !AnklagerActors.IsPresent(actor) ||
            !CanBeJudged(actor))
        {
            return false;
        }

        if (!AnklagerActors.TryGetPoints(actor, out _, out _, out Vector3 aim))
            return false;
        float range = Plugin.ModConfig.BlastRange.Value;
        float distance = Vector3.Distance(anklager.transform.position, aim);
        // A quick blast needs the target inside 85% of the configured range; with a range of 20, a
        // target 17 or more away is refused before any line is cast.
        if (distance >= range * QuickBlastRangeFactor)
            return false;
        float exposure = Exposure(anklager, actor);
        // Zero exposure refuses the blast without asking the rules.
        return exposure > 0f && AnklagerJudgementRules.CanQuickBlast(true, distance, range,
            AnklagerSeams.Watcher.CanSee(anklager, actor), exposure);
    }

    public bool TryRebuke(AnklagerAI anklager, AnklagerActor actor)
        => anklager != null && CanBeJudged(actor) && anklager.HostJudgementTryRebuke(actor);

    public float SpeedFactor(AnklagerAI anklager)
        => anklager != null ? anklager.JudgementSpeedFactor : 1f;

    public bool StruckRecently(AnklagerActor actor)
        => Strikes.StruckRecently(actor, Time.timeAsDouble);

    /// <summary>
    /// Any actor that is not an enemy counts as judgeable; only enemies are checked.
    /// </summary>
    public bool CanBeJudged(AnklagerActor actor)
        => !actor.IsEnemy || CanBeJudged(AnklagerActors.Enemy(actor));

    internal static bool CanBeJudged(EnemyAI enemy)
    {
        return enemy != null && enemy.enemyType != null &&
               AnklagerJudgementRules.CanBeJudged(enemy.enemyType.canDie, enemy.enemyType.canBeDestroyed,
                   Removal(enemy), Plugin.ModConfig.RemoveUnkillableEnemies.Value);
    }

    internal static AnklagerEnemyRemoval Removal(EnemyAI enemy)
    {
        // CadaverGrowthAI is matched with is, which includes subclasses, while the two audited
        // types are matched exactly, so their subclasses fall to Vanilla.
        if (enemy is CadaverGrowthAI)
            return AnklagerEnemyRemoval.Never;
        Type type = enemy.GetType();
        if (type == typeof(DressGirlAI) || type == typeof(ButlerBeesEnemyAI))
            return AnklagerEnemyRemoval.Audited;
        return AnklagerEnemyRemoval.Vanilla;
    }

    /// <summary>
    /// The vehicle a player is parented to, or none. `overridePhysicsParent` takes
    /// precedence over `physicsParent`.
    /// </summary>
    private static Transform OwnVehicle(PlayerControllerB player)
    {
        Transform parent = player == null ? null
            : player.overridePhysicsParent != null ? player.overridePhysicsParent : player.physicsParent;
        VehicleController vehicle = parent != null ? parent.GetComponentInParent<VehicleController>() : null;
        return vehicle != null ? vehicle.transform : null;
    }

    /// <summary>
    /// False when anything stands between the two points. Hits on the target's own
    /// vehicle are stepped over and the test goes on past them.
    /// </summary>
    private static bool IsClear(Vector3 from, Vector3 to, Transform ignoredVehicle)
    {
        Vector3 offset = to - from;
        float length = offset.magnitude;
        // Points less than a millimetre apart count as clear.
        if (length < 0.001f)
            return true;

        Vector3 dir = offset / length;
        float travelled = 0f;
        for (int pass = 0; pass < MaxCoverPasses; pass++)
        {
            if (!Physics.Raycast(from + dir * travelled, dir, out RaycastHit hit, length - travelled, CoverMask,
                    QueryTriggerInteraction.Ignore))
            {
                return true;
            }

            // Any hit that is not part of the target's own vehicle blocks the line.
            if (ignoredVehicle == null || !hit.collider.transform.IsChildOf(ignoredVehicle))
                return false;

            // After a vehicle hit, the next cast starts 1 cm past it; for example, a hit 3.2 m
            // along a 10 m line resumes at 3.21 m with 6.79 m left.
            travelled += hit.distance + CoverStepMetres;
            if (travelled >= length)
                return true;
        }

        // Sixteen vehicle hits in a row without reaching the end count as blocked.
        return false;
    }
}
