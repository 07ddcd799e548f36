/*
 * Runs the haunt as a server-side state machine over one BoiledOneHauntState. Tick is called
 * repeatedly with the current time and the players, and moves between phases by comparing now
 * against absolute deadlines stored in the state or in private fields. Pick chooses a random
 * eligible player and resets the apparition. NoteManifested, NoteVictimLooked,
 * DismissManifestation, TryBeginKill and EndKill are event entry points the caller invokes between
 * ticks. Apparition timing (dwell end, look shortening, the 0.1 s hide delay and the one-shot
 * blink flag) lives outside the struct, so Tick's change check sees it only through Placed. Every
 * call must use the same time base, since all deadlines are absolute.
 */
using System;

namespace RalraTec
{
    /// <summary>
    /// The server's whole decision process: picking a victim, running the countdown, resting, and the
    /// timed disappearance. Once manifested there is a dwell window; within it the scheduled vanish
    /// shortens to 1.8 s (or the dwell, if shorter) the moment the victim looks at the body.
    /// </summary>
    internal sealed class BoiledOneHauntLogic
    {
        /// <summary>
        /// The only data compared by Tick's change check and exposed through State; every field
        /// below is private bookkeeping for the current apparition, kill or cooldowns.
        /// </summary>
        private BoiledOneHauntState _state;
        /// <summary>
        /// Absolute time of the first pick, two seconds after construction.
        /// </summary>
        private readonly double _startTime;
        /// <summary>
        /// Absolute end of the dwell window; 0 means none is scheduled, which disables the timed
        /// vanish in TickHaunting.
        /// </summary>
        private double _manifestEndTime;
        /// <summary>
        /// Set per placement by NoteManifested; a look can shorten the dwell only while this is
        /// true.
        /// </summary>
        private bool _allowLookAcceleration;
        /// <summary>
        /// Latches on the first accepted look, so later looks cannot move the vanish again.
        /// </summary>
        private bool _lookAccelerated;
        /// <summary>
        /// Seconds from a look to the vanish, min(1.8, dwell): a 5 s dwell gives 1.8, a 1 s dwell
        /// gives 1.
        /// </summary>
        private double _lookVanishSeconds;
        /// <summary>
        /// Marks a committed vanish; the body is hidden once now reaches _vanishHideTime, 0.1 s
        /// after the commit.
        /// </summary>
        private bool _vanishing;
        private double _vanishHideTime;
        /// <summary>
        /// One-shot flag handed out by ConsumeVanishBlinkDue.
        /// </summary>
        private bool _vanishBlinkPending;
        /// <summary>
        /// Start of the kill; Tick leaves Killing 8 s after it unless EndKill comes first.
        /// </summary>
        private double _killStartTime;
        /// <summary>
        /// Per-slot time before which that slot cannot be picked; allocated on the first
        /// LeaveKilling and sized to the players array at that moment.
        /// </summary>
        private double[] _repickTimes;

        public BoiledOneHauntLogic(double now)
        {
            // -1 means no victim; every slot check treats negative values as out of range.
            _state.TargetSlot = -1;
            _startTime = now + 2.0;
        }

        /// <summary>
        /// The state is a struct, so callers get a copy and cannot change the logic through it.
        /// </summary>
        public BoiledOneHauntState State => _state;
        public bool IsManifested => _state.Phase == BoiledOnePhase.Haunting && !_state.TargetInShip && _state.Placed;
        public bool IsVanishing => _vanishing;
        /// <summary>True while the current placement may be marked by any watcher's direct look.</summary>
        public bool WantsLookCheck => IsManifested && !_vanishing && _allowLookAcceleration && !_lookAccelerated;
        public double ManifestEndTime => _manifestEndTime;

        /// <summary>
        /// Consumes the blink owed to the dwell window's end. The blink is raised the instant the vanish
        /// is scheduled, not when the body is removed.
        /// </summary>
        public bool ConsumeVanishBlinkDue()
        {
            if (!_vanishBlinkPending)
            {
                return false;
            }
            // Returns true at most once per scheduled vanish; ClearApparition also drops a flag
            // that was never consumed.
            _vanishBlinkPending = false;
            return true;
        }

        /// <summary>Advances the phase whose time has come. Returns whether the state changed.</summary>
        public bool Tick(double now, BoiledOneHauntPlayer[] players, int playerCount,
                         in BoiledOneHauntSettings settings, Random random)
        {
            // Copied before the switch so any branch's change to the struct shows up in the return
            // value via its Equals.
            BoiledOneHauntState before = _state;
            switch (_state.Phase)
            {
                case BoiledOnePhase.Dormant:
                    // Dormant and Resting both end in a fresh pick once their deadline passes.
                    if (now >= _startTime)
                    {
                        Pick(now, players, playerCount, settings, random);
                    }
                    break;

                case BoiledOnePhase.Resting:
                    if (now >= _state.RestEndTime)
                    {
                        Pick(now, players, playerCount, settings, random);
                    }
                    break;

                case BoiledOnePhase.Killing:
                    // Until the 8 s are up, only the victim's in-ship flag is mirrored into the
                    // state.
                    if (now >= _killStartTime + 8.0)
                    {
                        LeaveKilling(now, players, playerCount, settings, random);
                    }
                    else if (_state.TargetSlot >= 0 && _state.TargetSlot < playerCount)
                    {
                        _state.TargetInShip = players[_state.TargetSlot].InShip;
                    }
                    break;

                default:
                    // Haunting and any other phase value go through TickHaunting.
                    TickHaunting(now, players, playerCount, settings, random);
                    break;
            }
            return !before.Equals(_state);
        }

        /// <summary>
        /// Records a body placement for the current victim; ignored outside Haunting or while the
        /// victim is in the ship. Each call clears earlier timing and bumps Placement. A
        /// non-positive dwellSeconds leaves _manifestEndTime at 0, so no timed vanish is scheduled
        /// and look shortening stays off.
        /// </summary>
        public void NoteManifested(double now, double dwellSeconds, bool instantPlacement = true,
                                   bool allowLookAcceleration = false)
        {
            if (_state.Phase != BoiledOnePhase.Haunting || _state.TargetInShip)
            {
                return;
            }
            ClearApparition();
            _state.Placed = true;
            _state.InstantPlacement = instantPlacement;
            // In an unchecked context the cast wraps 65535 back to 0.
            _state.Placement = (ushort)(_state.Placement + 1);
            if (dwellSeconds > 0.0)
            {
                _manifestEndTime = now + dwellSeconds;
                _allowLookAcceleration = allowLookAcceleration;
                _lookVanishSeconds = Math.Min(1.8, dwellSeconds);
            }
        }

        /// <summary>A living, in-run worker's direct local look confirmed the current placement.</summary>
        public void NoteVictimLooked(double now)
        {
            if (!WantsLookCheck)
            {
                return;
            }
            _lookAccelerated = true;
            double acceleratedVanish = now + _lookVanishSeconds;
            // A look can only shorten the window: dwell ending at 10.0 and a look at 9.5 gives
            // 11.3, so the end stays 10.0; a look at 3.0 moves it to 4.8.
            if (_manifestEndTime <= 0.0 || acceleratedVanish < _manifestEndTime)
            {
                _manifestEndTime = acceleratedVanish;
            }
        }

        /// <summary>Removes the current placement without bumping the placement counter.</summary>
        public void DismissManifestation()
        {
            if (_state.Phase != BoiledOnePhase.Haunting)
            {
                return;
            }
            // Clearing the timing stops a pending vanish or blink from firing for the removed
            // body.
            ClearApparition();
            _state.Placed = false;
            _state.InstantPlacement = false;
        }

        /// <summary>Starts the kill while the victim is present and outside the ship.</summary>
        public bool TryBeginKill(double now, BoiledOneHauntPlayer[] players, int playerCount,
                                 in BoiledOneHauntSettings settings,
                                 BoiledOneKillTrigger trigger = BoiledOneKillTrigger.Exhaustion)
        {
            if (!settings.KillEnabled || _state.Phase != BoiledOnePhase.Haunting || !_state.IsPresent)
            {
                return false;
            }
            // Proximity never promotes a committed vanish.
            if (trigger == BoiledOneKillTrigger.Proximity && _vanishing)
            {
                return false;
            }
            if (_state.TargetSlot < 0 || _state.TargetSlot >= playerCount)
            {
                return false;
            }
            BoiledOneHauntPlayer victim = players[_state.TargetSlot];
            if (!victim.Alive || victim.InShip)
            {
                return false;
            }
            // A non-proximity trigger can still take over a committed vanish; clearing cancels its
            // hide and blink. FrozenTime and _killStartTime both record the kill start.
            ClearApparition();
            _state.Phase = BoiledOnePhase.Killing;
            _state.KillTrigger = trigger;
            _state.FrozenTime = now;
            _killStartTime = now;
            return true;
        }

        /// <summary>Ends the kill phase and moves on to the next pick.</summary>
        public bool EndKill(double now, BoiledOneHauntPlayer[] players, int playerCount,
                            in BoiledOneHauntSettings settings, Random random)
        {
            if (_state.Phase != BoiledOnePhase.Killing)
            {
                return false;
            }
            LeaveKilling(now, players, playerCount, settings, random);
            return true;
        }

        /// <summary>
        /// Steps run in order: replace an invalid or dead target, track ship entry and exit to
        /// freeze or resume the countdown, expire the countdown into Resting, and only then run the
        /// dwell and vanish timers for a placed body.
        /// </summary>
        private void TickHaunting(double now, BoiledOneHauntPlayer[] players, int playerCount,
                                  in BoiledOneHauntSettings settings, Random random)
        {
            int target = _state.TargetSlot;
            // A dead or out-of-range target is replaced at once, without setting a repick
            // cooldown.
            if (target < 0 || target >= playerCount || !players[target].Alive)
            {
                Pick(now, players, playerCount, settings, random);
                return;
            }

            bool inShip = players[target].InShip;
            if (inShip && !_state.TargetInShip)
            {
                // Ship entry: the body vanishes instantly and the countdown clock stops.
                _state.TargetInShip = true;
                _state.FrozenTime = now;
                _state.Placed = false;
                _state.InstantPlacement = false;
                ClearApparition();
            }
            else if (!inShip && _state.TargetInShip)
            {
                _state.TargetInShip = false;
                if (_state.CountdownSeconds > 0.0f)
                {
                    // Shifts the deadline by the time spent inside: end 30, entry at 20, exit at
                    // 26 gives a new end of 36, keeping the 10 s that remained.
                    _state.CountdownEndTime += now - _state.FrozenTime;
                }
                _state.FrozenTime = 0.0;
            }

            // Expiry is only checked outside the ship, so the countdown cannot run out while it is
            // frozen.
            if (_state.CountdownSeconds > 0.0f && !_state.TargetInShip && now >= _state.CountdownEndTime)
            {
                ClearApparition();
                // A fresh state drops the target, countdown and flags; only Placement carries
                // over, so the counter keeps rising across haunts.
                _state = new BoiledOneHauntState
                {
                    Phase = BoiledOnePhase.Resting,
                    TargetSlot = -1,
                    Placement = _state.Placement,
                    RestEndTime = now + settings.RestSeconds
                };
                return;
            }

            if (!_state.TargetInShip && _state.Placed)
            {
                // Every source converges on one scheduled vanish at the end of the dwell window.
                if (!_vanishing && _manifestEndTime > 0.0 && now >= _manifestEndTime)
                {
                    _vanishing = true;
                    // The body stays 0.1 s past the commit, and the blink flag is raised now,
                    // before the hide.
                    _vanishHideTime = now + 0.1;
                    _vanishBlinkPending = true;
                }
                // One blink, then it is gone.
                if (_vanishing && now >= _vanishHideTime)
                {
                    // Clearing resets _vanishing, so the next NoteManifested starts clean;
                    // Placement is not changed here.
                    ClearApparition();
                    _state.Placed = false;
                    _state.InstantPlacement = false;
                }
            }
        }

        /// <summary>
        /// Resets every apparition timer and flag in the private fields only; callers update Placed
        /// and InstantPlacement in _state themselves.
        /// </summary>
        private void ClearApparition()
        {
            _manifestEndTime = 0.0;
            _allowLookAcceleration = false;
            _lookAccelerated = false;
            _lookVanishSeconds = 0.0;
            _vanishing = false;
            _vanishHideTime = 0.0;
            // A blink owed to a hide that never happens must not surface out of context later.
            _vanishBlinkPending = false;
        }

        private bool IsEligible(double now, int slot, BoiledOneHauntPlayer[] players)
        {
            BoiledOneHauntPlayer player = players[slot];
            // Slots beyond the cooldown array, or any slot before the array exists, count as not
            // cooling.
            bool cooling = _repickTimes != null && slot < _repickTimes.Length && now < _repickTimes[slot];
            return player.Alive && !player.InShip && !player.HauntedByOther && !cooling;
        }

        private void LeaveKilling(double now, BoiledOneHauntPlayer[] players, int playerCount,
                                  in BoiledOneHauntSettings settings, Random random)
        {
            if (_repickTimes == null)
            {
                // Sized from players.Length rather than playerCount, so any index valid for the
                // array fits.
                _repickTimes = new double[players.Length];
            }
            // A claimed survivor is immune to being picked again for a moment.
            if (_state.TargetSlot >= 0 && _state.TargetSlot < _repickTimes.Length)
            {
                // Example: the victim in slot 1 leaving at time 50 cannot be picked before 52; if
                // it is the only eligible player, Pick leaves TargetSlot at -1.
                _repickTimes[_state.TargetSlot] = now + 2.0;
            }
            Pick(now, players, playerCount, settings, random);
        }

        /// <summary>
        /// Two passes: the first counts eligible slots, the second walks to the random index among
        /// them, giving each an equal chance. Example: eligible slots 0, 2 and 3 with
        /// random.Next(3) returning 1 picks slot 2.
        /// </summary>
        private void Pick(double now, BoiledOneHauntPlayer[] players, int playerCount,
                          in BoiledOneHauntSettings settings, Random random)
        {
            ClearApparition();
            int eligible = 0;
            for (int slot = 0; slot < playerCount; slot++)
            {
                if (IsEligible(now, slot, players))
                {
                    eligible++;
                }
            }
            // With nobody eligible, Phase keeps the enum's default value and TargetSlot stays -1.
            BoiledOneHauntState next = new BoiledOneHauntState
            {
                TargetSlot = -1,
                Placement = _state.Placement
            };
            if (eligible > 0)
            {
                int pick = random.Next(eligible);
                for (int slot = 0; slot < playerCount; slot++)
                {
                    if (IsEligible(now, slot, players) && pick-- == 0)
                    {
                        next.TargetSlot = slot;
                        break;
                    }
                }
                next.Phase = BoiledOnePhase.Haunting;
                // When disabled the countdown fields stay 0, and TickHaunting treats
                // CountdownSeconds 0 as no countdown.
                if (settings.CountdownEnabled)
                {
                    next.CountdownSeconds = settings.CountdownSeconds;
                    next.CountdownEndTime = now + settings.CountdownSeconds;
                }
            }
            _state = next;
        }
    }
}
