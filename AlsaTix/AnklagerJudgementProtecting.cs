/*
 * Protects a victim by confronting the aggressor named in the decision. Enter raises the glow to
 * the larger of the sequence floor and the aggressor's stage glow. Each Tick measures the distance
 * to the aggressor, reports sight only while pursuing, and lets the protect sequence decide on
 * teleport requests and a rebuke with a stare. The anklager turns toward the aggressor in Face and
 * Stare and closes in during Pursue. Finished ends the behaviour, and Exit returns to locomotion.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace AlsaTix;

internal sealed class AnklagerJudgementProtecting(AnklagerAI anklager) : IAnklagerBehaviour
{
    private const float HeadTurnDegreesPerSecond = 160f;
    private const float PursueStopDistance = 5.715f;

    private readonly AnklagerAI _anklager = anklager;
    private AnklagerActor _aggressor;
    private AnklagerActor _victim;
    private readonly AnklagerProtectSequence _sequence = new();

    public void Enter(in AnklagerDecision decision, AnklagerState previous)
    {
        _aggressor = decision.Subject;
        _victim = decision.Victim;
        _sequence.Begin();
        _anklager.HostStop();
        _anklager.HostPlayClip(AnklagerClip.Locomotion);
        _anklager.HostRaiseGlow(Math.Max(AnklagerProtectSequence.GlowFloor,
            AnklagerJudgementRules.StageGlow(AnklagerSeams.Ledger.Stage(_anklager, _aggressor))));
    }

    public AnklagerStep Tick(float dt)
    {
        // With no aim point for the aggressor, the behaviour stays running and tries again on the
        // next tick.
        if (!AnklagerActors.TryGetPoints(_aggressor, out _, out _, out Vector3 aim))
            return AnklagerStep.Running;

        float distance = Vector3.Distance(_anklager.transform.position, aim);
        // Sight is checked only during Pursue; in other phases seen is false without a check.
        bool seen = _sequence.Phase == AnklagerProtectPhase.Pursue &&
            AnklagerSeams.Watcher.CanSee(_anklager, _aggressor);
        AnklagerProtectEvents events = _sequence.Advance(dt, distance, seen);

        // A teleport is tried only when OutsideShip leaves the aim point unchanged. If the protect
        // teleport fails, a teleport behind the aggressor is tried with no victim.
        if ((events & AnklagerProtectEvents.WantsTeleport) != 0 &&
            AnklagerSeams.Watcher.OutsideShip(_anklager, aim) == aim &&
            !AnklagerSeams.Watcher.TryTeleport(_anklager, AnklagerTeleportMode.Protect, _aggressor, _victim))
        {
            AnklagerSeams.Watcher.TryTeleport(_anklager, AnklagerTeleportMode.Behind, _aggressor, AnklagerActor.None);
        }

        if ((events & AnklagerProtectEvents.Rebuke) != 0)
        {
            _anklager.HostStop();
            _anklager.HostJudgementTryRebuke(_aggressor);
            _anklager.HostPlayClip(AnklagerClip.Stare);
        }

        switch (_sequence.Phase)
        {
            case AnklagerProtectPhase.Face:
            case AnklagerProtectPhase.Stare:
                _anklager.JudgementTurnTowards(aim, HeadTurnDegreesPerSecond, dt);
                break;
            case AnklagerProtectPhase.Pursue:
                _anklager.JudgementMoveTowards(aim, _anklager.JudgementSpeed(true), PursueStopDistance);
                break;
        }

        return (events & AnklagerProtectEvents.Finished) != 0 ? AnklagerStep.Done : AnklagerStep.Running;
    }

    public void Exit(AnklagerExit reason)
    {
        _anklager.HostStop();
        _anklager.HostPlayClip(AnklagerClip.Locomotion);
    }

    public bool CanBeInterrupted(in AnklagerDecision by) => false;
}
