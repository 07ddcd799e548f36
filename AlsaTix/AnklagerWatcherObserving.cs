/*
 * Each tick, after the teleport pause and the heard-scene check, keeps a present observed body. It
 * then updates the glance and look, steps the observe plan on a view of that body and applies the
 * result; a heard scene chains to Suspicious. When no body can be picked it holds, facing ahead,
 * and the end of a slice makes it pick again and restart the plan.
 */
using UnityEngine;

namespace AlsaTix
{
    /// The watcher picks one body to observe and follows its observe plan on it, picking again when the body
    /// is gone or a slice ends.
    internal sealed class AnklagerWatcherObserving : IAnklagerBehaviour
    {
        private readonly AnklagerAI _anklager;
        private readonly IAnklagerWatcherDice _dice;
        private readonly AnklagerWatcherObservePlan _plan = new AnklagerWatcherObservePlan();
        private AnklagerActor _observed;

        internal AnklagerWatcherObserving(AnklagerAI anklager, IAnklagerWatcherDice dice)
        {
            _anklager = anklager;
            _dice = dice;
        }

        public void Enter(in AnklagerDecision decision, AnklagerState previous)
        {
            _plan.Begin();
            // The pick may come back None; Tick then tries again on every tick.
            _observed = _anklager.WatcherPickObserved(Time.time);
        }

        public AnklagerStep Tick(float dt)
        {
            if (AnklagerWatcherBehaviours.Paused(_anklager))
            {
                return AnklagerStep.Running;
            }
            float now = Time.time;
            if (_anklager.WatcherTakeHeardScene(now))
            {
                return AnklagerStep.Chain(AnklagerState.Suspicious);
            }
            // A body that is no longer present triggers a new pick before the plan is stepped.
            if (_observed.IsNone || !AnklagerActors.IsPresent(_observed))
            {
                _observed = _anklager.WatcherPickObserved(now);
            }
            if (_observed.IsNone)
            {
                // Nobody to observe: hold, facing ahead.
                _anklager.WatcherWriteLook(_anklager.WatcherLookAt(now));
                _anklager.WatcherApply(AnklagerWatcherStep.Hold(AnklagerWatcherFacing.Ahead, AnklagerClip.Locomotion), AnklagerActor.None, default, dt);
                return AnklagerStep.Running;
            }
            _anklager.WatcherGlance(now);
            _anklager.WatcherWriteLook(_anklager.WatcherLookAt(now));
            AnklagerWatcherStep step = _plan.Step(_anklager.WatcherView(_observed, now), dt, _dice);
            _anklager.WatcherApply(step, _observed, default, dt);
            if (step.EndSlice)
            {
                // The plan restarts after the new pick, so every slice begins fresh on whoever was
                // picked.
                _observed = _anklager.WatcherPickObserved(now);
                _plan.Begin();
            }
            return AnklagerStep.Running;
        }

        public void Exit(AnklagerExit reason) => AnklagerWatcherBehaviours.Leave(_anklager);

        public bool CanBeInterrupted(in AnklagerDecision by) => true;
    }
}
