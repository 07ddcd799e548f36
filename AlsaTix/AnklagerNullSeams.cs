/*
 * Implementations of the favor, judgement, ledger, local-effects and watcher interfaces that keep
 * no state and answer every query with a fixed neutral value. Tiers are Neutral; multipliers and
 * speed factors are 1; scores, exposure and intensity are 0; stages are Peaceful; actors are None.
 * Nearly every yes-or-no question answers false, and the void methods do nothing.
 */
using UnityEngine;

namespace AlsaTix
{
    /// Null implementations: neutral answers for every seam.
    internal sealed class AnklagerNoFavor : IAnklagerFavor
    {
        public AnklagerFavorTier Tier(AnklagerActor actor) => AnklagerFavorTier.Neutral;

        public float ProtectMultiplier(AnklagerActor victim) => 1f;
    }

    /// <summary>
    /// CanBeJudged answers true while BlastReady and CanBlast answer false, so anyone may be judged
    /// but this class never allows a blast.
    /// </summary>
    internal sealed class AnklagerNoJudgement : IAnklagerJudgement
    {
        public float Exposure(AnklagerAI anklager, AnklagerActor actor) => 0f;

        public bool BlastReady(AnklagerAI anklager) => false;

        public bool CanBlast(AnklagerAI anklager, AnklagerActor actor) => false;

        public bool TryRebuke(AnklagerAI anklager, AnklagerActor actor) => false;

        public float SpeedFactor(AnklagerAI anklager) => 1f;

        public bool StruckRecently(AnklagerActor actor) => false;

        public bool CanBeJudged(AnklagerActor actor) => true;
    }

    /// <summary>
    /// Every actor stays Peaceful with a score of 0 and is never known guilty; rebukes and
    /// forgiveness are ignored, so the answers never change.
    /// </summary>
    internal sealed class AnklagerNoLedger : IAnklagerLedger
    {
        public float Score(AnklagerAI anklager, AnklagerActor actor) => 0f;

        public AnklagerStage Stage(AnklagerAI anklager, AnklagerActor actor) => AnklagerStage.Peaceful;

        public bool IsKnownGuilty(AnklagerAI anklager, AnklagerActor actor) => false;

        public AnklagerStage GlobalStage(AnklagerActor actor) => AnklagerStage.Peaceful;

        public AnklagerStage KnownStage(AnklagerActor actor) => AnklagerStage.Peaceful;

        public void NoteRebuke(AnklagerAI anklager, AnklagerActor actor) { }

        public void Forgive(AnklagerActor actor) { }
    }

    /// <summary>
    /// Incoming guilt, flashes, bursts and sounds are all dropped, and the local intensity reads 0.
    /// </summary>
    internal sealed class AnklagerNoLocalEffects : IAnklagerLocalEffects
    {
        public void HostSpikeGuilt(AnklagerActor player, float intensity, float seconds) { }

        public void HostSetJudgement(AnklagerActor player, float judgement, bool paralysed) { }

        public void ReceiveGuilt(in AnklagerGuiltState state) { }

        public void ReceiveFlash(float strength, bool ring) { }

        public void ReceiveBurst(AnklagerBurst kind, Vector3 position, float scale) { }

        public void ReceiveSound(AnklagerAI anklager, AnklagerSound sound, float volume, float pitch) { }

        public float LocalGuiltIntensity() => 0f;
    }

    internal sealed class AnklagerNoWatcher : IAnklagerWatcher
    {
        /// <summary>
        /// Target is None, all sight and nearby checks and teleport attempts answer false, and
        /// IsTeleporting is always false.
        /// </summary>
        public AnklagerActor Target(AnklagerAI anklager) => AnklagerActor.None;

        public bool CanSee(AnklagerAI anklager, AnklagerActor actor) => false;

        public bool CanSee(AnklagerAI anklager, Vector3 point) => false;

        public bool CanSeeAround(AnklagerAI anklager, AnklagerActor actor) => false;

        /// No living world on the null path, so no one is nearby.
        public bool SomeoneNearby(AnklagerAI anklager) => false;

        public bool TryTeleport(AnklagerAI anklager, AnklagerTeleportMode mode, AnklagerActor target, AnklagerActor victim, bool urgent) => false;

        public bool IsTeleporting(AnklagerAI anklager) => false;

        /// <summary>
        /// The goal comes back unchanged rather than moved outside any ship.
        /// </summary>
        public Vector3 OutsideShip(AnklagerAI anklager, Vector3 goal) => goal;

        public bool WaitAcross(AnklagerAI anklager, AnklagerActor actor, float dt) => false;

        public void NoteShipWatch(AnklagerAI anklager, AnklagerActor accused, Vector3 point, bool standing, float dt) { }
    }
}
