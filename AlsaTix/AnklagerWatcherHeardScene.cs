namespace AlsaTix;

// The body only takes up heard danger while it is at most suspicious: a
// sound turns it toward where it was heard and it comes for a look. A sound
// from something it has already seen or sensed is ignored, and so is one
// farther than 0.6 of the witness reach.
internal sealed class AnklagerWatcherHeardScene
{
    private bool _pending;
    private int _pendingId;
    private float _heardAt;
    private float _x, _y, _z;
    private int _perceivedId;

    internal void Committed(int id, float x, float y, float z, float distance, float witnessDistance,
        AnklagerState state, float now)
    {
        // Every state ordered after Suspicious is ignored, so the enum's order matters. Id 0 never
        // matches a perceived actor.
        if (state > AnklagerState.Suspicious || (id != 0 && id == _perceivedId) || distance > AnklagerWitnessRules.HeardDistanceShare * witnessDistance)
            return;
        _pending = true;
        _pendingId = id;
        _heardAt = now;
        _x = x;
        _y = y;
        _z = z;
    }

    internal void Perceived(int id, AnklagerPerception perception)
    {
        if (id == 0 || perception != AnklagerPerception.Seen && perception != AnklagerPerception.Sensed)
            return;
        // Only the most recently perceived id is kept.
        _perceivedId = id;
        if (_pending && _pendingId == id)
            _pending = false;
    }

    // Reported once per sound; a sound older than 30 s is dropped.
    internal bool Take(float now, out float x, out float y, out float z)
    {
        // The position is written out even when nothing is pending.
        x = _x;
        y = _y;
        z = _z;
        if (!_pending)
            return false;
        // Cleared before the age check, so a stale sound is dropped, not kept for later.
        _pending = false;
        return now - _heardAt <= 30f;
    }

    // A decision reached through a heard sound belongs to the body until the
    // detector has evidence that matters: a real drive or a state stronger
    // than suspicious.
    internal static bool InvestigationYieldsTo(in AnklagerDecision by)
        => by.Drive != AnklagerDrive.Stage || by.State > AnklagerState.Suspicious;
}
