/*
 * Steps the dormant plan every tick and applies the result to the Anklager against a remembered
 * point. A heard scene chains the state to Suspicious.
 */
using UnityEngine;

namespace AlsaTix
{
    /// Nothing is happening: the watcher follows its dormant plan, wandering now and then, until it hears a scene.
    internal sealed class AnklagerWatcherDormant : IAnklagerBehaviour
    {
        private readonly AnklagerAI _anklager;
        private readonly IAnklagerWatcherDice _dice;
        private readonly AnklagerWatcherDormantPlan _plan = new AnklagerWatcherDormantPlan();
        private Vector3 _point;

        internal AnklagerWatcherDormant(AnklagerAI anklager, IAnklagerWatcherDice dice)
        {
            _anklager = anklager;
            _dice = dice;
        }

        public void Enter(in AnklagerDecision decision, AnklagerState previous)
        {
            _plan.Begin(_dice);
            // The remembered point starts at the body's own position and changes only when the
            // plan asks to wander.
            _point = _anklager.transform.position;
            _anklager.WatcherWriteLook(AnklagerActor.None);
        }

        public AnklagerStep Tick(float dt)
        {
            if (AnklagerWatcherBehaviours.Paused(_anklager))
            {
                // While teleporting, the plan does not advance and no heard scene is taken this
                // tick.
                return AnklagerStep.Running;
            }
            float now = Time.time;
            if (_anklager.WatcherTakeHeardScene(now))
            {
                return AnklagerStep.Chain(AnklagerState.Suspicious);
            }
            AnklagerWatcherStep step = _plan.Step(_anklager.WatcherPointView(_point, now), dt, _dice);
            if (step.Act == AnklagerWatcherAct.Wander)
            {
                // The new point is picked before WatcherApply, so the wander step already acts on
                // it.
                _anklager.WatcherPickWanderPoint(out _point);
            }
            _anklager.WatcherApply(in step, AnklagerActor.None, _point, dt);
            return AnklagerStep.Running;
        }

        public void Exit(AnklagerExit reason) => AnklagerWatcherBehaviours.Leave(_anklager);

        public bool CanBeInterrupted(in AnklagerDecision by) => true;
    }
}
