/*
 * Tracks who has harmed whom and turns harm into scored crimes, keeping one global record per
 * offender and, per watcher, a separate record of what that watcher knows. Report handles each hit
 * or death: it picks the attacker to blame, judges whether the victim was protected and innocent,
 * then commits a murder at once or queues injury damage as pending. Tick flushes due injuries into
 * crimes, and at a throttled interval decays scores, confirms heard crimes, forgets actors the
 * world reports gone, and prunes expired timers. Each committed crime is offered to every watcher,
 * who learns it at full or reduced weight, or holds it as heard until the offender is seen near
 * the scene.
 */
using System;
using System.Collections.Generic;

namespace AlsaTix;

// Witnesses keep their own books. Watchers know rumours/sightings/hearings; the offender keeps the
// unilateral criminal fact.
internal sealed class AnklagerWitnessLedger<TWatcher> where TWatcher : class
{
    /// <summary>
    /// Source of sight, presence, distance and settings; Settings is read fresh on each call, so a
    /// change takes effect at once.
    /// </summary>
    private readonly IAnklagerWitnessWorld<TWatcher> _world;
    /// <summary>
    /// Crimes are offered to watchers in this list's order, and watchers are matched by reference.
    /// </summary>
    private readonly List<Watcher> _watchers = new List<Watcher>();
    /// <summary>
    /// Global records, the offender's own book; crimes are added here only by Commit.
    /// </summary>
    private readonly Dictionary<AnklagerActor, AnklagerWitnessRecord> _records = new Dictionary<AnklagerActor, AnklagerWitnessRecord>();
    /// <summary>
    /// Keys are (who struck, who was struck). Entries count for 20 seconds.
    /// </summary>
    private readonly Dictionary<(AnklagerActor Attacker, AnklagerActor Victim), double> _aggression = new Dictionary<(AnklagerActor, AnklagerActor), double>();
    /// <summary>
    /// Holds (victim, offender) pairs for which a crime was committed. Such a pair keeps its
    /// innocence snapshot past the usual window. It also stops the wronged party's hits back at the
    /// offender being noted as aggression. Only Forget or Clear removes it.
    /// </summary>
    private readonly HashSet<(AnklagerActor Victim, AnklagerActor Attacker)> _wronged = new HashSet<(AnklagerActor, AnklagerActor)>();
    /// <summary>
    /// Cached innocence verdict per (victim, attacker), reused within InnocenceSnapshotSeconds so
    /// later hits in a fight reuse the first judgement.
    /// </summary>
    private readonly Dictionary<(AnklagerActor Victim, AnklagerActor Attacker), Innocence> _innocence = new Dictionary<(AnklagerActor, AnklagerActor), Innocence>();
    /// <summary>
    /// Latest attacker per victim, used to blame a death with no reported attacker within
    /// LastAttackerSeconds.
    /// </summary>
    private readonly Dictionary<AnklagerActor, LastHit> _lastHit = new Dictionary<AnklagerActor, LastHit>();
    /// <summary>
    /// Time before which a further Wrath for the offender is suppressed.
    /// </summary>
    private readonly Dictionary<AnklagerActor, double> _nextWrath = new Dictionary<AnklagerActor, double>();
    /// <summary>
    /// Injuries waiting, one per (offender, victim) pair, to be summed into a single crime at their
    /// due time.
    /// </summary>
    private readonly List<Pending> _pending = new List<Pending>();
    /// <summary>
    /// Killers noted by NoteKiller for enemy victims; preferred over _lastHit when blaming a death
    /// within KillerSeconds.
    /// </summary>
    private readonly Dictionary<AnklagerActor, LastHit> _killers = new Dictionary<AnklagerActor, LastHit>();
    /// <summary>
    /// Scratch collections reused by removal passes; each user clears them before use.
    /// </summary>
    private readonly List<AnklagerActor> _actorScratch = new List<AnklagerActor>();
    private readonly List<AnklagerActor> _gone = new List<AnklagerActor>();
    private readonly HashSet<AnklagerActor> _checked = new HashSet<AnklagerActor>();
    private readonly List<(AnklagerActor Victim, AnklagerActor Attacker)> _pairScratch = new List<(AnklagerActor, AnklagerActor)>();
    private readonly List<AnklagerWitnessCrime> _confirmed = new List<AnklagerWitnessCrime>();
    /// <summary>
    /// Last issued crime id; Commit wraps it so ids stay positive.
    /// </summary>
    private int _lastCrimeId;
    /// <summary>
    /// NaN until the first Tick with watchers. That tick only records the time, so the first decay
    /// step has a real elapsed span.
    /// </summary>
    private double _lastTick = double.NaN;

    internal AnklagerWitnessLedger(IAnklagerWitnessWorld<TWatcher> world) => _world = world ?? throw new ArgumentNullException(nameof(world));
    internal int WatcherCount => _watchers.Count;
    internal event Action<AnklagerWitnessHarm> Harmed;
    internal event Action<AnklagerWitnessCrime> CrimeCommitted;
    internal event Action<TWatcher, AnklagerWitnessCrime, float, AnklagerPerception> CrimePerceived;
    internal event Action<AnklagerActor> Forgiven;
    internal event Action<AnklagerActor> Wrath;

    /// <summary>
    /// Null owners and owners already present by reference are ignored.
    /// </summary>
    internal void AddWatcher(TWatcher owner)
    {
        if (owner is not null && Find(owner) is null) _watchers.Add(new Watcher(owner));
    }
    /// <summary>
    /// Removing the last watcher wipes all state through Clear, so a later first watcher starts
    /// from nothing.
    /// </summary>
    internal void RemoveWatcher(TWatcher owner)
    {
        for (int i = 0; i < _watchers.Count; i++) if (ReferenceEquals(_watchers[i].Owner, owner)) { _watchers.RemoveAt(i); break; }
        if (_watchers.Count == 0) Clear();
    }
    internal void Clear()
    {
        _records.Clear(); _aggression.Clear(); _wronged.Clear(); _innocence.Clear(); _lastHit.Clear();
        _nextWrath.Clear(); _pending.Clear(); _killers.Clear();
        for (int i = 0; i < _watchers.Count; i++) _watchers[i].Clear();
        _confirmed.Clear(); _actorScratch.Clear(); _gone.Clear(); _checked.Clear(); _pairScratch.Clear();
        _lastTick = double.NaN;
    }

    /// <summary>
    /// Returns the verdict, and through judgedAttacker the actor actually blamed, which can differ
    /// from attacker. Self-harm clears the attacker. On a death, if StruckRecently is true nobody
    /// is blamed and the death counts as judged. Otherwise a missing attacker is filled from a
    /// noted killer within KillerSeconds, then from the last hit within LastAttackerSeconds. So a
    /// self-inflicted death soon after another actor's hit is blamed on that actor. Non-fatal harm
    /// needs a real attacker and a present victim before Hurt runs.
    /// </summary>
    internal AnklagerHarmVerdict Report(AnklagerActor attacker, AnklagerActor victim, bool harmless,
        int damage, bool killed, float fullHealth, AnklagerWitnessPoint scene, double now, out AnklagerActor judgedAttacker)
    {
        judgedAttacker = attacker;
        if (_watchers.Count == 0) return AnklagerHarmVerdict.NoWatcher;
        if (victim.IsNone) return AnklagerHarmVerdict.UnknownVictim;
        bool selfHarm = attacker == victim;
        if (selfHarm) attacker = AnklagerActor.None;
        if (killed)
        {
            bool struck = _world.StruckRecently(victim); if (struck) attacker = AnklagerActor.None;
            else if (attacker.IsNone && _killers.TryGetValue(victim, out LastHit killer) && now - killer.Time <= AnklagerWitnessRules.KillerSeconds) attacker = killer.Attacker;
            else if (attacker.IsNone) attacker = LastAttacker(victim, now);
            judgedAttacker = attacker;
            return Death(attacker, victim, harmless, damage, scene, now, struck, selfHarm);
        }
        if (attacker.IsNone) return selfHarm ? AnklagerHarmVerdict.SelfHarm : AnklagerHarmVerdict.NoAttacker;
        if (!_world.IsPresent(victim)) return AnklagerHarmVerdict.VictimGone;
        return Hurt(attacker, victim, harmless, damage, fullHealth, scene, now);
    }

    /// <summary>
    /// Only enemy victims with a real killer other than themselves are noted; a later note for the
    /// same victim replaces the earlier one.
    /// </summary>
    internal void NoteKiller(AnklagerActor victim, AnklagerActor killer, double now)
    {
        if (_watchers.Count > 0 && victim.IsEnemy && !killer.IsNone && killer != victim)
            _killers[victim] = new LastHit(killer, now);
    }
    /// <summary>
    /// Adds hitPoints to the watcher's own record of the attacker, capped by SoftCap. Returns true
    /// once ProvokeCount reaches ProvokeHitPoints while JudgementOnProvoke is set. For an unknown
    /// watcher, a missing attacker or non-positive hit points it records nothing and returns false.
    /// </summary>
    internal bool Provoke(TWatcher owner, AnklagerActor attacker, float hitPoints)
    {
        Watcher watcher = Find(owner); if (watcher is null || attacker.IsNone || hitPoints <= 0f) return false;
        AnklagerWitnessSettings settings = _world.Settings; AnklagerWitnessRecord record = Record(watcher.Known, attacker);
        record.AddProvocation(hitPoints, AnklagerWitnessRules.SoftCap(in settings));
        return settings.JudgementOnProvoke && record.ProvokeCount >= settings.ProvokeHitPoints;
    }
    /// <summary>
    /// The stored time lets Learn add RebukeBonus to crimes this watcher learns within
    /// RebukeSeconds; Prune drops it afterwards.
    /// </summary>
    internal void NoteRebuke(TWatcher owner, AnklagerActor actor, double now) { Watcher watcher = Find(owner); if (watcher is not null && !actor.IsNone) watcher.RebukedAt[actor] = now; }

    /// <summary>
    /// With AngerAfterDeath above zero, the global record and each watcher's record get
    /// Forgive(anger) and are kept. At zero or below, watcher records are deleted, while the global
    /// record still gets Forgive. Either way, rebukes, heard crimes by the actor and pending
    /// injuries naming it are dropped. Forgiven fires even if no record existed.
    /// </summary>
    internal void Forgive(AnklagerActor actor)
    {
        if (actor.IsNone || _watchers.Count == 0) return;
        float anger = _world.Settings.AngerAfterDeath;
        if (_records.TryGetValue(actor, out AnklagerWitnessRecord global)) global.Forgive(anger);
        for (int i = 0; i < _watchers.Count; i++)
        {
            Watcher watcher = _watchers[i];
            if (watcher.Known.TryGetValue(actor, out AnklagerWitnessRecord record)) { if (anger > 0f) record.Forgive(anger); else watcher.Known.Remove(actor); }
            watcher.RebukedAt.Remove(actor); RemoveHeard(watcher, actor);
        }
        RemovePending(actor); Forgiven?.Invoke(actor);
    }

    /// <summary>
    /// Erases every trace of the actor: records, rebukes, heard crimes it committed, pending
    /// injuries, killer and last-hit entries naming it on either side, its wrath timer, and every
    /// pair containing it. Forgiven fires only if a global or watcher record was removed. Unlike
    /// Forgive, it runs with no watchers too.
    /// </summary>
    internal void Forget(AnklagerActor actor)
    {
        if (actor.IsNone) return;
        bool removed = _records.Remove(actor);
        for (int i = 0; i < _watchers.Count; i++)
        {
            Watcher watcher = _watchers[i]; removed |= watcher.Known.Remove(actor); watcher.RebukedAt.Remove(actor); RemoveHeard(watcher, actor);
        }
        RemovePending(actor); RemoveNamed(_killers, actor); RemoveNamed(_lastHit, actor); _nextWrath.Remove(actor);
        // The three pair tables share one key type, so pairs gathered from any of them are removed
        // from all three; tuple element names do not affect equality.
        _pairScratch.Clear();
        foreach ((AnklagerActor Attacker, AnklagerActor Victim) pair in _aggression.Keys) if (pair.Victim == actor || pair.Attacker == actor) _pairScratch.Add(pair);
        foreach ((AnklagerActor Victim, AnklagerActor Attacker) pair in _innocence.Keys) if (pair.Victim == actor || pair.Attacker == actor) _pairScratch.Add(pair);
        foreach ((AnklagerActor Victim, AnklagerActor Attacker) pair in _wronged) if (pair.Victim == actor || pair.Attacker == actor) _pairScratch.Add(pair);
        for (int i = 0; i < _pairScratch.Count; i++)
        {
            _aggression.Remove(_pairScratch[i]); _innocence.Remove(_pairScratch[i]); _wronged.Remove(_pairScratch[i]);
        }
        if (removed) Forgiven?.Invoke(actor);
    }

    /// <summary>
    /// Pending injuries are flushed on every call, before the throttle, so they commit close to
    /// their due time. Decay and cleanup run only after TickSeconds have passed and get the whole
    /// elapsed span, so scores decay by real time however often Tick is called.
    /// </summary>
    internal void Tick(double now)
    {
        if (_watchers.Count == 0) return;
        AnklagerWitnessSettings settings = _world.Settings;
        FlushPending(now, in settings);
        if (double.IsNaN(_lastTick)) { _lastTick = now; return; }
        double elapsed = now - _lastTick; if (elapsed < AnklagerWitnessRules.TickSeconds) return; _lastTick = now;
        // Decay runs before ConfirmHeard, so a heard crime confirmed now is scored after this
        // step's decay.
        Decay((float)elapsed, now, in settings); ConfirmHeard(now); ForgetGone(); Prune(now);
    }

    /// <summary>
    /// Zero when the watcher is unknown or holds no record for the actor.
    /// </summary>
    internal float Score(TWatcher owner, AnklagerActor actor) => TryGetKnown(owner, actor, out AnklagerWitnessRecord record) ? record.Score : 0f;
    /// <summary>
    /// Peaceful when the watcher or its record for the actor is missing.
    /// </summary>
    internal AnklagerStage Stage(TWatcher owner, AnklagerActor actor)
    {
        if (!TryGetKnown(owner, actor, out AnklagerWitnessRecord record)) return AnklagerStage.Peaceful;
        AnklagerWitnessSettings settings = _world.Settings;
        return AnklagerWitnessRules.StageFor(record.Score, in settings);
    }
    internal bool IsKnownGuilty(TWatcher owner, AnklagerActor actor)
    {
        Watcher watcher = Find(owner)
            ; if (watcher is null || !watcher.Known.TryGetValue(actor, out AnklagerWitnessRecord record)) return false;
        // Guilty means Angry or worse, or reaching the provocation threshold while
        // JudgementOnProvoke is on.
        AnklagerWitnessSettings settings = _world.Settings; return Stage(owner, actor) >= AnklagerStage.Angry || settings.JudgementOnProvoke && record.ProvokeCount >= settings.ProvokeHitPoints;
    }
    /// <summary>
    /// Stage from the actor's global record; InnocenceNow uses it to decide whether a victim is
    /// itself guilty.
    /// </summary>
    internal AnklagerStage GlobalStage(AnklagerActor actor)
    {
        if (!_records.TryGetValue(actor, out AnklagerWitnessRecord record)) return AnklagerStage.Peaceful;
        AnklagerWitnessSettings settings = _world.Settings;
        return AnklagerWitnessRules.StageFor(record.Score, in settings);
    }
    /// <summary>
    /// Highest stage any watcher holds for the actor; Peaceful with no watchers.
    /// </summary>
    internal AnklagerStage KnownStage(AnklagerActor actor)
    {
        AnklagerStage stage = AnklagerStage.Peaceful;
        for (int i = 0; i < _watchers.Count; i++) { AnklagerStage candidate = Stage(_watchers[i].Owner, actor); if (candidate > stage) stage = candidate; }
        return stage;
    }
    internal bool TryGetRecord(AnklagerActor actor, out AnklagerWitnessRecord record) => _records.TryGetValue(actor, out record);
    internal bool TryGetKnown(TWatcher owner, AnklagerActor actor, out AnklagerWitnessRecord record)
    {
        Watcher watcher = Find(owner); record = null; return watcher is not null && watcher.Known.TryGetValue(actor, out record);
    }
    /// <summary>
    /// True when any watcher sees or senses the actor at the scene; Heard does not count. Distance
    /// is asked for only when the watcher does not see, and 0 is passed otherwise.
    /// </summary>
    internal bool IsWitnessed(AnklagerActor actor, AnklagerWitnessPoint scene)
    {
        if (actor.IsNone) return false;
        AnklagerWitnessSettings settings = _world.Settings;
        for (int i = 0; i < _watchers.Count; i++)
        {
            TWatcher watcher = _watchers[i].Owner; bool sees = _world.Sees(watcher, actor, AnklagerActor.None, scene);
            AnklagerWitnessSense sense = AnklagerWitnessRules.Perceive(sees, sees ? 0f : _world.DistanceTo(watcher, scene), in settings);
            if (sense == AnklagerWitnessSense.Seen || sense == AnklagerWitnessSense.Sensed) return true;
        }
        return false;
    }

    /// <summary>
    /// Harmed fires for every hit, recordable or not, and aggression and last-hit are updated
    /// either way. A recordable hit joins the pending entry for the same pair, adding damage and
    /// taking the newest scene and fullHealth while keeping the first due time. Otherwise it starts
    /// an entry due AggregationSeconds from now. For example, hits of 5 and 7 within the window
    /// flush as one crime of 12 damage. The hit is queued even when Recordable reports NotJudged or
    /// AttackerDead.
    /// </summary>
    private AnklagerHarmVerdict Hurt(AnklagerActor attacker, AnklagerActor victim, bool harmless, int damage, float fullHealth, AnklagerWitnessPoint scene, double now)
    {
        AnklagerWitnessSettings settings = _world.Settings;
        AnklagerHarmVerdict innocence = JudgeInnocence(victim, harmless, attacker, now, in settings);
        bool recordable = innocence == AnklagerHarmVerdict.Crime;
        Harmed?.Invoke(new AnklagerWitnessHarm(attacker, victim, damage, false, scene, now, recordable));
        NoteAggression(victim, attacker, now); _lastHit[victim] = new LastHit(attacker, now);
        if (recordable)
        {
            for (int i = 0; i < _pending.Count; i++)
            {
                Pending pending = _pending[i];
                if (pending.Offender == attacker && pending.Victim == victim)
                { _pending[i] = new Pending(attacker, victim, pending.Damage + damage, fullHealth, scene, pending.Due); return Recordable(attacker, in settings); }
            }
            _pending.Add(new Pending(attacker, victim, damage, fullHealth, scene, now + AnklagerWitnessRules.AggregationSeconds));
        }
        return recordable ? Recordable(attacker, in settings) : innocence;
    }

    /// <summary>
    /// judged marks a death the world already handled: it blames nobody and forces Forgive of a
    /// non-enemy victim. The initial verdict is Judged, else SelfHarm, else NoAttacker. With a
    /// blamed attacker, the pending injury for that pair is dropped, so the death replaces it. An
    /// enemy victim is forgotten entirely; any other victim is forgiven when ForgiveOnDeath or
    /// judged is set.
    /// </summary>
    private AnklagerHarmVerdict Death(AnklagerActor attacker, AnklagerActor victim, bool harmless, int damage, AnklagerWitnessPoint scene, double now, bool judged, bool selfHarm)
    {
        AnklagerWitnessSettings settings = _world.Settings;
        AnklagerHarmVerdict verdict = judged ? AnklagerHarmVerdict.Judged : selfHarm ? AnklagerHarmVerdict.SelfHarm : AnklagerHarmVerdict.NoAttacker;
        if (!attacker.IsNone)
        {
            verdict = JudgeInnocence(victim, harmless, attacker, now, in settings); bool recordable = verdict == AnklagerHarmVerdict.Crime;
            Harmed?.Invoke(new AnklagerWitnessHarm(attacker, victim, damage, true, scene, now, recordable));
            NoteAggression(victim, attacker, now); RemovePending(attacker, victim);
            if (recordable) verdict = Commit(attacker, victim, AnklagerCrimeKind.Murder, scene, now);
        }
        if (victim.IsEnemy) Forget(victim); else if (settings.ForgiveOnDeath || judged) Forgive(victim);
        return verdict;
    }

    /// <summary>
    /// Re-checks Recordable, so a queued injury whose offender has since become unjudgeable or
    /// absent returns without scoring. Points are the kind's base score, times RepeatMultiplier if
    /// the offender's last crime was under RepeatSeconds ago, times MonsterMultiplier for enemy
    /// offenders, times the victim's protect multiplier. Example: ScoreInjury 10, a non-repeat
    /// player offender and protect 1.5 give 15 points, flagged as a protected victim.
    /// </summary>
    private AnklagerHarmVerdict Commit(AnklagerActor offender, AnklagerActor victim, AnklagerCrimeKind kind, AnklagerWitnessPoint scene, double now)
    {
        AnklagerWitnessSettings settings = _world.Settings; AnklagerHarmVerdict verdict = Recordable(offender, in settings);
        if (verdict != AnklagerHarmVerdict.Crime) return verdict;
        AnklagerWitnessRecord offenderRecord = Record(_records, offender);
        bool repeat = now - offenderRecord.LastCrime < AnklagerWitnessRules.RepeatSeconds;
        float protect = _world.ProtectMultiplier(victim);
        float scale = (repeat ? AnklagerWitnessRules.RepeatMultiplier : 1f) * (offender.IsEnemy ? settings.MonsterMultiplier : 1f) * protect;
        float points = BasePoints(kind, in settings) * scale;
        offenderRecord.AddCrime(kind, points, now, AnklagerWitnessRules.SoftCap(in settings));
        _wronged.Add((victim, offender));
        // Ids start at 1 and wrap back to 1. From int.MaxValue the unchecked add gives
        // int.MinValue, which is not positive, so the id becomes 1.
        var crime = new AnklagerWitnessCrime(offender, victim, kind, points, repeat, protect > 1f, scene, now, _lastCrimeId = unchecked(_lastCrimeId + 1) <= 0 ? 1 : _lastCrimeId + 1);
        CrimeCommitted?.Invoke(crime);
        // Every watcher judges the crime now, from its current sight and distance.
        for (int i = 0; i < _watchers.Count; i++) Perceive(_watchers[i], in crime, in settings, now);
        return verdict;
    }

    /// <summary>
    /// Enemy offenders count only while JudgeMonsters is on and the world allows judging them. A
    /// player offender is not judged under ForgiveOnDeath once absent from the world.
    /// </summary>
    private AnklagerHarmVerdict Recordable(AnklagerActor offender, in AnklagerWitnessSettings settings)
    {
        if (offender.IsEnemy && (!settings.JudgeMonsters || !_world.CanBeJudged(offender))) return AnklagerHarmVerdict.NotJudged;
        if (offender.IsPlayer && settings.ForgiveOnDeath && !_world.IsPresent(offender)) return AnklagerHarmVerdict.AttackerDead;
        return AnklagerHarmVerdict.Crime;
    }

    /// <summary>
    /// Seen is learned at weight 1 and Sensed at SensedWeight. Heard is queued in the watcher's
    /// Heard list without scoring. Any other sense leaves the watcher unaware.
    /// </summary>
    private void Perceive(Watcher watcher, in AnklagerWitnessCrime crime, in AnklagerWitnessSettings settings, double now)
    {
        bool sees = _world.Sees(watcher.Owner, crime.Offender, crime.Victim, crime.Scene);
        switch (AnklagerWitnessRules.Perceive(sees, sees ? 0f : _world.DistanceTo(watcher.Owner, crime.Scene), in settings))
        {
            case AnklagerWitnessSense.Seen: Learn(watcher, in crime, 1f, AnklagerPerception.Seen, now); break;
            case AnklagerWitnessSense.Sensed: Learn(watcher, in crime, AnklagerWitnessRules.SensedWeight, AnklagerPerception.Sensed, now); break;
            case AnklagerWitnessSense.Heard: watcher.Heard.Add(crime); break;
        }
    }

    /// <summary>
    /// The rebuke bonus is added before the weight applies: 10 points with a bonus of 5 and weight
    /// 0.5 record 7.5. The stage is read before and after the crime is added, so a crossing into
    /// Furious can be detected.
    /// </summary>
    private void Learn(Watcher watcher, in AnklagerWitnessCrime crime, float weight, AnklagerPerception perception, double now)
    {
        AnklagerWitnessSettings settings = _world.Settings;
        AnklagerWitnessRecord record = Record(watcher.Known, crime.Offender);
        AnklagerStage before = AnklagerWitnessRules.StageFor(record.Score, in settings);
        float points = crime.Points;
        if (watcher.RebukedAt.TryGetValue(crime.Offender, out double rebuked) && now - rebuked < AnklagerWitnessRules.RebukeSeconds) points += AnklagerWitnessRules.RebukeBonus;
        record.AddCrime(crime.Kind, points * weight, now, AnklagerWitnessRules.SoftCap(in settings));
        // Wrath fires only on the step into Furious. AnnounceWrath then limits it to once per 90
        // seconds per offender across all watchers.
        if (before < AnklagerStage.Furious && AnklagerWitnessRules.StageFor(record.Score, in settings) >= AnklagerStage.Furious) AnnounceWrath(crime.Offender, now);
        CrimePerceived?.Invoke(watcher.Owner, crime, weight, perception);
    }

    private void AnnounceWrath(AnklagerActor offender, double now)
    {
        if (_nextWrath.TryGetValue(offender, out double next) && now < next) return;
        _nextWrath[offender] = now + 90d; Wrath?.Invoke(offender);
    }

    /// <summary>
    /// A player victim is protected only while ProtectCrew is on, and an enemy victim only when the
    /// caller says it was harmless. An unprotected victim gives NotProtected without touching the
    /// innocence cache.
    /// </summary>
    private AnklagerHarmVerdict JudgeInnocence(AnklagerActor victim, bool harmless, AnklagerActor offender, double now, in AnklagerWitnessSettings settings)
    {
        bool protectedVictim = victim.IsPlayer ? settings.ProtectCrew : victim.IsEnemy && harmless;
        return protectedVictim ? InnocenceNow(victim, offender, now) : AnklagerHarmVerdict.NotProtected;
    }
    /// <summary>
    /// Checks run in order: first self-defence, when the victim struck this offender within
    /// SelfDefenceSeconds; then an enemy victim that recently struck a player; then the cached
    /// snapshot. The snapshot is reused while younger than InnocenceSnapshotSeconds, or with no
    /// time limit once the pair holds a committed crime. So later hits keep the first verdict even
    /// if the victim's stage changes.
    /// </summary>
    private AnklagerHarmVerdict InnocenceNow(AnklagerActor victim, AnklagerActor offender, double now)
    {
        if (AttackedFirst(victim, offender, now)) return AnklagerHarmVerdict.SelfDefence;
        if (victim.IsEnemy && AttackedCrew(victim, now)) return AnklagerHarmVerdict.StoppedAttacker;
        var pair = (victim, offender);
        if (_innocence.TryGetValue(pair, out Innocence cached) && (now - cached.Since < AnklagerWitnessRules.InnocenceSnapshotSeconds || _wronged.Contains(pair)))
            return cached.Value ? AnklagerHarmVerdict.Crime : AnklagerHarmVerdict.VictimGuilty;
        // A victim counts as innocent only while its global stage is below Angry.
        bool value = !offender.IsNone && victim != offender && GlobalStage(victim) < AnklagerStage.Angry;
        _innocence[pair] = new Innocence(value, now); return value ? AnklagerHarmVerdict.Crime : AnklagerHarmVerdict.VictimGuilty;
    }
    /// <summary>
    /// Retaliation by a wronged party, or against a victim who struck first, is not noted. Noting
    /// it would make the original offender look attacked first and earn it self-defence. An
    /// existing time for the pair is overwritten with now.
    /// </summary>
    private void NoteAggression(AnklagerActor victim, AnklagerActor attacker, double now)
    {
        if (_wronged.Contains((attacker, victim)) || AttackedFirst(victim, attacker, now)) return;
        _aggression[(attacker, victim)] = now;
    }
    private bool AttackedFirst(AnklagerActor victim, AnklagerActor offender, double now)
        => _aggression.TryGetValue((victim, offender), out double at) && now - at < AnklagerWitnessRules.SelfDefenceSeconds;
    /// <summary>
    /// True if the creature struck any player within SelfDefenceSeconds; scans the whole aggression
    /// table.
    /// </summary>
    private bool AttackedCrew(AnklagerActor creature, double now)
    {
        foreach (KeyValuePair<(AnklagerActor Attacker, AnklagerActor Victim), double> aggression in _aggression)
            if (aggression.Key.Attacker == creature && aggression.Key.Victim.IsPlayer && now - aggression.Value < AnklagerWitnessRules.SelfDefenceSeconds) return true;
        return false;
    }
    private AnklagerActor LastAttacker(AnklagerActor victim, double at)
        => _lastHit.TryGetValue(victim, out LastHit hit) && at - hit.Time <= AnklagerWitnessRules.LastAttackerSeconds ? hit.Attacker : AnklagerActor.None;
    /// <summary>
    /// Walks the list in place, advancing only past entries not yet due, so RemoveAt skips nothing.
    /// An entry whose victim has left the world is dropped. Damage reaching SeriousDamage for the
    /// victim's kind and full health becomes SeriousInjury; anything less becomes Injury.
    /// </summary>
    private void FlushPending(double now, in AnklagerWitnessSettings settings)
    {
        int i = 0;
        while (i < _pending.Count)
        {
            Pending pending = _pending[i]; if (pending.Due > now) { i++; continue; } _pending.RemoveAt(i);
            if (!_world.IsPresent(pending.Victim)) continue;
            bool serious = pending.Damage >= AnklagerWitnessRules.SeriousDamage(pending.Victim.IsPlayer, pending.FullHealth);
            Commit(pending.Offender, pending.Victim, serious ? AnklagerCrimeKind.SeriousInjury : AnklagerCrimeKind.Injury, pending.Scene, now);
        }
    }
    /// <summary>
    /// Global records and every watcher's records decay by the same elapsed seconds.
    /// </summary>
    private void Decay(float seconds, double now, in AnklagerWitnessSettings settings)
    {
        foreach (AnklagerWitnessRecord record in _records.Values) record.Decay(seconds, now, in settings);
        for (int i = 0; i < _watchers.Count; i++) foreach (AnklagerWitnessRecord record in _watchers[i].Known.Values) record.Decay(seconds, now, in settings);
    }
    /// <summary>
    /// Heard crimes expire after HeardSeconds, or when the offender leaves the world. A crime is
    /// confirmed when the watcher sees the offender within HeardConfirmMetres of the scene, and is
    /// then learned at HeardWeight. The backward scan keeps RemoveAt safe, and reading _confirmed
    /// backward learns crimes in the order they were heard.
    /// </summary>
    private void ConfirmHeard(double now)
    {
        for (int w = 0; w < _watchers.Count; w++)
        {
            Watcher watcher = _watchers[w]; _confirmed.Clear();
            for (int i = watcher.Heard.Count - 1; i >= 0; i--)
            {
                AnklagerWitnessCrime heard = watcher.Heard[i];
                if (now - heard.Time > AnklagerWitnessRules.HeardSeconds || !_world.IsPresent(heard.Offender)) { watcher.Heard.RemoveAt(i); continue; }
                if (!_world.SeesNear(watcher.Owner, heard.Offender, heard.Scene, AnklagerWitnessRules.HeardConfirmMetres)) continue;
                watcher.Heard.RemoveAt(i); _confirmed.Add(heard);
            }
            for (int i = _confirmed.Count - 1; i >= 0; i--) { AnklagerWitnessCrime heard = _confirmed[i]; Learn(watcher, in heard, AnklagerWitnessRules.HeardWeight, AnklagerPerception.HeardAndConfirmed, now); }
        }
    }
    /// <summary>
    /// Gathers every actor named anywhere in the ledger, asking the world about each only once
    /// through _checked. Forget runs only afterwards because it edits the tables walked here.
    /// </summary>
    private void ForgetGone()
    {
        _gone.Clear(); _checked.Clear();
        foreach (AnklagerActor actor in _records.Keys) NoteIfGone(actor);
        for (int i = 0; i < _watchers.Count; i++) foreach (AnklagerActor actor in _watchers[i].Known.Keys) NoteIfGone(actor);
        foreach (KeyValuePair<AnklagerActor, LastHit> hit in _lastHit) { NoteIfGone(hit.Key); NoteIfGone(hit.Value.Attacker); }
        foreach (KeyValuePair<AnklagerActor, LastHit> hit in _killers) { NoteIfGone(hit.Key); NoteIfGone(hit.Value.Attacker); }
        for (int i = 0; i < _watchers.Count; i++)
        {
            Watcher watcher = _watchers[i];
            foreach (AnklagerActor actor in watcher.RebukedAt.Keys) NoteIfGone(actor);
            for (int c = 0; c < watcher.Heard.Count; c++) { NoteIfGone(watcher.Heard[c].Offender); NoteIfGone(watcher.Heard[c].Victim); }
        }
        foreach (KeyValuePair<(AnklagerActor, AnklagerActor), double> aggression in _aggression) NoteIfGone(aggression.Key);
        foreach (KeyValuePair<(AnklagerActor, AnklagerActor), Innocence> innocence in _innocence) NoteIfGone(innocence.Key);
        foreach ((AnklagerActor Victim, AnklagerActor Attacker) pair in _wronged) NoteIfGone(pair);
        for (int i = 0; i < _pending.Count; i++) { NoteIfGone(_pending[i].Offender); NoteIfGone(_pending[i].Victim); }
        for (int i = 0; i < _gone.Count; i++) Forget(_gone[i]);
    }
    private void NoteIfGone((AnklagerActor Victim, AnklagerActor Attacker) pair) { NoteIfGone(pair.Victim); NoteIfGone(pair.Attacker); }
    private void NoteIfGone(AnklagerActor actor) { if (_checked.Add(actor) && _world.IsGone(actor)) _gone.Add(actor); }
    /// <summary>
    /// Drops aggression older than SelfDefenceSeconds and innocence snapshots older than
    /// InnocenceSnapshotSeconds, unless the pair is in _wronged. It also drops last hits and killer
    /// notes past their windows, passed wrath timers, and rebukes past RebukeSeconds. Keys are
    /// gathered first and removed after each scan.
    /// </summary>
    private void Prune(double now)
    {
        _pairScratch.Clear();
        foreach (KeyValuePair<(AnklagerActor, AnklagerActor), double> pair in _aggression) if (now - pair.Value >= AnklagerWitnessRules.SelfDefenceSeconds) _pairScratch.Add(pair.Key);
        for (int i = 0; i < _pairScratch.Count; i++) _aggression.Remove(_pairScratch[i]);
        _pairScratch.Clear();
        foreach (KeyValuePair<(AnklagerActor, AnklagerActor), Innocence> pair in _innocence) if (now - pair.Value.Since >= AnklagerWitnessRules.InnocenceSnapshotSeconds && !_wronged.Contains(pair.Key)) _pairScratch.Add(pair.Key);
        for (int i = 0; i < _pairScratch.Count; i++) _innocence.Remove(_pairScratch[i]);
        _actorScratch.Clear();
        foreach (KeyValuePair<AnklagerActor, LastHit> hit in _lastHit) if (now - hit.Value.Time > AnklagerWitnessRules.LastAttackerSeconds) _actorScratch.Add(hit.Key);
        for (int i = 0; i < _actorScratch.Count; i++) _lastHit.Remove(_actorScratch[i]);
        _actorScratch.Clear();
        foreach (KeyValuePair<AnklagerActor, LastHit> hit in _killers) if (now - hit.Value.Time > AnklagerWitnessRules.KillerSeconds) _actorScratch.Add(hit.Key);
        for (int i = 0; i < _actorScratch.Count; i++) _killers.Remove(_actorScratch[i]);
        _actorScratch.Clear();
        foreach (KeyValuePair<AnklagerActor, double> wrath in _nextWrath) if (now >= wrath.Value) _actorScratch.Add(wrath.Key);
        for (int i = 0; i < _actorScratch.Count; i++) _nextWrath.Remove(_actorScratch[i]);
        for (int w = 0; w < _watchers.Count; w++)
        {
            Dictionary<AnklagerActor, double> rebukes = _watchers[w].RebukedAt; _actorScratch.Clear();
            foreach (KeyValuePair<AnklagerActor, double> rebuke in rebukes) if (now - rebuke.Value >= AnklagerWitnessRules.RebukeSeconds) _actorScratch.Add(rebuke.Key);
            for (int i = 0; i < _actorScratch.Count; i++) rebukes.Remove(_actorScratch[i]);
        }
    }

    /// <summary>
    /// Removes the actor both as a victim key and wherever it is the noted attacker.
    /// </summary>
    private void RemoveNamed(Dictionary<AnklagerActor, LastHit> table, AnklagerActor actor)
    {
        table.Remove(actor); _actorScratch.Clear();
        foreach (KeyValuePair<AnklagerActor, LastHit> pair in table) if (pair.Value.Attacker == actor) _actorScratch.Add(pair.Key);
        for (int i = 0; i < _actorScratch.Count; i++) table.Remove(_actorScratch[i]);
    }
    private void RemovePending(AnklagerActor offender, AnklagerActor victim)
    { for (int i = _pending.Count - 1; i >= 0; i--) if (_pending[i].Offender == offender && _pending[i].Victim == victim) _pending.RemoveAt(i); }
    private void RemovePending(AnklagerActor actor)
    { for (int i = _pending.Count - 1; i >= 0; i--) if (_pending[i].Offender == actor || _pending[i].Victim == actor) _pending.RemoveAt(i); }
    private static void RemoveHeard(Watcher watcher, AnklagerActor offender)
    { for (int i = watcher.Heard.Count - 1; i >= 0; i--) if (watcher.Heard[i].Offender == offender) watcher.Heard.RemoveAt(i); }
    private Watcher Find(TWatcher owner) { for (int i = 0; i < _watchers.Count; i++) if (ReferenceEquals(_watchers[i].Owner, owner)) return _watchers[i]; return null; }
    /// <summary>
    /// Returns the actor's record from the table, creating and adding an empty one on first use.
    /// </summary>
    private static AnklagerWitnessRecord Record(Dictionary<AnklagerActor, AnklagerWitnessRecord> records, AnklagerActor actor)
    {
        if (!records.TryGetValue(actor, out AnklagerWitnessRecord record)) { record = new AnklagerWitnessRecord(); records.Add(actor, record); } return record;
    }
    /// <summary>
    /// Any kind other than Murder and SeriousInjury scores as an injury.
    /// </summary>
    private static float BasePoints(AnklagerCrimeKind kind, in AnklagerWitnessSettings settings)
        => kind == AnklagerCrimeKind.Murder ? settings.ScoreMurder : kind == AnklagerCrimeKind.SeriousInjury ? settings.ScoreSeriousInjury : settings.ScoreInjury;

    /// <summary>
    /// Per-watcher book: Known scores, rebuke times, and heard crimes awaiting confirmation.
    /// </summary>
    private sealed class Watcher
    {
        internal readonly TWatcher Owner;
        internal readonly Dictionary<AnklagerActor, AnklagerWitnessRecord> Known = new Dictionary<AnklagerActor, AnklagerWitnessRecord>();
        internal readonly Dictionary<AnklagerActor, double> RebukedAt = new Dictionary<AnklagerActor, double>();
        internal readonly List<AnklagerWitnessCrime> Heard = new List<AnklagerWitnessCrime>();
        internal Watcher(TWatcher owner) => Owner = owner;
        internal void Clear() { Known.Clear(); RebukedAt.Clear(); Heard.Clear(); }
    }
    /// <summary>
    /// Due is set by the first hit and never moved by later ones; FullHealth feeds the
    /// serious-damage test.
    /// </summary>
    private readonly struct Pending
    {
        internal readonly AnklagerActor Offender, Victim; internal readonly int Damage; internal readonly float FullHealth; internal readonly AnklagerWitnessPoint Scene; internal readonly double Due;
        internal Pending(AnklagerActor offender, AnklagerActor victim, int damage, float fullHealth, AnklagerWitnessPoint scene, double due)
        { Offender = offender; Victim = victim; Damage = damage; FullHealth = fullHealth; Scene = scene; Due = due; }
    }
    /// <summary>
    /// Value true means the victim was judged innocent; Since is when that judgement was made.
    /// </summary>
    private readonly struct Innocence
    { internal readonly bool Value; internal readonly double Since; internal Innocence(bool value, double since) { Value = value; Since = since; } }
    /// <summary>
    /// Attacker and time of a hit, shared by the last-hit and killer tables.
    /// </summary>
    private readonly struct LastHit
    { internal readonly AnklagerActor Attacker; internal readonly double Time; internal LastHit(AnklagerActor attacker, double time) { Attacker = attacker; Time = time; } }
}
