/*
 * Drives an anklager through judging a known guilty subject, from hunting it down to the frozen
 * prelude that hands over to the attack. Enter marks the run to quit at once when the subject
 * cannot be judged or is not known guilty. Otherwise each Tick finds the subject's aim point,
 * feeds distance, exposure and steering flags into the judge sequence, and acts on the events it
 * returns: giving up, asking for a teleport or starting the prelude. The Finished event chains
 * into Attacking, and Exit undoes the freeze and judgement effect unless the sequence finished.
 */
using UnityEngine;

namespace AlsaTix;

internal sealed class AnklagerJudgementJudging(AnklagerAI anklager) : IAnklagerBehaviour
{
    private const double TeleportAskSeconds = 0.5;
    private const float HeadTurnDegreesPerSecond = 160f;
    private const float WindowDistanceTolerance = 3.81f;
    private const float JudgementTollPitch = 0.92f;
    private const float JudgementGuiltOnLockedSpike = 0.95f;
    private const float JudgementGuiltSeconds = 2.5f;

    private readonly AnklagerAI _anklager = anklager;
    private AnklagerActor _accused;
    private bool _quit;
    private bool _preludeStarted;
    private double _lastTeleportAsk;
    private readonly AnklagerJudgeSequence _sequence = new();

    public void Enter(in AnklagerDecision decision, AnklagerState previous)
    {
        _accused = decision.Subject;
        _sequence.Begin();
        _quit = !AnklagerSeams.Judgement.CanBeJudged(_accused) ||
                !AnklagerSeams.Ledger.IsKnownGuilty(_anklager, _accused);
        _preludeStarted = false;
        _lastTeleportAsk = double.NegativeInfinity;
        _anklager.HostPlayClip(AnklagerClip.Locomotion);
        _anklager.HostRaiseGlow(AnklagerJudgementRules.StageGlow(AnklagerStage.FinalJudgement));
    }

    public AnklagerStep Tick(float dt)
    {
        if (_quit)
            return AnklagerStep.Done;

        // When the subject's points cannot be found, the behaviour keeps waiting instead of
        // ending.
        if (!AnklagerActors.TryGetPoints(_accused, out _, out _, out Vector3 aim))
            return AnklagerStep.Running;

        // While hunting, the anklager steers for the spot outside the ship from which
        // it can see its target.
        Vector3 steerTo = _sequence.Phase == AnklagerJudgePhase.Hunt
            ? AnklagerSeams.Watcher.OutsideShip(_anklager, aim)
            : aim;
        // steerTo differs from aim only while hunting and when OutsideShip returned a different
        // point, which is what aimed marks.
        bool aimed = steerTo != aim;
        // A watch spot is set but the anklager is not outside yet, so no ship watch is noted this
        // frame.
        bool chasingOutside = aimed && !_anklager.isOutside;
        Vector3 at = _anklager.transform.position;
        if (aimed && !chasingOutside)
        {
            AnklagerSeams.Watcher.NoteShipWatch(_anklager, _accused, steerTo,
                Vector3.Distance(at, steerTo) <= WindowDistanceTolerance, dt);
        }

        float range = Plugin.ModConfig.BlastRange.Value;
        float distance = Vector3.Distance(at, aim);
        // The exposure casts run only when the sequence asks for them; otherwise zero is passed
        // in.
        float exposure = _sequence.NeedsExposure(distance, range)
            ? AnklagerSeams.Judgement.Exposure(_anklager, _accused)
            : 0f;
        AnklagerJudgeEvents events = _sequence.Advance(dt, distance, exposure, range, aimed, chasingOutside);

        if ((events & AnklagerJudgeEvents.GaveUp) != 0)
            return AnklagerStep.Done;

        double now = Time.timeAsDouble;
        // Teleport requests are limited to one per half second, however often the sequence wants
        // one.
        if ((events & AnklagerJudgeEvents.WantsTeleport) != 0 && now - _lastTeleportAsk >= TeleportAskSeconds)
        {
            _lastTeleportAsk = now;
            AnklagerSeams.Watcher.TryTeleport(_anklager, AnklagerTeleportMode.Judgement, _accused);
        }

        bool player = _accused.IsPlayer;
        if ((events & AnklagerJudgeEvents.PreludeBegins) != 0)
        {
            _preludeStarted = true;
            _anklager.HostStop();
            _anklager.HostPlayClip(AnklagerClip.Stare);
            _anklager.HostSetEyeMode(AnklagerEyeMode.Charging);
            _anklager.HostPlaySound(AnklagerSound.JudgementToll, 1f, JudgementTollPitch);
            _anklager.HostJudgementFreeze(_accused, AnklagerJudgeSequence.FreezeSeconds, 1f, 0f);
            if (player)
            {
                AnklagerSeams.LocalEffects.HostSpikeGuilt(_accused, JudgementGuiltOnLockedSpike,
                    JudgementGuiltSeconds);
                _anklager.HostFlash(AnklagerActors.Player(_accused), AnklagerJudgeSequence.Flash, ring: false);
            }
        }

        switch (_sequence.Phase)
        {
            case AnklagerJudgePhase.Hunt:
                // A wanted crossing that WaitAcross handles this frame replaces movement.
                // Otherwise the anklager moves toward steerTo at hunting speed and stops within
                // the window tolerance.
                if ((events & AnklagerJudgeEvents.WantsCrossing) == 0 ||
                    !AnklagerSeams.Watcher.WaitAcross(_anklager, _accused, dt))
                {
                    bool reached = _anklager.JudgementMoveTowards(steerTo,
                        _anklager.JudgementSpeed(true),
                        WindowDistanceTolerance);
                    // While it is still travelling to a watch spot, the head keeps turning toward
                    // the subject.
                    if (!reached && aimed)
                        _anklager.JudgementTurnTowards(aim, HeadTurnDegreesPerSecond, dt);
                }
                break;

            case AnklagerJudgePhase.Prelude:
                _anklager.JudgementTurnTowards(aim, HeadTurnDegreesPerSecond, dt);
                _anklager.HostSetGlow(_sequence.PreludeGlow);
                if (player)
                    AnklagerSeams.LocalEffects.HostSetJudgement(_accused, _sequence.PreludeJudgement, _sequence.Frozen);
                break;
        }

        return (events & AnklagerJudgeEvents.Finished) != 0
            ? AnklagerStep.Chain(AnklagerState.Attacking)
            : AnklagerStep.Running;
    }

    public void Exit(AnklagerExit reason)
    {
        _anklager.HostStop();
        if (reason == AnklagerExit.Completed && _sequence.Phase == AnklagerJudgePhase.Finished)
            return; // handed to the blast; Attacking sets its own clip

        // Every other exit, including the early quit, returns to locomotion, and the freeze and
        // judgement effect are undone only if the prelude had begun on a player.
        _anklager.HostPlayClip(AnklagerClip.Locomotion);
        if (_preludeStarted && _accused.IsPlayer)
        {
            _anklager.HostJudgementUnfreeze(_accused);
            AnklagerSeams.LocalEffects.HostSetJudgement(_accused, 0f);
        }
    }

    public bool CanBeInterrupted(in AnklagerDecision by) => false;
}
