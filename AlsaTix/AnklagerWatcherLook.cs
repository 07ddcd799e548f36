using System;

namespace AlsaTix;

// Which actor the body looks at once it has noticed them: the nearest
// player in range, else a nearby creature, with brief glances at others in
// view.
internal sealed class AnklagerWatcherLook
{
    private float _observeUntil;
    private float _glanceUntil;
    private float _nextGlance;
    private float _surveyUntil;

    internal AnklagerActor Observed { get; private set; }
    internal AnklagerActor GlanceAt { get; private set; }

    /// <summary>
    /// A survey lasts 6 s.
    /// </summary>
    internal void BeginSurvey(float now) => _surveyUntil = now + 6f;
    internal bool Surveying(float now) => now < _surveyUntil;

    /// <summary>
    /// Only the first count entries are read. A fresh pick commits for 40 to 90 s to a player, 15
    /// to 35 s to a creature; with no one found, Observed becomes None.
    /// </summary>
    internal AnklagerActor PickObserved(float now, AnklagerWatcherNearby[] nearby, int count, float range, bool observeCreatures, IAnklagerWatcherDice dice)
    {
        // The commitment holds while the observed actor stays in range.
        if (!Observed.IsNone && now < _observeUntil && Contains(nearby, count, Observed, range))
            return Observed;

        // Any player in range is a candidate and the nearest of them is who
        // it commits to.
        var actor = AnklagerActor.None;
        var best = 0f;
        for (var i = 0; i < count; i++)
        {
            // The negated test also skips a NaN distance.
            if (!nearby[i].Actor.IsPlayer || !(nearby[i].Distance <= range))
                continue;
            if (actor.IsNone || nearby[i].Distance < best)
            {
                actor = nearby[i].Actor;
                best = nearby[i].Distance;
            }
        }
        // Creatures count only when no player is in range; fighting ones
        // count as half as far.
        if (actor.IsNone && observeCreatures)
        {
            for (var i = 0; i < count; i++)
            {
                if (nearby[i].Actor.IsPlayer || nearby[i].Distance > range)
                    continue;
                // E.g. a fighting creature at 20 m scores 10 and beats a calm one at 12 m.
                var score = nearby[i].Fighting ? nearby[i].Distance * 0.5f : nearby[i].Distance;
                if (actor.IsNone || score < best)
                {
                    actor = nearby[i].Actor;
                    best = score;
                }
            }
        }

        Observed = actor;
        _observeUntil = now + (actor.IsPlayer
            ? AnklagerWatcherDice.Range(dice, 40f, 90f)
            : AnklagerWatcherDice.Range(dice, 15f, 35f));
        return actor;
    }

    internal bool GlanceDue(float now, bool observeCreatures) => observeCreatures && now >= _nextGlance;

    // A survey glances across the full detection range; otherwise the
    // default 34.29 m.
    internal float GlanceRange(float now, float detectionRange)
        => Surveying(now) ? detectionRange : 34.29f;

    // A glance is not an investigation: it interrupts the current look for
    // a moment. During a survey the passes are faster and they always take
    // whoever they find.
    internal void Glance(float now, AnklagerWatcherNearby[] nearby, int count, IAnklagerWatcherDice dice)
    {
        var surveying = Surveying(now);
        // The next glance is scheduled before the roll, so a skipped glance still waits its turn.
        _nextGlance = now + (surveying
            ? 0.9f
            : AnklagerWatcherDice.Range(dice, 3f, 6f));
        // Outside a survey only 45% of due glances go ahead.
        if (!surveying && dice.Next() >= 0.45f)
            return;

        var candidates = 0;
        for (var i = 0; i < count; i++)
            if (nearby[i].InGlanceView && nearby[i].Actor != Observed)
                candidates++;
        if (candidates == 0)
            return;

        // Uniform over the candidates; Next() below 1 keeps pick under candidates.
        var pick = (int)(dice.Next() * candidates);
        for (var i = 0; i < count; i++)
        {
            if (!nearby[i].InGlanceView || nearby[i].Actor == Observed)
                continue;
            // Counts down through the same filtered order used for the count.
            if (pick-- == 0)
            {
                GlanceAt = nearby[i].Actor;
                _glanceUntil = now + (surveying
                    ? 0.8f
                    : AnklagerWatcherDice.Range(dice, 1.2f, 2.5f));
                return;
            }
        }
    }

    /// <summary>
    /// A glance replaces the observed actor only until it runs out.
    /// </summary>
    internal AnklagerActor LookAt(float now) => !GlanceAt.IsNone && now < _glanceUntil ? GlanceAt : Observed;

    /// <summary>
    /// Timers are left alone; a cleared slot simply reads as None.
    /// </summary>
    internal void Forget(AnklagerActor actor)
    {
        if (Observed == actor)
            Observed = AnklagerActor.None;
        if (GlanceAt == actor)
            GlanceAt = AnklagerActor.None;
    }

    /// <summary>
    /// Only the first entry for the actor counts; if it is out of range the commitment ends.
    /// </summary>
    private static bool Contains(AnklagerWatcherNearby[] nearby, int count, AnklagerActor actor, float range)
    {
        for (var i = 0; i < count; i++)
            if (nearby[i].Actor == actor)
                return nearby[i].Distance <= range;
        return false;
    }
}
