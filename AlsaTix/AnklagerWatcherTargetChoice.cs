using System.Collections.Generic;

namespace AlsaTix;

// Sticky target selection with per-defendant respite.
internal sealed class AnklagerWatcherTargetChoice
{
    private readonly Dictionary<AnklagerActor, float> _respite = new();

    internal AnklagerActor Target { get; private set; }

    internal float FocusSince { get; private set; }

    // Highest priority wins, but a focused target is kept for at least 8 s, and after that until
    // another beats it by 35% plus 5.
    internal void Update(float now, AnklagerWatcherCandidate[] candidates, int count)
    {
        AnklagerActor best = AnklagerActor.None;
        float bestPriority = 0f;
        bool focusedCandidate = false;
        float focusedPriority = 0f;
        for (int i = 0; i < count; i++)
        {
            AnklagerWatcherCandidate candidate = candidates[i];
            if (!Eligible(candidate, now))
            {
                continue;
            }

            // The IsNone test lets the first eligible candidate in, even with a score of 0 or
            // below. Ties keep the earlier one.
            if (best.IsNone || candidate.Score > bestPriority)
            {
                best = candidate.Actor;
                bestPriority = candidate.Score;
            }

            if (candidate.Actor == Target)
            {
                focusedCandidate = true;
                focusedPriority = candidate.Score;
            }
        }

        // With a focused score of 20, a rival needs 20 × 1.35 + 5 = 32 or more to take over. The
        // focus is kept only while the target is still eligible.
        if (focusedCandidate && best != Target
            && (now - FocusSince < 8f
                || bestPriority < focusedPriority * 1.35f + 5f))
        {
            best = Target;
        }

        // FocusSince moves only on a real switch, including a switch to None.
        if (best != Target)
        {
            Target = best;
            FocusSince = now;
        }
    }

    // keptGuilt starts a fresh 45 s respite; otherwise any respite is cleared. The focus is
    // released either way.
    internal void Forgive(AnklagerActor actor, float now, bool keptGuilt)
    {
        if (keptGuilt)
        {
            _respite[actor] = now + 45f;
        }
        else
        {
            _respite.Remove(actor);
        }

        if (Target == actor)
        {
            Target = AnklagerActor.None;
            FocusSince = now;
        }
    }

    // Nothing of the case stayed behind: respite cleared, focus released.
    internal void Forget(AnklagerActor actor)
    {
        // Unlike Forgive, this leaves FocusSince as it was.
        _respite.Remove(actor);
        if (Target == actor)
        {
            Target = AnklagerActor.None;
        }
    }

    /// <summary>
    /// Expired entries stay in the map. They simply stop counting once now reaches the end time.
    /// </summary>
    internal bool InRespite(AnklagerActor actor, float now) =>
        _respite.TryGetValue(actor, out float ends) && now < ends;

    private bool Eligible(AnklagerWatcherCandidate candidate, float now) =>
        candidate.Judged && !candidate.Actor.IsNone
        && candidate.Stage >= AnklagerStage.Suspicious && !InRespite(candidate.Actor, now);
}
