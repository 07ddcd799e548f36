/*
 * Keeps, for each struck actor, the time and striker of the latest blow; a new blow replaces the
 * older record. Record first drops entries five or more seconds old, and Forget drops every entry
 * by one striker. Both collect keys into _dropped first, so the dictionary is not changed while it
 * is enumerated.
 */
using System.Collections.Generic;

namespace AlsaTix;

/// <summary>
/// Remembers who struck whom, for five seconds after the blow.
/// </summary>
internal sealed class AnklagerJudgementStrikes
{
    internal const float RecentSeconds = 5f;

    private readonly Dictionary<AnklagerActor, Strike> _struck = new();
    private readonly List<AnklagerActor> _dropped = [];

    internal void Record(AnklagerActor actor, ulong striker, double now)
    {
        foreach (KeyValuePair<AnklagerActor, Strike> entry in _struck)
        {
            if (now - entry.Value.At >= RecentSeconds)
            {
                _dropped.Add(entry.Key);
            }
        }

        Drop();
        _struck[actor] = new Strike { At = now, Striker = striker };
    }

    /// <summary>
    /// Age must be strictly under five seconds. Pruning happens only in Record, so this check also
    /// skips stale entries that are still held.
    /// </summary>
    internal bool StruckRecently(AnklagerActor actor, double now) =>
        _struck.TryGetValue(actor, out Strike strike) && now - strike.At < RecentSeconds;

    internal void Forget(ulong striker)
    {
        foreach (KeyValuePair<AnklagerActor, Strike> entry in _struck)
        {
            if (entry.Value.Striker == striker)
            {
                _dropped.Add(entry.Key);
            }
        }

        Drop();
    }

    internal void Clear() => _struck.Clear();

    private void Drop()
    {
        for (int i = 0; i < _dropped.Count; i++)
        {
            _struck.Remove(_dropped[i]);
        }

        _dropped.Clear();
    }

    private struct Strike
    {
        internal double At;
        internal ulong Striker;
    }
}
