/*
 * Declares the contracts the Anklager code works through: a state's behaviour, actor and
 * sight-line probes, favour, the guilt ledger, crime events, the watcher's sight and teleports,
 * judgement checks, local effects and the world the witness ledger reads. None of them holds state
 * or code, so every result comes from whatever implements it. Two are generic over the point or
 * watcher type, so the same logic can run on types other than Unity's.
 */
using System;
using UnityEngine;

namespace AlsaTix
{
    /// <summary>
    /// One state's behaviour, driven by the brain.
    /// </summary>
    internal interface IAnklagerBehaviour
    {
        /// <summary>
        /// The decision is passed by read-only reference, so the behaviour cannot reassign the
        /// caller's value; previous is the state the brain is leaving.
        /// </summary>
        void Enter(in AnklagerDecision decision, AnklagerState previous);

        AnklagerStep Tick(float dt);

        void Exit(AnklagerExit reason);

        /// <summary>
        /// The decision that wants to take over is also passed read-only, so asking cannot alter
        /// it.
        /// </summary>
        bool CanBeInterrupted(in AnklagerDecision by);
    }

    /// <summary>
    /// Whether an actor is still in the world.
    /// </summary>
    internal interface IAnklagerActorProbe
    {
        bool IsPresent(AnklagerActor actor);
    }

    /// <summary>
    /// The ground judgement moves over: the ship rule and distances.
    /// </summary>
    internal interface IAnklagerJudgementGround<TPoint>
    {
        /// <summary>
        /// Maps a goal point to one that keeps the ship rule, in whatever point type TPoint is.
        /// </summary>
        TPoint OutsideShip(TPoint goal);

        /// <summary>
        /// A squared distance, so callers compare it with a squared radius and skip a square root:
        /// a radius of 3 is tested against 9.
        /// </summary>
        float SqrDistance(TPoint a, TPoint b);
    }

    /// <summary>
    /// Casts the sight line from a distance along it; `character` is true when the nearest blocker
    /// is a character that may be stepped past.
    /// </summary>
    internal interface IAnklagerWatcherLineCaster
    {
        /// <summary>
        /// Both out values must be written by any implementation, whatever it returns; from and
        /// length are distances along the sight line.
        /// </summary>
        bool Nearest(float from, float length, out float distance, out bool character);
    }

    internal interface IAnklagerFavorSight
    {
        bool Perceives(AnklagerActor actor);
    }

    internal interface IAnklagerFavorRoster
    {
        bool IsSpawned(AnklagerActor enemy);
    }

    internal interface IAnklagerHealerCandidates
    {
        /// <summary>
        /// Candidates are read by index, from 0 to Count - 1, through Distance and Sees.
        /// </summary>
        int Count { get; }

        float Distance(int index);

        bool Sees(int index);
    }

    internal interface IAnklagerFavor
    {
        AnklagerFavorTier Tier(AnklagerActor actor);

        float ProtectMultiplier(AnklagerActor victim);
    }

    internal interface IAnklagerLedger
    {
        float Score(AnklagerAI anklager, AnklagerActor actor);

        AnklagerStage Stage(AnklagerAI anklager, AnklagerActor actor);

        bool IsKnownGuilty(AnklagerAI anklager, AnklagerActor actor);

        AnklagerStage GlobalStage(AnklagerActor actor);

        AnklagerStage KnownStage(AnklagerActor actor);

        void NoteRebuke(AnklagerAI anklager, AnklagerActor actor);

        void Forgive(AnklagerActor actor);
    }

    internal interface IAnklagerWitness
    {
        event Action<AnklagerHarm> Harmed;

        event Action<AnklagerCrime> CrimeCommitted;

        /// <summary>
        /// Unlike CrimeCommitted, this event also names the shell that perceived the crime.
        /// </summary>
        event Action<AnklagerAI, AnklagerCrime> CrimePerceived;

        event Action<AnklagerActor> Forgiven;

        bool IsWitnessed(AnklagerActor actor, Vector3 scene);

        bool IsHarmlessCreature(AnklagerActor actor);
    }

    internal interface IAnklagerWatcher
    {
        AnklagerActor Target(AnklagerAI anklager);

        bool CanSee(AnklagerAI anklager, AnklagerActor actor);

        /// <summary>
        /// Overload that tests a fixed point instead of an actor.
        /// </summary>
        bool CanSee(AnklagerAI anklager, Vector3 point);

        bool CanSeeAround(AnklagerAI anklager, AnklagerActor actor);

        bool SomeoneNearby(AnklagerAI anklager);

        /// <summary>
        /// victim and urgent may be left out; victim then takes its type's default value.
        /// </summary>
        bool TryTeleport(AnklagerAI anklager, AnklagerTeleportMode mode, AnklagerActor target,
            AnklagerActor victim = default, bool urgent = false);

        bool IsTeleporting(AnklagerAI anklager);

        Vector3 OutsideShip(AnklagerAI anklager, Vector3 goal);

        bool WaitAcross(AnklagerAI anklager, AnklagerActor actor, float dt);

        void NoteShipWatch(AnklagerAI anklager, AnklagerActor accused, Vector3 point, bool standing, float dt);
    }

    internal interface IAnklagerJudgement
    {
        float Exposure(AnklagerAI anklager, AnklagerActor actor);

        bool BlastReady(AnklagerAI anklager);

        bool CanBlast(AnklagerAI anklager, AnklagerActor actor);

        bool TryRebuke(AnklagerAI anklager, AnklagerActor actor);

        float SpeedFactor(AnklagerAI anklager);

        bool StruckRecently(AnklagerActor actor);

        bool CanBeJudged(AnklagerActor actor);
    }

    internal interface IAnklagerLocalEffects
    {
        void HostSpikeGuilt(AnklagerActor player, float intensity, float seconds);

        /// <summary>
        /// paralysed is false unless a caller passes it.
        /// </summary>
        void HostSetJudgement(AnklagerActor player, float judgement, bool paralysed = false);

        /// <summary>
        /// The guilt state is passed by read-only reference.
        /// </summary>
        void ReceiveGuilt(in AnklagerGuiltState state);

        void ReceiveFlash(float strength, bool ring);

        void ReceiveBurst(AnklagerBurst kind, Vector3 position, float scale);

        void ReceiveSound(AnklagerAI anklager, AnklagerSound sound, float volume, float pitch);

        float LocalGuiltIntensity();
    }

    /// <summary>
    /// What the witness ledger asks of the world it keeps books for.
    /// </summary>
    internal interface IAnklagerWitnessWorld<TWatcher> where TWatcher : class
    {
        /// <summary>
        /// The struct is returned by value, so a caller that edits the copy leaves the world's
        /// settings unchanged.
        /// </summary>
        AnklagerWitnessSettings Settings { get; }

        bool StruckRecently(AnklagerActor actor);

        bool IsPresent(AnklagerActor actor);

        bool IsGone(AnklagerActor actor);

        /// <summary>
        /// TWatcher is limited to reference types, so a watcher can be null or compared by
        /// reference.
        /// </summary>
        bool Sees(TWatcher watcher, AnklagerActor offender, AnklagerActor victim, AnklagerWitnessPoint scene);

        float DistanceTo(TWatcher watcher, AnklagerWitnessPoint scene);

        bool SeesNear(TWatcher watcher, AnklagerActor offender, AnklagerWitnessPoint scene, float radius);

        float ProtectMultiplier(AnklagerActor victim);

        bool CanBeJudged(AnklagerActor actor);
    }
}
