using UnityEngine;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Vanilla stun state, read and acted on for an enemy's navigation agent.
    /// </summary>
    internal static class EnemyStun
    {
        /// <summary>
        /// True while a live (non-zero) stun timer or an indefinite stun is in play.
        /// </summary>
        internal static bool IsStunned(this EnemyAI ai)
        {
            // Either condition alone counts: a positive timer, or an indefinite stun count above
            // zero.
            return ai.stunNormalizedTimer > 0f || ai.stunnedIndefinitely > 0;
        }

        /// <summary>
        /// Edge detector for the stun state: reports when a stun has started or ended since
        /// the last call, and updates <paramref name="wasStunned"/>.
        /// </summary>
        internal static StunEdge TrackStun(this EnemyAI ai, ref bool wasStunned)
        {
            bool stunned = ai.IsStunned();
            // With no change since the last call, wasStunned is left as it is.
            if (stunned == wasStunned)
            {
                return StunEdge.None;
            }

            wasStunned = stunned;
            return stunned ? StunEdge.Started : StunEdge.Ended;
        }

        /// <summary>
        /// Stops an enabled on-mesh agent in place.
        /// </summary>
        internal static void HoldAgent(this EnemyAI ai)
        {
            UnityEngine.AI.NavMeshAgent agent = ai.agent;
            // Unity reports an error when isStopped is set on a disabled agent or one not placed
            // on a NavMesh, so those cases are skipped.
            if (agent == null || !agent.enabled || !agent.isOnNavMesh)
            {
                return;
            }

            agent.isStopped = true;
            // Clearing velocity stops the agent at once instead of letting it coast.
            agent.velocity = Vector3.zero;
        }

        /// <summary>
        /// Restores agent pathing once a stun clears.
        /// </summary>
        internal static void ReleaseAgent(this EnemyAI ai)
        {
            UnityEngine.AI.NavMeshAgent agent = ai.agent;
            if (agent == null || !agent.enabled || !agent.isOnNavMesh)
            {
                return;
            }

            agent.isStopped = false;
        }
    }
}
