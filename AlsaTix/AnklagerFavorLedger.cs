namespace AlsaTix;

/// <summary>A player's step between favour tiers.</summary>
internal readonly struct AnklagerFavorChange
{
    internal readonly AnklagerActor Actor;
    internal readonly AnklagerFavorTier Old;
    internal readonly AnklagerFavorTier New;

    internal AnklagerFavorChange(AnklagerActor actor, AnklagerFavorTier old, AnklagerFavorTier current)
    {
        Actor = actor;
        Old = old;
        New = current;
    }

    internal bool Rose => New > Old;

    /// <summary>What the Anklager says on this step, or nothing.</summary>
    internal string Line(string name)
    {
        // Without a name the step stays silent.
        if (name == null)
        {
            return null;
        }

        if (New > Old)
        {
            return New == AnklagerFavorTier.Cherished
                ? AnklagerChatLines.Cherishes(name)
                : AnklagerChatLines.Likes(name);
        }

        // A fall from Cherished to Liked says nothing. Only a fall to Neutral is announced.
        return New < Old && New == AnklagerFavorTier.Neutral
            ? AnklagerChatLines.NoLongerFavors(name)
            : null;
    }
}

/// <summary>
/// How well the Anklager thinks of each player, and what a deed does about it.
///
/// One number per player: a tier is just where the number last was.
///
/// Pure: no Unity, no players, no networking. The mod feeds it actors and
/// what they did, and it answers with what that is worth.
/// </summary>
internal sealed class AnklagerFavorLedger
{
    /// <summary>What an injury costs.</summary>
    internal const float InjuryLoss = 15f;
    internal const float SeriousInjuryLoss = 30f;

    /// <summary>Fewer bad deeds before the Anklager intervenes for a cherished player.</summary>
    internal const float CherishedProtectFactor = 1.25f;

    /// <summary>Shorter heal cooldown for a cherished player.</summary>
    internal const float CherishedCooldownFactor = 0.6f;

    /// <summary>How long a player has to behave before the Anklager starts vouching.</summary>
    internal const float CleanSeconds = 120f;

    /// <summary>How often points are handed out for staying clean.</summary>
    internal const float ConductIntervalSeconds = 10f;

    /// <summary>Conduct steps per minute.</summary>
    internal const float ConductStepsPerMinute = 6f;

    internal const float HealIntervalSeconds = 2f;
    internal const float HealChance = 0.35f;
    internal const float HealRangeMetres = 30.48f;

    /// <summary>Full health on the mod's scale.</summary>
    internal const int FullHealth = 100;

    /// <summary>Healing sets a critical player back to this.</summary>
    internal const int CriticalRecoveryHealth = 20;

    /// One player's record.
    private sealed class Record
    {
        internal float Points;
        internal AnklagerFavorTier Tier;

        internal double NextHeal;
        internal double NextMends;

        /// Rate-limits the outrage line only, not the act: a streak of crimes
        /// should not spam one line six times over.
        internal double NextOutrage;

        /// The last heal request asked from this player; 0 asks for none.
        internal int PendingHeal;

        internal double CleanSince = double.NegativeInfinity;
    }

    private readonly System.Collections.Generic.Dictionary<AnklagerActor, Record> _records = new();

    /// <summary>When each cadence next comes due.</summary>
    private double _nextConduct = double.NaN;
    private double _nextHeal = double.NaN;
    private double _nextRemind = double.NaN;

    private int _lastRequest;

    internal AnklagerFavorSettings Settings;

    /// <summary>Never below one: a threshold of zero would favour everyone at once.</summary>
    private float Threshold => System.Math.Max(Settings.Threshold, 1f);

    internal AnklagerFavorTier Tier(AnklagerActor actor)
    {
        // While disabled everyone reads Neutral, though recorded points are kept.
        return Settings.Enabled
            && _records.TryGetValue(actor, out Record record)
                ? record.Tier
                : AnklagerFavorTier.Neutral;
    }

    /// <summary>The number underneath the tier. 0 for somebody never heard of.</summary>
    internal float Points(AnklagerActor actor)
    {
        // Ignores Enabled, unlike Tier.
        return _records.TryGetValue(actor, out Record record) ? record.Points : 0f;
    }

    /// <summary>What to multiply an attacker's stored crimes by when judging protection.</summary>
    internal float ProtectMultiplier(AnklagerActor victim)
    {
        switch (Tier(victim))
        {
            case AnklagerFavorTier.Liked:
                return Settings.ProtectMultiplier;

            case AnklagerFavorTier.Cherished:
                return Settings.ProtectMultiplier * CherishedProtectFactor;

            default:
                return 1f;
        }
    }

    /// <summary>Adds to a player's points, clamped to zero and a ceiling of three thresholds.</summary>
    internal AnklagerFavorChange Add(AnklagerActor actor, float points)
    {
        // A zero or ignored add creates no record.
        if (!Settings.Enabled || !actor.IsPlayer || points == 0f)
        {
            return default;
        }

        Record record = Get(actor);

        // With threshold 50, points stay within 0..150 and Cherished starts at 100, so a Cherished
        // player has up to 50 points of margin.
        record.Points = System.Math.Min(
            System.Math.Max(record.Points + points, 0f),
            Threshold * 3f);

        return Retier(actor, record);
    }

    /// <summary>
    /// Records a crime: the player loses favour by its weight, a murder all of
    /// it. Every crime restarts the clean-living clock, crimes that cost
    /// nothing included.
    /// </summary>
    internal AnklagerFavorChange Crime(AnklagerActor offender, AnklagerCrimeKind kind, double now)
    {
        if (!offender.IsPlayer)
        {
            return default;
        }

        // The record is created even for a player with nothing to lose, so the clean clock
        // restarts regardless.
        Record record = Get(offender);
        record.CleanSince = now;

        // Only falls from somewhere.
        if (record.Points <= 0f)
        {
            return default;
        }

        // From 40 points: an injury leaves 25, a serious injury 10, a murder 0.
        float lost = kind == AnklagerCrimeKind.Murder
            ? record.Points
            : kind == AnklagerCrimeKind.SeriousInjury
                ? SeriousInjuryLoss
                : InjuryLoss;

        record.Points = System.Math.Max(0f, record.Points - lost);
        return Retier(offender, record);
    }

    /// <summary>
    /// Whether a Liked or Cherished player has just been hurt in front of it.
    /// Says nothing: the act decides.
    /// </summary>
    internal bool OutrageDue(AnklagerActor victim, double now)
    {
        // The indexer cannot throw here: Tier is not Neutral only when a record exists.
        return Tier(victim) != AnklagerFavorTier.Neutral
            && now >= _records[victim].NextOutrage;
    }

    internal void NoteOutrage(AnklagerActor victim, double now)
    {
        if (_records.TryGetValue(victim, out Record record))
        {
            record.NextOutrage = now + AnklagerChatLines.DaresToHarmCooldownSeconds;
        }
    }

    /// <summary>Points per conduct step.</summary>
    internal float ConductGain => Settings.PassivePerMinute / ConductStepsPerMinute;

    /// <summary>Whether this player has been clean long enough for them to count.</summary>
    internal bool ConductDue(AnklagerActor actor, double now)
    {
        // Get creates the record. CleanSince starts at negative infinity, so a player who has
        // never offended is due at once.
        return Settings.Enabled && actor.IsPlayer
            && now - Get(actor).CleanSince >= CleanSeconds;
    }

    /// <summary>
    /// The bonus for a clean pass, only for a living player at neutral stage
    /// that the Anklager can see.
    /// </summary>
    internal AnklagerFavorChange Conduct<TSight>(
        AnklagerActor player, bool alive, AnklagerStage stage, double now, ref TSight sight)
        where TSight : struct, IAnklagerFavorSight
    {
        // Cheap checks before the ledger lookup and the sight lookup.
        if (ConductGain <= 0f || !alive || stage != AnklagerStage.Peaceful
            || !ConductDue(player, now) || !sight.Perceives(player))
        {
            return default;
        }

        return Add(player, ConductGain);
    }

    /// <summary>Whether this favoured player's heal cooldown has run out.</summary>
    internal bool HealDue(AnklagerActor actor, double now)
    {
        // Safe to index for the same reason as OutrageDue.
        return Settings.HealEnabled && Tier(actor) != AnklagerFavorTier.Neutral
            && now >= _records[actor].NextHeal;
    }

    internal static bool RollsHeal(double roll)
    {
        return roll < HealChance;
    }

    /// <summary>How much healing can actually be given, which is never enough to overheal.</summary>
    internal static int HealedAmount(int health, int amount)
    {
        // Health 90 and amount 25 gives 10. Health at or above FullHealth, or a negative amount,
        // gives 0.
        return System.Math.Max(0, System.Math.Min(amount, FullHealth - health));
    }

    /// <summary>
    /// The nearest candidate within <see cref="HealRangeMetres"/> that can be
    /// seen, or -1 if none.
    /// </summary>
    internal static int NearestHealer<T>(ref T candidates)
        where T : struct, IAnklagerHealerCandidates
    {
        int nearest = -1;
        float nearestDistance = 0f;

        for (int i = 0; i < candidates.Count; i++)
        {
            float distance = candidates.Distance(i);
            // A tie keeps the earlier candidate. Sees is asked only of a candidate that would
            // otherwise win.
            if (distance > HealRangeMetres || (nearest >= 0 && distance >= nearestDistance)
                || !candidates.Sees(i))
            {
                continue;
            }

            nearest = i;
            nearestDistance = distance;
        }

        return nearest;
    }

    internal float HealCooldown(AnklagerFavorTier tier)
    {
        return tier == AnklagerFavorTier.Cherished
            ? Settings.HealCooldownSeconds * CherishedCooldownFactor
            : Settings.HealCooldownSeconds;
    }

    /// <summary>Starts the player's heal cooldown and returns a fresh nonzero request id.</summary>
    internal int StartHeal(AnklagerActor actor, double now)
    {
        if (!_records.TryGetValue(actor, out Record record))
        {
            return 0;
        }

        record.NextHeal = now + HealCooldown(record.Tier);

        // Monotonic and nonzero: a pending request must never wrap around onto 0.
        _lastRequest = _lastRequest == int.MaxValue ? 1 : _lastRequest + 1;
        // A new request replaces any pending one, so an answer to the older id is refused.
        record.PendingHeal = _lastRequest;
        return _lastRequest;
    }

    /// <summary>
    /// Hands out the healing one request asked for, exactly once: only the
    /// request this ledger itself started, and only if the player still has it.
    /// </summary>
    internal bool TakeHealAnswer(AnklagerActor actor, int request)
    {
        if (request == 0 || !_records.TryGetValue(actor, out Record record)
            || record.PendingHeal != request)
        {
            return false;
        }

        record.PendingHeal = 0;
        return true;
    }

    /// <summary>Clears the player's heal cooldown.</summary>
    internal void CancelHealCooldown(AnklagerActor actor)
    {
        if (_records.TryGetValue(actor, out Record record))
        {
            // 0 lies in the past for any non-negative now, so the next HealDue passes.
            record.NextHeal = 0d;
        }
    }

    /// <summary>
    /// Whether the mends line is due for this player, and takes it if so:
    /// repeated heals draw the line once, not each time.
    /// </summary>
    internal bool TakeMendsLine(AnklagerActor actor, double now)
    {
        if (!_records.TryGetValue(actor, out Record record) || now < record.NextMends)
        {
            return false;
        }

        record.NextMends = now + AnklagerChatLines.MendsCooldownSeconds;
        return true;
    }

    /// <summary>Who is favoured this moment.</summary>
    internal void Liked(System.Collections.Generic.List<AnklagerActor> liked)
    {
        // Cleared even while disabled, so the caller never reads a stale list.
        liked.Clear();

        if (!Settings.Enabled)
        {
            return;
        }

        foreach (System.Collections.Generic.KeyValuePair<AnklagerActor, Record> pair in _records)
        {
            if (pair.Value.Tier != AnklagerFavorTier.Neutral)
            {
                liked.Add(pair.Key);
            }
        }
    }

    /// <summary>
    /// Recomputes every tier from its points, catching steps no deed caused, such as a changed
    /// threshold.
    /// </summary>
    internal void Retier(System.Collections.Generic.List<AnklagerFavorChange> changes)
    {
        changes.Clear();

        if (!Settings.Enabled)
        {
            return;
        }

        foreach (System.Collections.Generic.KeyValuePair<AnklagerActor, Record> pair in _records)
        {
            AnklagerFavorTier tier = TierFor(pair.Value.Points);

            if (tier != pair.Value.Tier)
            {
                changes.Add(new AnklagerFavorChange(pair.Key, pair.Value.Tier, tier));
                // Allowed inside the foreach: Record is a class, so only its field changes, not
                // the dictionary.
                pair.Value.Tier = tier;
            }
        }
    }

    /// <summary>Whether a conduct step is due.</summary>
    internal bool ConductTick(double now)
    {
        return Due(ref _nextConduct, now, ConductIntervalSeconds);
    }

    /// <summary>Whether a heal pass is due.</summary>
    internal bool HealTick(double now)
    {
        return Due(ref _nextHeal, now, HealIntervalSeconds);
    }

    /// <summary>The standing reminder of what it favours. No cooldown: it fires
    /// no more often than the interval.</summary>
    internal bool RemindTick(double now)
    {
        return Due(ref _nextRemind, now, AnklagerChatLines.WatchesOverIntervalSeconds);
    }

    /// <summary>A player left the round or their avatar died.</summary>
    internal void Forget(AnklagerActor actor)
    {
        _records.Remove(actor);
    }

    internal void Clear()
    {
        _records.Clear();
        // NaN re-arms each cadence, so none fires on the first call after a clear.
        _nextConduct = double.NaN;
        _nextHeal = double.NaN;
        _nextRemind = double.NaN;
    }

    private static bool Due(ref double next, double now, float interval)
    {
        // The first call only arms the timer. The first true comes one interval later.
        if (double.IsNaN(next))
        {
            next = now + interval;
            return false;
        }

        if (now < next)
        {
            return false;
        }

        // Rescheduled from now, not from next, so a late check never fires several times to catch
        // up.
        next = now + interval;
        return true;
    }

    private AnklagerFavorTier TierFor(float points)
    {
        // Checked from the top. With threshold 50, Cherished is 100 or more and Liked is 50 to
        // 99.99.
        if (points >= Threshold * 2f)
        {
            return AnklagerFavorTier.Cherished;
        }

        if (points >= Threshold)
        {
            return AnklagerFavorTier.Liked;
        }

        return AnklagerFavorTier.Neutral;
    }

    private AnklagerFavorChange Retier(AnklagerActor actor, Record record)
    {
        AnklagerFavorTier old = record.Tier;
        record.Tier = TierFor(record.Points);
        return new AnklagerFavorChange(actor, old, record.Tier);
    }

    private Record Get(AnklagerActor actor)
    {
        if (!_records.TryGetValue(actor, out Record record))
        {
            record = new Record();
            _records.Add(actor, record);
        }

        return record;
    }
}
