/*
 * Exposes a watcher's queries and actions to other code, each gated so it acts only on the server
 * for an Anklager that is hosting a watcher. A closed gate gives a neutral answer: false for the
 * checks, AnklagerActor.None for Target, the unchanged goal for OutsideShip, and no call at all
 * for NoteShipWatch.
 */
using UnityEngine;

namespace AlsaTix;

internal sealed class AnklagerWatcherService : IAnklagerWatcher
{
    public AnklagerActor Target(AnklagerAI anklager)
        => Hosts(anklager) ? anklager.WatcherTarget : AnklagerActor.None;

    public bool CanSee(AnklagerAI anklager, AnklagerActor actor) => Hosts(anklager) && anklager.WatcherCanSee(actor);
    public bool CanSee(AnklagerAI anklager, Vector3 point) => Hosts(anklager) && anklager.WatcherCanSee(point);
    public bool CanSeeAround(AnklagerAI anklager, AnklagerActor actor) => Hosts(anklager) && anklager.WatcherCanSeeAround(actor);
    public bool SomeoneNearby(AnklagerAI anklager) => Hosts(anklager) && anklager.WatcherSomeoneNearby;

    public bool TryTeleport(AnklagerAI anklager, AnklagerTeleportMode mode, AnklagerActor target, AnklagerActor victim, bool urgent)
        => Hosts(anklager) && anklager.WatcherTryTeleport(mode, target, victim, urgent);

    public bool IsTeleporting(AnklagerAI anklager) => Hosts(anklager) && anklager.WatcherTeleporting;

    public Vector3 OutsideShip(AnklagerAI anklager, Vector3 goal)
        => Hosts(anklager) ? anklager.WatcherOutsideShip(goal) : goal;

    /// <summary>
    /// Reads Time.time itself, so callers pass only the frame delta.
    /// </summary>
    public bool WaitAcross(AnklagerAI anklager, AnklagerActor actor, float dt)
        => Hosts(anklager) && AnklagerWatcherBehaviours.WaitAcross(anklager, actor, Time.time, dt);

    public void NoteShipWatch(AnklagerAI anklager, AnklagerActor accused, Vector3 point, bool standing, float dt)
    {
        if (Hosts(anklager)) anklager.WatcherNoteShipWatch(accused, point, standing, dt);
    }

    /// <summary>
    /// A null anklager fails the first test, so every public member returns its neutral value
    /// instead of throwing.
    /// </summary>
    private static bool Hosts(AnklagerAI anklager)
        => anklager != null && anklager.IsServer && anklager.WatcherHosting;
}
