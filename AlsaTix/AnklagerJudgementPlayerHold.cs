using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using ObnoTec.Shared;

namespace AlsaTix;

/// <summary>
/// Two kinds of held, aggregated across every contributor:
/// <list type="bullet">
/// <item><b>Frozen</b> (<see cref="PlayerInputLock"/>): while any of a player's
/// contributors still holds them frozen they stay frozen.</item>
/// <item><b>Slowed</b> (<c>player.movementSpeed</c>): the smallest factor wins.</item>
/// </list>
/// Once the last contribution expires the lock comes off, and <c>movementSpeed</c> is
/// given back what was taken from it.
/// </summary>
internal static class AnklagerJudgementPlayerHold
{
    /// <summary>
    /// The owner name under which the shared input lock is taken and given back.
    /// </summary>
    private const string LockOwner = "AlsaTix";

    /// <summary>
    /// Taken is the speed currently removed from movementSpeed. AppliedFactor starts at 1, meaning
    /// unslowed.
    /// </summary>
    private sealed class Entry
    {
        internal PlayerControllerB Player = null!;
        internal bool Locked;
        internal float Taken;
        internal readonly List<Contribution> Contributions = new(2);
        internal float AppliedFactor;

        public Entry() => AppliedFactor = 1f;
    }

    /// <summary>
    /// One per owner per player. The until-times are in Time.time seconds.
    /// </summary>
    private struct Contribution
    {
        internal AnklagerAI Owner;
        internal float FrozenUntil;
        internal float SlowUntil;
        internal float SlowFactor;
    }

    /// <summary>
    /// Holds at most one entry per player, found by IndexOf.
    /// </summary>
    private static readonly List<Entry> Entries = new(2);

    internal static void Apply(AnklagerAI owner, PlayerControllerB player, float freezeSeconds, float slowFactor,
        float slowSeconds)
    {
        // Dead or uncontrolled players are ignored entirely.
        if (player == null || player.isPlayerDead || !player.isPlayerControlled)
            return;

        int index = IndexOf(player);
        // A new entry joins the list only if it still holds something after Refresh.
        Entry entry = index < 0 ? new Entry { Player = player } : Entries[index];
        float now = Time.time;
        int own = ContributionOf(entry, owner);
        Contribution contribution = own >= 0 ? entry.Contributions[own] : new Contribution { Owner = owner, SlowFactor = 1f };

        if (freezeSeconds > 0f)
        {
            // Acquired once per player; later contributors share the same lock.
            if (entry.Locked || (entry.Locked = PlayerInputLock.Acquire(player, LockOwner)))
                contribution.FrozenUntil = Mathf.Max(contribution.FrozenUntil, now + freezeSeconds);
        }

        // A factor of 1 or more, or a zero duration, adds no slow.
        if (slowSeconds > 0f && slowFactor < 1f)
        {
            // A still-running slow keeps the stronger factor; an expired one is replaced. For
            // example, active 0.5 plus new 0.7 stays 0.5, but expired 0.5 plus new 0.7 becomes
            // 0.7. The end time only ever extends.
            contribution.SlowFactor = contribution.SlowUntil > now
                ? Mathf.Min(contribution.SlowFactor, slowFactor)
                : slowFactor;
            contribution.SlowUntil = Mathf.Max(contribution.SlowUntil, now + slowSeconds);
        }

        if (own >= 0) entry.Contributions[own] = contribution;
        else entry.Contributions.Add(contribution);

        Refresh(entry, now);
        if (index < 0 && Holds(entry))
            Entries.Add(entry);
    }

    /// <summary>
    /// Refreshes a held player's entry; a local player who is not held yet but is slowed
    /// by guilt alone gets an entry of their own.
    /// </summary>
    internal static void Tick(PlayerControllerB player)
    {
        int index = IndexOf(player);
        if (index < 0)
        {
            // Guilt alone can slow the local player, so an entry is made even with no
            // contributions.
            if (IsLocal(player) && AnklagerJudgementRules.MovementFactor(false, 1f, LocalGuilt()) < 1f &&
                !player.isPlayerDead && player.isPlayerControlled)
            {
                Entry entry = new() { Player = player };
                Refresh(entry, Time.time);
                Entries.Add(entry);
            }

            return;
        }

        // End gives the taken speed back and releases the lock.
        if (player.isPlayerDead || !player.isPlayerControlled)
        {
            End(index);
            return;
        }

        Entry held = Entries[index];
        Refresh(held, Time.time);
        if (!Holds(held))
            Entries.RemoveAt(index);
    }

    internal static bool IsFrozen(PlayerControllerB player)
    {
        int index = IndexOf(player);
        return index >= 0 && Entries[index].Locked;
    }

    internal static void Release(PlayerControllerB player)
    {
        int index = IndexOf(player);
        if (index >= 0)
            End(index);
    }

    /// <summary>
    /// Ends this owner's freeze on the player; other contributions keep their own clocks.
    /// </summary>
    internal static void Unfreeze(AnklagerAI owner, PlayerControllerB player)
    {
        int index = IndexOf(player);
        if (index < 0)
            return;

        Entry entry = Entries[index];
        int own = ContributionOf(entry, owner);
        if (own < 0)
            return;

        Contribution contribution = entry.Contributions[own];
        contribution.FrozenUntil = 0f;
        entry.Contributions[own] = contribution;
        Refresh(entry, Time.time);
        if (!Holds(entry))
            Entries.RemoveAt(index);
    }

    /// <summary>
    /// Drops this owner's contributions; the others' stay. An entry whose player is gone,
    /// or that no longer holds anything, leaves the list.
    /// </summary>
    internal static void ReleaseOwnedBy(AnklagerAI owner)
    {
        float now = Time.time;
        // Backwards, because entries are removed inside the loop.
        for (int i = Entries.Count - 1; i >= 0; i--)
        {
            Entry entry = Entries[i];
            int own = ContributionOf(entry, owner);
            if (own < 0)
                continue;
            entry.Contributions.RemoveAt(own);
            // A destroyed player is dropped without touching its lock or speed.
            if (entry.Player == null)
            {
                Entries.RemoveAt(i);
                continue;
            }

            Refresh(entry, now);
            if (!Holds(entry))
                Entries.RemoveAt(i);
        }
    }

    internal static void ReleaseAll()
    {
        for (int i = Entries.Count - 1; i >= 0; i--)
            End(i);
    }

    private static bool IsLocal(PlayerControllerB player)
    {
        GameNetworkManager manager = GameNetworkManager.Instance;
        return manager != null && manager.localPlayerController == player;
    }

    /// <summary>
    /// True while the entry is locked, slowed, or still has contributions.
    /// </summary>
    private static bool Holds(Entry entry)
        => entry.Locked || entry.AppliedFactor < 1f || entry.Contributions.Count > 0;

    /// <summary>
    /// Drops expired contributions and applies the aggregate lock and movement factor.
    /// </summary>
    private static void Refresh(Entry entry, float now)
    {
        bool frozen = false;
        bool slowed = false;
        float slow = 1f;
        // Backwards, because expired contributions are removed inside the loop.
        for (int i = entry.Contributions.Count - 1; i >= 0; i--)
        {
            Contribution contribution = entry.Contributions[i];
            bool stillFrozen = contribution.FrozenUntil > now;
            bool stillSlowed = contribution.SlowUntil > now;
            if (!stillFrozen && !stillSlowed)
            {
                entry.Contributions.RemoveAt(i);
                continue;
            }

            frozen |= stillFrozen;
            if (stillSlowed)
            {
                slowed = true;
                slow = Mathf.Min(slow, contribution.SlowFactor);
            }
        }

        PlayerControllerB player = entry.Player;
        if (entry.Locked && !frozen)
        {
            PlayerInputLock.Release(player, LockOwner);
            entry.Locked = false;
        }
        else if (entry.Locked)
        {
            PlayerInputLock.Acquire(player, LockOwner); // idempotent
        }

        float factor = AnklagerJudgementRules.MovementFactor(slowed, slow,
            IsLocal(player) ? LocalGuilt() : 0f);
        // movementSpeed is written only when the factor changes.
        if (factor == entry.AppliedFactor)
            return;
        // Speed is rebuilt from the current value plus what was taken, so changes made elsewhere
        // survive. For example, speed 4.6 with Taken 0 and factor 0.5 gives 2.3 with Taken 2.3.
        // Later, factor 1 gives 2.3 + 2.3 = 4.6 with Taken 0.
        float pristine = player.movementSpeed + entry.Taken;
        float target = pristine * factor;
        entry.Taken = pristine - target;
        player.movementSpeed = target;
        entry.AppliedFactor = factor;
    }

    private static float LocalGuilt()
    {
        // A failed guilt read is reported and counts as no guilt.
        try
        {
            return AnklagerSeams.LocalEffects.LocalGuiltIntensity();
        }
        catch (Exception ex)
        {
            AnklagerAI.Fault("JudgementLocalGuilt", ex);
            return 0f;
        }
    }

    /// <summary>
    /// Removes the entry, releases its lock and gives back the movement speed taken,
    /// unless the player is gone.
    /// </summary>
    private static void End(int index)
    {
        Entry entry = Entries[index];
        // Removed first, so the entry leaves the list even when the player is gone.
        Entries.RemoveAt(index);
        PlayerControllerB player = entry.Player;
        if (player == null)
            return;
        if (entry.Locked)
            PlayerInputLock.Release(player, LockOwner);
        player.movementSpeed += entry.Taken;
    }

    private static int IndexOf(PlayerControllerB player)
    {
        for (int i = 0; i < Entries.Count; i++)
            if (Entries[i].Player == player)
                return i;
        return -1;
    }

    private static int ContributionOf(Entry entry, AnklagerAI owner)
    {
        for (int i = 0; i < entry.Contributions.Count; i++)
            if (entry.Contributions[i].Owner == owner)
                return i;
        return -1;
    }
}
