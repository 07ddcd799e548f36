/*
 * Keeps the absolute times at which the blast cooldown, the rebuke cooldown and the slowed period
 * run out, plus one protect cooldown per aggressor. Every query compares the caller's now against
 * these times. The fields start at zero, so a blast, a rebuke and full speed are all available at
 * any non-negative time until a cooldown is started.
 */
using System.Collections.Generic;

namespace AlsaTix;

internal sealed class AnklagerJudgementClock
{
    internal const float RebukeCooldownSeconds = 8f;
    internal const float HalfSpeed = 0.5f;
    internal const float SpawnBlastCooldownSeconds = 5f;

    private readonly Dictionary<AnklagerActor, double> _protectReadyAt = new();
    private readonly List<AnklagerActor> _expired = [];
    private double _blastReadyAt;
    private double _rebukeReadyAt;
    private double _fullSpeedAt;

    internal bool BlastReady(double now) => now >= _blastReadyAt;

    internal void StartSpawnCooldown(double now) => _blastReadyAt = now + SpawnBlastCooldownSeconds;

    internal void StartBlastCooldown(double now, in AnklagerBlastTimes times) =>
        _blastReadyAt = now + times.CooldownSeconds;

    internal void StartSlowedPeriod(double now, in AnklagerBlastTimes times) =>
        _fullSpeedAt = now + times.SlowedSeconds;

    internal float SpeedFactor(double now) => now < _fullSpeedAt ? HalfSpeed : 1f;

    /// <summary>
    /// The check and the start happen in one call, so a true result always opens a new 8 second
    /// wait.
    /// </summary>
    internal bool TryStartRebuke(double now)
    {
        if (now < _rebukeReadyAt)
        {
            return false;
        }

        _rebukeReadyAt = now + RebukeCooldownSeconds;
        return true;
    }

    internal bool ProtectReady(AnklagerActor aggressor, double now) =>
        !_protectReadyAt.TryGetValue(aggressor, out double readyAt) || now >= readyAt;

    internal void StartProtectCooldown(AnklagerActor aggressor, double now)
    {
        // Cooldowns that have run out keep no entry.
        foreach (KeyValuePair<AnklagerActor, double> entry in _protectReadyAt)
        {
            if (now >= entry.Value)
            {
                _expired.Add(entry.Key);
            }
        }

        // Removal waits until enumeration ends, because changing a Dictionary during foreach
        // throws. The _expired list is cleared afterwards so it can be reused on the next call.
        for (int i = 0; i < _expired.Count; i++)
        {
            _protectReadyAt.Remove(_expired[i]);
        }

        _expired.Clear();
        _protectReadyAt[aggressor] = now + AnklagerProtectSequence.CooldownSeconds;
    }
}
