namespace AlsaTix;

/// <summary>
/// The Anklager's memory of who is standing in wrongdoing. Game-agnostic: the
/// mod feeds it harm and deaths as they happen and asks what a kill is worth.
///
/// Everything decays, because the things it remembers do. A fight that has
/// stopped is not wrongdoing.
/// </summary>
internal sealed class AnklagerFavorDeeds
{
    /// <summary>Seen attacking somebody within this long counts as doing it.</summary>
    internal const float RescueWindowSeconds = 10f;

    /// <summary>
    /// Striking back after somebody else struck you is nobody's wrongdoing.
    /// Only long enough after the blow to have seen it, which in a fight
    /// between two players also reads as revenge: this does not know who
    /// swung first.
    /// </summary>
    internal const float SelfDefenceSeconds = 20f;

    /// <summary>Goodwill for slaying a monster that was attacking nobody: a third.</summary>
    internal const float SlewMonsterShare = 1f / 3f;

    private readonly IAnklagerFavorRoster _roster;

    /// Who struck whom, and when.
    private readonly System.Collections.Generic.Dictionary<Fight, Aggression> _aggression = new();

    /// Who is doing wrong, and to whom. Kept until they are gone.
    private readonly System.Collections.Generic.HashSet<Fight> _wronged = new();

    /// Scratch for pruning, so a fight over does not allocate.
    private readonly System.Collections.Generic.List<Fight> _expired = new();

    internal AnklagerFavorDeeds(IAnklagerFavorRoster roster)
    {
        _roster = roster;
    }

    /// <summary>Somebody struck somebody.</summary>
    /// <param name="victimProtected">
    /// Whether the victim is somebody the Anklager protects right now.
    /// </param>
    internal void NoteHarm(AnklagerActor attacker, AnklagerActor victim, bool victimProtected, double now)
    {
        // Self-harm and unknown parties are not recorded.
        if (attacker.IsNone || victim.IsNone || attacker == victim)
        {
            return;
        }

        // Being attacked back is not an attack. Without excepting that, the
        // victim's own defence turns into this attacker standing guilty and
        // overwrites the fight it was fighting.
        if (_wronged.Contains(new Fight(victim, attacker)) || Attacked(victim, attacker, now, SelfDefenceSeconds))
        {
            return;
        }

        // A later blow on the same pair overwrites the earlier one, refreshing both its time and
        // its protection flag.
        _aggression[new Fight(attacker, victim)] = new Aggression(now, victimProtected);
    }

    /// <summary>Somebody struck somebody unprovoked.</summary>
    internal void NoteCrime(AnklagerActor offender, AnklagerActor victim)
    {
        if (offender.IsNone || victim.IsNone)
        {
            return;
        }

        // Not time-limited. It stays until Prune finds an enemy party despawned, Forget drops
        // either party, or Clear.
        _wronged.Add(new Fight(offender, victim));
    }

    /// <summary>Whether a monster was seen attacking somebody the light protects.</summary>
    internal bool WasAttackingSomeone(AnklagerActor monster, double now)
    {
        foreach (System.Collections.Generic.KeyValuePair<Fight, Aggression> pair in _aggression)
        {
            // Counts only blows on someone protected at the time, struck less than
            // RescueWindowSeconds ago.
            if (pair.Key.Attacker != monster || !pair.Value.VictimProtected
                || now - pair.Value.Time >= RescueWindowSeconds)
            {
                continue;
            }

            // And might still be there to be saved from: a victim that has
            // since been despawned has no fight going on.
            // A player victim always counts. Only non-player victims are checked against the
            // roster.
            if (pair.Key.Victim.IsPlayer || _roster.IsSpawned(pair.Key.Victim))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>What kind of deed killing this actor is.</summary>
    /// <param name="killer">Only the player's say counts.</param>
    /// <param name="innocent">An enemy and not a wrongdoer.</param>
    /// <param name="angered">Provoked players, burrower members and arachnid spawns.</param>
    /// <param name="monster">A thing that is attacking, until the Anklager says otherwise.</param>
    internal AnklagerDeed Judge(AnklagerActor killer, AnklagerActor victim, bool innocent, bool angered, bool monster, double now)
    {
        // Only a player's kill counts, and killing an innocent earns nothing whatever the other
        // flags say.
        if (!killer.IsPlayer || victim.IsNone || killer == victim || innocent)
        {
            return AnklagerDeed.None;
        }

        // Stopping a crime in the act is mercy whoever the victim is.
        if (angered)
        {
            return AnklagerDeed.StoppedWrongdoer;
        }

        // Checked after angered, so an angered non-monster still earns the full deed.
        if (!monster)
        {
            return AnklagerDeed.None;
        }

        // With deedPoints 30: a save earns 30, a plain monster kill 10.
        return WasAttackingSomeone(victim, now)
            ? AnklagerDeed.SavedSomeone
            : AnklagerDeed.SlewMonster;
    }

    /// <summary>
    /// What a kill is worth, if the killer is in sight. Nothing for a deed
    /// that earns nothing or a killer it cannot see.
    /// </summary>
    internal float Credit<TSight>(
        AnklagerActor killer,
        AnklagerActor victim,
        bool innocent,
        bool angered,
        bool monster,
        double now,
        float deedPoints,
        ref TSight sight) where TSight : struct, IAnklagerFavorSight
    {
        float points = Reward(Judge(killer, victim, innocent, angered, monster, now), deedPoints);
        // Before asking the sight, which is a lookup.
        if (points <= 0f || !sight.Perceives(killer))
        {
            return 0f;
        }

        return points;
    }

    /// <summary>What a deed earns, once somebody has decided it is one.</summary>
    internal static float Reward(AnklagerDeed deed, float deedPoints)
    {
        switch (deed)
        {
            case AnklagerDeed.StoppedWrongdoer:
            case AnklagerDeed.SavedSomeone:
                return deedPoints;

            case AnklagerDeed.SlewMonster:
                return deedPoints * SlewMonsterShare;

            default:
                return 0f;
        }
    }

    /// <summary>Drops whatever no longer means anything: finished fights.</summary>
    internal void Prune(double now)
    {
        // Keys are collected first and removed afterwards, because neither collection may change
        // while it is enumerated.
        _expired.Clear();
        foreach (System.Collections.Generic.KeyValuePair<Fight, Aggression> pair in _aggression)
        {
            // SelfDefenceSeconds (20) outlasts RescueWindowSeconds (10), so one pruning age serves
            // both checks.
            if (now - pair.Value.Time >= SelfDefenceSeconds)
            {
                _expired.Add(pair.Key);
            }
        }

        for (int i = 0; i < _expired.Count; i++)
        {
            _aggression.Remove(_expired[i]);
        }

        _expired.Clear();
        foreach (Fight fight in _wronged)
        {
            // Only enemies can be gone, so a wrong between two players stays until Forget or
            // Clear.
            if (Gone(fight.Attacker) || Gone(fight.Victim))
            {
                _expired.Add(fight);
            }
        }

        for (int i = 0; i < _expired.Count; i++)
        {
            _wronged.Remove(_expired[i]);
        }
    }

    /// <summary>A shape that has been returned to pool has forgotten what it was doing.</summary>
    internal void Forget(AnklagerActor actor)
    {
        _expired.Clear();
        // One scratch list serves both collections. Removing a key from the one that lacks it just
        // returns false.
        foreach (Fight fight in _aggression.Keys)
        {
            if (fight.Attacker == actor || fight.Victim == actor)
            {
                _expired.Add(fight);
            }
        }

        foreach (Fight fight in _wronged)
        {
            if (fight.Attacker == actor || fight.Victim == actor)
            {
                _expired.Add(fight);
            }
        }

        for (int i = 0; i < _expired.Count; i++)
        {
            _aggression.Remove(_expired[i]);
            _wronged.Remove(_expired[i]);
        }
    }

    /// <summary>The round went away.</summary>
    internal void Clear()
    {
        _aggression.Clear();
        _wronged.Clear();
        _expired.Clear();
    }

    private bool Gone(AnklagerActor actor)
    {
        return actor.IsEnemy && !_roster.IsSpawned(actor);
    }

    private bool Attacked(AnklagerActor attacker, AnklagerActor victim, double now, float seconds)
    {
        Fight fight = new Fight(attacker, victim);
        // Strict: a blow exactly seconds old no longer counts.
        return _aggression.TryGetValue(fight, out Aggression value)
            && now - value.Time < seconds;
    }

    /// Only ever a dictionary and a set key.
    private readonly struct Fight : System.IEquatable<Fight>
    {
        internal readonly AnklagerActor Attacker;
        internal readonly AnklagerActor Victim;

        internal Fight(AnklagerActor attacker, AnklagerActor victim)
        {
            Attacker = attacker;
            Victim = victim;
        }

        public bool Equals(Fight other)
        {
            return Attacker == other.Attacker && Victim == other.Victim;
        }

        public override bool Equals(object obj)
        {
            return obj is Fight other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Order matters: (a, b) and (b, a) are different keys, which the self-defence check
            // relies on.
            return Attacker.GetHashCode() * 31 + Victim.GetHashCode();
        }
    }

    private readonly struct Aggression
    {
        internal readonly double Time;
        internal readonly bool VictimProtected;

        internal Aggression(double time, bool victimProtected)
        {
            Time = time;
            VictimProtected = victimProtected;
        }
    }
}
