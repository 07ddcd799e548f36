/*
 * Runs the kill on two sides. On the server, each frame gathers the target's distance, loss and
 * ship state and hands them to a BoiledOneKillHost, which times a committed kill and ends it, or,
 * between kills, tries a proximity kill at spaced intervals. On every instance, Update watches for
 * the Killing phase with the local player as the target and starts the local victim hold once, on
 * the frame that kill begins.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace RalraTec
{
    /// <summary>
    /// The server ticks the kill timeline and ends the kill; the targeted
    /// player starts the local victim hold when the kill begins.
    /// </summary>
    [DisallowMultipleComponent]
    internal sealed class BoiledOneKill : MonoBehaviour
    {
        /// <summary>
        /// Server-side clocks live here for the component's whole life, so the victim reference and
        /// the retry timer carry over from frame to frame.
        /// </summary>
        readonly BoiledOneKillHost _host = new BoiledOneKillHost();

        IBoiledOneHaunt _haunt;
        EnemyAI _enemy;
        BoiledOneVictimHold _hold;
        /// <summary>
        /// Last frame's local-kill state, so the hold starts only on the rising edge and not on
        /// every frame of the kill.
        /// </summary>
        bool _wasLocalKill;

        void Start()
        {
            _haunt = GetComponent<IBoiledOneHaunt>();
            _enemy = GetComponent<EnemyAI>();
            if (_haunt == null || _enemy == null)
            {
                // Disabling the component stops Update from ever running with a missing haunt or
                // enemy.
                enabled = false;
            }
        }

        void Update()
        {
            if (_enemy.IsServer && _enemy.IsSpawned)
            {
                TickHost();
            }

            // This runs on the server too, so a host whose own player is the target also gets the
            // hold.
            bool localKill = _haunt.Phase == BoiledOnePhase.Killing && _haunt.IsLocalTarget;
            if (localKill && !_wasLocalKill)
            {
                BeginLocalHold(_haunt.Target);
            }

            _wasLocalKill = localKill;
        }

        void TickHost()
        {
            PlayerControllerB target = _haunt.Target;
            bool targetLost = target == null || target.isPlayerDead || !target.isPlayerControlled ||
                              target.disconnectedMidGame;
            // With no target, or the creature not present, the distance is infinite, so the
            // proximity check always refuses.
            float toTargetSqr = target != null && _haunt.IsPresent
                ? (transform.position - target.transform.position).sqrMagnitude
                : float.PositiveInfinity;
            // The target counts as in the ship if either the haunt's view or the player's own flag
            // says so.
            bool targetInShip = _haunt.TargetInShip || (target != null && target.isInHangarShipRoom);
            _host.Tick(_haunt, toTargetSqr, targetLost, targetInShip, Time.deltaTime);
        }

        void BeginLocalHold(PlayerControllerB target)
        {
            GameNetworkManager network = GameNetworkManager.Instance;
            // Only the owning local player, alive and controlled, starts a hold; other instances
            // leave it to that client.
            if (target == null || network == null || target != network.localPlayerController ||
                !target.IsOwner || target.isPlayerDead || !target.isPlayerControlled)
            {
                return;
            }

            // The hold component is looked up or added once, then reused for later kills.
            if (_hold == null)
            {
                _hold = GetComponent<BoiledOneVictimHold>();
                if (_hold == null)
                {
                    _hold = gameObject.AddComponent<BoiledOneVictimHold>();
                }
            }

            _hold.Begin(target, _haunt, _enemy.creatureAnimator, _haunt.KillTrigger);
        }
    }

    /// <summary>Pure server clock for a committed kill and the proximity attempt clock.</summary>
    internal sealed class BoiledOneKillHost
    {
        PlayerControllerB _victim;
        float _killSeconds;
        /// <summary>
        /// The timer starts at the retry gap so the very first proximity attempt is not delayed.
        /// </summary>
        float _secondsSinceRefusal = BoiledOneKillTimeline.ProximityRetrySeconds;

        internal void Tick(
            IBoiledOneHaunt haunt,
            float sqrDistanceMetres,
            bool targetLost,
            bool targetInShip,
            float deltaTime)
        {
            if (haunt.Phase == BoiledOnePhase.Killing)
            {
                PlayerControllerB currentVictim = haunt.Target;
                // A new victim restarts the clock at zero without adding this frame's time. Later
                // frames of the same kill add deltaTime.
                if (!ReferenceEquals(currentVictim, _victim))
                {
                    _victim = currentVictim;
                    _killSeconds = 0f;
                }
                else
                {
                    _killSeconds += deltaTime;
                }

                // The kill ends when the target is lost, reaches the ship, or the clock reaches
                // ClipSeconds (5 s).
                if (BoiledOneKillTimeline.HostEndsKill(_killSeconds, targetLost, targetInShip))
                {
                    _victim = null;
                    haunt.EndKill();
                }

                return;
            }

            // Clearing the victim outside Killing means the next kill, even on the same player,
            // starts its clock from zero.
            _victim = null;

            // The timer only resets on a refused attempt, so a refusal waits at least
            // ProximityRetrySeconds (0.5 s) before the next try.
            _secondsSinceRefusal += deltaTime;
            if (BoiledOneKillTimeline.ProximityKillDue(
                    haunt.Phase,
                    haunt.IsPresent,
                    targetInShip,
                    sqrDistanceMetres,
                    _secondsSinceRefusal))
            {
                if (!haunt.TryBeginKill(BoiledOneKillTrigger.Proximity))
                {
                    _secondsSinceRefusal = 0f;
                }
            }
        }
    }
}
