/*
 * Depending on whether the entering decision names a subject, this state runs in one of two modes.
 * Without a subject, it steps the investigate plan at a heard-scene point until the plan reports
 * Finished, then returns Done. With a subject, it repeats suspicious slices on that subject and
 * restarts the plan at each slice end. In subject mode Tick returns only Running, so the state
 * ends only when another decision interrupts it.
 */
using UnityEngine;

namespace AlsaTix
{
    /// With a subject, the watcher runs suspicious slices on it; without one, it investigates the point of a
    /// heard scene until the investigation finishes.
    internal sealed class AnklagerWatcherSuspicious : IAnklagerBehaviour
    {
        private readonly AnklagerAI _anklager;
        private readonly IAnklagerWatcherDice _dice;
        private readonly AnklagerWatcherSuspiciousPlan _plan = new AnklagerWatcherSuspiciousPlan();
        private readonly AnklagerWatcherInvestigatePlan _investigation = new AnklagerWatcherInvestigatePlan();
        private AnklagerActor _subject;
        private bool _investigating;
        private Vector3 _scene;

        internal AnklagerWatcherSuspicious(AnklagerAI anklager, IAnklagerWatcherDice dice)
        {
            _anklager = anklager;
            _dice = dice;
        }

        public void Enter(in AnklagerDecision decision, AnklagerState previous)
        {
            _subject = decision.Subject;
            _investigating = _subject.IsNone;
            if (_investigating)
            {
                // The point is copied at entry, so later changes to WatcherInvestigatePoint do not
                // move this investigation.
                _scene = _anklager.WatcherInvestigatePoint;
                _anklager.WatcherBeginPoint();
                _investigation.Begin();
                _anklager.WatcherWriteLook(AnklagerActor.None);
                return;
            }
            _plan.Begin(_dice);
        }

        public AnklagerStep Tick(float dt)
        {
            if (AnklagerWatcherBehaviours.Paused(_anklager))
            {
                return AnklagerStep.Running;
            }
            float now = Time.time;
            if (_investigating)
            {
                AnklagerWatcherStep step = _investigation.Step(_anklager.WatcherPointView(_scene, now), dt, _dice);
                _anklager.WatcherApply(step, AnklagerActor.None, _scene, dt);
                // Returning Done here is the only way this state ends by itself.
                return step.Finished ? AnklagerStep.Done : AnklagerStep.Running;
            }
            // Checked before the plan is stepped, so the slice does not advance while the subject
            // is on the other side.
            if (AnklagerWatcherBehaviours.WaitAcross(_anklager, _subject, now, dt))
            {
                return AnklagerStep.Running;
            }
            AnklagerWatcherStep slice = _plan.Step(_anklager.WatcherView(_subject, now), dt, _dice);
            _anklager.WatcherApply(slice, _subject, default, dt);
            if (slice.EndSlice)
            {
                _plan.Begin(_dice);
            }
            return AnklagerStep.Running;
        }

        public void Exit(AnklagerExit reason) => AnklagerWatcherBehaviours.Leave(_anklager);

        /// An investigation yields only to a decision the heard-scene rules let it yield to.
        public bool CanBeInterrupted(in AnklagerDecision by) => !_investigating || AnklagerWatcherHeardScene.InvestigationYieldsTo(by);
    }
}
