using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace AlsaTix;

/// <summary>
/// The live witness. The grudge arithmetic and its bookkeeping live in
/// <see cref="AnklagerWitnessLedger{T}"/>, on stubs; this class keeps the engine
/// half: host authority, the wrath the ledger announces, and the world queries:
/// sight, death, the armour that protects, harmless creatures.
/// </summary>
internal sealed class AnklagerWitnessService : IAnklagerLedger, IAnklagerWitness,
    IAnklagerWitnessWorld<AnklagerAI>
{
    /// <summary>
    /// A player's full health, the player counterpart of a creature's FullHitPoints.
    /// </summary>
    internal const float PlayerFullHealth = 100f;

    private readonly AnklagerWitnessLedger<AnklagerAI> _ledger;

    // Loaded before the ledger is built, so it never sees empty settings.
    private AnklagerWitnessSettings _settings;
    private readonly AnklagerWitnessHarmlessList _harmless = new();

    /// <summary>
    /// Settings are loaded first and every ledger event is wired before the constructor returns, so
    /// no announcement is raised unheard.
    /// </summary>
    internal AnklagerWitnessService()
    {
        RefreshSettings();
        _ledger = new AnklagerWitnessLedger<AnklagerAI>(this);
        _ledger.Harmed += RaiseHarmed;
        _ledger.CrimeCommitted += RaiseCrimeCommitted;
        _ledger.CrimePerceived += RaiseCrimePerceived;
        _ledger.Forgiven += RaiseForgiven;
        _ledger.Wrath += AnnounceWrath;
    }

    public event Action<AnklagerHarm> Harmed;
    public event Action<AnklagerCrime> CrimeCommitted;
    public event Action<AnklagerAI, AnklagerCrime> CrimePerceived;
    public event Action<AnklagerActor> Forgiven;

    AnklagerWitnessSettings IAnklagerWitnessWorld<AnklagerAI>.Settings => _settings;

    /// <summary>
    /// Uses server time whenever a network manager exists, so all ledger timestamps share one
    /// clock. Without one it falls back to local time.
    /// </summary>
    private static double Now => NetworkManager.Singleton != null
        ? NetworkManager.Singleton.ServerTime.Time
        : Time.timeAsDouble;

    public float Score(AnklagerAI anklager, AnklagerActor actor) => _ledger.Score(anklager, actor);

    public AnklagerStage Stage(AnklagerAI anklager, AnklagerActor actor) => _ledger.Stage(anklager, actor);

    public bool IsKnownGuilty(AnklagerAI anklager, AnklagerActor actor) => _ledger.IsKnownGuilty(anklager, actor);

    public AnklagerStage GlobalStage(AnklagerActor actor) => _ledger.GlobalStage(actor);

    public AnklagerStage KnownStage(AnklagerActor actor) => _ledger.KnownStage(actor);

    public void NoteRebuke(AnklagerAI anklager, AnklagerActor actor) => _ledger.NoteRebuke(anklager, actor, Now);

    public void Forgive(AnklagerActor actor) => _ledger.Forgive(actor);

    public bool IsWitnessed(AnklagerActor actor, Vector3 scene)
        => _ledger.IsWitnessed(actor, Point(scene));

    internal void HostAddWatcher(AnklagerAI anklager)
    {
        // A round can load after the last settings change; patch it anyway.
        RefreshSettings();
        _ledger.AddWatcher(anklager);
    }

    internal void RemoveWatcher(AnklagerAI anklager) => _ledger.RemoveWatcher(anklager);

    internal void HostTick()
    {
        // Reloaded every tick: a settings change while watchers wait lands at
        // the next one, not at the next spawn.
        RefreshSettings();
        _ledger.Tick(Now);
    }

    internal void HostReport(AnklagerActor attacker, AnklagerActor victim, bool harmless,
        int damage, bool killed, float fullHealth, Vector3 scene)
    {
        // The actor the ledger actually judged comes back through the out parameter, and that
        // actor is the one logged.
        AnklagerHarmVerdict verdict = _ledger.Report(
            attacker, victim, harmless, damage, killed, fullHealth, Point(scene), Now,
            out AnklagerActor judged);
        // Only harms the ledger did not count as crimes are logged.
        if (verdict != AnklagerHarmVerdict.Crime) LogNoCrime(judged, victim, killed, verdict);
    }

    // Logged so the decision is visible when a harm is not counted as a crime.
    internal static void LogNoCrime(AnklagerActor attacker, AnklagerActor victim, bool killed,
        AnklagerHarmVerdict verdict)
    {
        if (Plugin.ModConfig.DebugLogs.Value)
            Plugin.Log.LogInfo($"[Anklager] {AnklagerWitnessRules.NoCrimeLine(attacker, victim, killed, verdict)}");
    }

    internal void HostNoteKiller(AnklagerActor victim, AnklagerActor killer)
        => _ledger.NoteKiller(victim, killer, Now);

    /// <summary>
    /// The host records a named killer only when the rules accept the sender:
    /// the killer itself, or one of the victim's owners speaking for it.
    /// </summary>
    internal void HostReceiveKiller(AnklagerActor victim, AnklagerActor killer,
        bool senderIsKiller, bool senderOwnsVictim)
    {
        // A rejected claim is dropped without a log.
        if (AnklagerWitnessRules.AcceptsKiller(killer, senderIsKiller, senderOwnsVictim))
            _ledger.NoteKiller(victim, killer, Now);
    }

    internal bool HostProvoke(AnklagerAI anklager, AnklagerActor attacker, int hitPoints)
        => _ledger.Provoke(anklager, attacker, hitPoints);

    /// <summary>
    /// Only the ledger is cleared; the settings stay as loaded.
    /// </summary>
    internal void ResetRound() => _ledger.Clear();

    /// <summary>
    /// Only an enemy with a type can be harmless, so players never are. The list text is read from
    /// the config on each call.
    /// </summary>
    public bool IsHarmlessCreature(AnklagerActor actor)
    {
        EnemyAI enemy = AnklagerActors.Enemy(actor);
        return enemy != null && enemy.enemyType != null
            && _harmless.Contains(Plugin.ModConfig.HarmlessCreatures.Value, enemy.enemyType.enemyName);
    }

    internal static Vector3 Centre(AnklagerActor actor, Vector3 fallback)
    {
        // An actor without points in the scene falls back to the position the caller gives, such
        // as the creature's transform.
        if (!AnklagerActors.TryGetPoints(actor, out _, out Vector3 view, out _)) return fallback;
        return view;
    }

    public bool IsPresent(AnklagerActor actor) => AnklagerActors.IsPresent(actor);

    /// <summary>
    /// An actor with nothing left in the scene: a missing enemy, or a player
    /// body that is neither controlled nor dead.
    /// </summary>
    public bool IsGone(AnklagerActor actor)
    {
        // A dead player is not gone. Only a body that is neither controlled nor dead counts.
        if (actor.IsEnemy) return AnklagerActors.Enemy(actor) == null;
        PlayerControllerB body = AnklagerActors.Player(actor);
        return body == null || (!body.isPlayerControlled && !body.isPlayerDead);
    }

    /// <summary>
    /// The protection a victim enjoys, as a multiplier on the weight of the harm.
    /// </summary>
    public float ProtectMultiplier(AnklagerActor victim) => AnklagerSeams.Favor.ProtectMultiplier(victim);

    /// <summary>
    /// Sight of the harm for an Anklager: the offender in range and in view, or
    /// the victim or the scene in view with a clear line to the offender.
    /// </summary>
    public bool Sees(AnklagerAI anklager, AnklagerActor offender, AnklagerActor victim, AnklagerWitnessPoint scene)
    {
        // With no eyes, or with an offender that has no points, nothing is seen.
        if (anklager == null || anklager.Eyes == null
            || !AnklagerActors.TryGetPoints(offender, out Vector3 offenderPoint, out _, out Vector3 offenderView))
            return false;

        Vector3 eyes = anklager.Eyes.position;
        Vector3 sceneVector = Vector(scene);
        float range = _settings.WitnessDistance;

        IAnklagerWatcher watcher = AnklagerSeams.Watcher;
        // Direct sight: the offender within witness range and visible.
        if (Vector3.Distance(eyes, offenderPoint) <= range && watcher.CanSee(anklager, offender))
            return true;

        // Otherwise the scene must be in range and the offender close to it.
        StartOfRound round = StartOfRound.Instance;
        // The scene at exactly the witness range still counts. An offender exactly
        // SceneReachMetres from the scene does not.
        if (round == null || Vector3.Distance(eyes, sceneVector) > range
            || Vector3.Distance(offenderView, sceneVector) >= AnklagerWitnessRules.SceneReachMetres)
            return false;

        // With no victim, the scene point alone can stand in for the victim.
        bool victimSeen = !victim.IsNone && watcher.CanSee(anklager, victim);
        // Trigger colliders are ignored, and any solid room or default collider between the eyes
        // and the offender blocks the sighting.
        return (victimSeen || watcher.CanSee(anklager, sceneVector))
            && !Physics.Linecast(eyes, offenderPoint, round.collidersAndRoomMaskAndDefault,
                QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// A null Anklager is infinitely far away, so it fails any finite distance test.
    /// </summary>
    public float DistanceTo(AnklagerAI anklager, AnklagerWitnessPoint scene)
        => anklager != null ? Vector3.Distance(anklager.transform.position, Vector(scene)) : float.PositiveInfinity;

    public bool SeesNear(AnklagerAI anklager, AnklagerActor offender, AnklagerWitnessPoint scene, float radius)
    {
        // The radius test is strict, and there is no witness range check here, only the watcher's
        // own sight of the offender.
        return anklager != null && AnklagerActors.TryGetPoints(offender, out _, out _, out Vector3 offenderView)
            && Vector3.Distance(offenderView, Vector(scene)) < radius
            && AnklagerSeams.Watcher.CanSee(anklager, offender);
    }

    public bool StruckRecently(AnklagerActor actor) => AnklagerSeams.Judgement.StruckRecently(actor);

    public bool CanBeJudged(AnklagerActor actor) => AnklagerSeams.Judgement.CanBeJudged(actor);

    // Every knob is read anew from the config; the service outlives the
    // rounds it watches, and the lobby may have changed them since the last.
    private void RefreshSettings()
    {
        AnklagerConfig cfg = Plugin.ModConfig;
        _settings = new AnklagerWitnessSettings
        {
            ScoreInjury = cfg.ScoreInjury.Value,
            ScoreSeriousInjury = cfg.ScoreSeriousInjury.Value,
            ScoreMurder = cfg.ScoreMurder.Value,
            ThresholdSuspicious = cfg.ThresholdSuspicious.Value,
            ThresholdAngry = cfg.ThresholdAngry.Value,
            ThresholdFurious = cfg.ThresholdFurious.Value,
            ThresholdJudgement = cfg.ThresholdJudgement.Value,
            DecayPerMinute = cfg.AngerDecayPerMinute.Value,
            MurderMemorySeconds = cfg.MurderMemorySeconds.Value,
            ForgiveOnDeath = cfg.ForgiveOnDeath.Value,
            AngerAfterDeath = cfg.AngerAfterDeath.Value,
            MonsterMultiplier = cfg.MonsterGuiltMultiplier.Value,
            ProtectCrew = cfg.ProtectCrew.Value,
            JudgeMonsters = cfg.JudgeMonsters.Value,
            WitnessDistance = cfg.WitnessDistance.Value,
            Supernatural = cfg.SupernaturalDetection.Value,
            SupernaturalRadius = cfg.SupernaturalRadius.Value,
            JudgementOnProvoke = cfg.JudgementOnProvoke.Value,
            ProvokeHitPoints = cfg.ProvokeHitPoints.Value,
        };
    }

    // Per-subscriber fault isolation: a throwing subscriber costs its own
    // turn, not the others'.
    private void RaiseHarmed(AnklagerWitnessHarm harm)
    {
        // Skips building the harm when nobody is listening.
        if (Harmed == null) return;
        Raise(Harmed, new AnklagerHarm(harm.Attacker, harm.Victim, harm.Damage, harm.Killed,
            Vector(harm.Scene), harm.Time, harm.Innocent), "Witness.Harmed");
    }

    private void RaiseCrimeCommitted(AnklagerWitnessCrime crime)
    {
        // The debug line needs the offender's record, so it is skipped if the ledger holds none.
        if (Plugin.ModConfig.DebugLogs.Value
            && _ledger.TryGetRecord(crime.Offender, out AnklagerWitnessRecord record))
        {
            Plugin.Log.LogInfo($"[Anklager] {crime.Offender} {crime.Kind} of {crime.Victim}: +{crime.Points:0.##} guilt, " +
                $"now {record.Score:0.##} ({AnklagerWitnessRules.StageFor(record.Score, in _settings)}; {record.Murders} murders, {record.Injuries} injuries).");
        }

        // A committed crime carries weight 0 and no perception. Those belong to each watcher's own
        // CrimePerceived.
        if (CrimeCommitted != null) Raise(CrimeCommitted, Crime(in crime, 0f, AnklagerPerception.None), "Witness.CrimeCommitted");
    }

    private void RaiseCrimePerceived(AnklagerAI anklager, AnklagerWitnessCrime crime, float weight,
        AnklagerPerception perception)
    {
        if (Plugin.ModConfig.DebugLogs.Value)
        {
            Plugin.Log.LogInfo($"[Anklager] Anklager {anklager.NetworkObjectId} took {weight:0.##} of {crime.Offender}'s {crime.Kind} ({perception}): " +
                $"{_ledger.Score(anklager, crime.Offender):0.##} ({_ledger.Stage(anklager, crime.Offender)}).");
        }

        // The field is copied once so the null check and the calls see the same list. The loop is
        // written inline because Raise takes only one argument.
        Action<AnklagerAI, AnklagerCrime> handlers = CrimePerceived;
        if (handlers == null) return;
        AnklagerCrime signalled = Crime(in crime, weight, perception);
        foreach (Delegate handler in handlers.GetInvocationList())
        {
            try
            {
                ((Action<AnklagerAI, AnklagerCrime>)handler)(anklager, signalled);
            }
            catch (Exception e)
            {
                AnklagerAI.Fault("Witness.CrimePerceived", e);
            }
        }
    }

    private void RaiseForgiven(AnklagerActor actor)
    {
        if (Forgiven != null) Raise(Forgiven, actor, "Witness.Forgiven");
    }

    // The wrath line goes out over the chat under the offender's name.
    private static void AnnounceWrath(AnklagerActor actor)
    {
        // An actor with no name sends nothing.
        if (AnklagerActors.Name(actor) is { } name) AnklagerChat.Send(AnklagerChatLines.Wrath(name));
    }

    // One subscriber's failure must not cost the rest their say.
    private static void Raise<T>(Action<T> handlers, T value, string site)
    {
        foreach (Delegate handler in handlers.GetInvocationList())
        {
            try
            {
                ((Action<T>)handler)(value);
            }
            catch (Exception e)
            {
                AnklagerAI.Fault(site, e);
            }
        }
    }

    private static AnklagerCrime Crime(in AnklagerWitnessCrime crime, float weight, AnklagerPerception perception)
        => new(crime.Offender, crime.Victim, crime.Kind, crime.Points, crime.Repeat, crime.VictimFavored,
            Vector(crime.Scene), crime.Time, weight, crime.Id, perception);

    /// <summary>
    /// The ledger keeps its own point type free of Unity, and these two convert in each direction.
    /// </summary>
    private static AnklagerWitnessPoint Point(Vector3 vector) => new(vector.x, vector.y, vector.z);
    private static Vector3 Vector(AnklagerWitnessPoint point) => new(point.X, point.Y, point.Z);
}
