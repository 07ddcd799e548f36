/*
 * Holds one snapshot of a Boiled One haunt as plain fields with field-by-field value equality.
 * Equals and GetHashCode cover the same eleven fields, so two snapshots compare and hash
 * consistently.
 */
using System;

namespace RalraTec;

internal struct BoiledOneHauntState : IEquatable<BoiledOneHauntState>
{
    public BoiledOnePhase Phase;
    public int TargetSlot;
    public bool TargetInShip;
    public bool Placed;
    public bool InstantPlacement;
    public ushort Placement;
    public BoiledOneKillTrigger KillTrigger;
    public float CountdownSeconds;
    public double CountdownEndTime;
    public double FrozenTime;
    public double RestEndTime;

    public readonly bool IsPresent
    {
        get
        {
            // Killing always counts as present. Haunting counts only once placed and only while
            // the target is outside the ship.
            return Phase == BoiledOnePhase.Killing
                || (Phase == BoiledOnePhase.Haunting && !TargetInShip && Placed);
        }
    }

    public readonly float CountdownSecondsLeft(double now)
    {
        // Outside Haunting and Killing, or with no countdown length, no time is left.
        if ((Phase != BoiledOnePhase.Haunting && Phase != BoiledOnePhase.Killing) || CountdownSeconds <= 0f)
        {
            return 0f;
        }
        // A nonzero FrozenTime pins the countdown. For example, CountdownEndTime 100, FrozenTime
        // 90 and CountdownSeconds 30 give 10 whatever now is. With FrozenTime 0 and now 95 the
        // result is 5, and with now 120 it clamps to 0.
        double reference = FrozenTime > 0d ? FrozenTime : now;
        double left = Math.Max(CountdownEndTime - reference, 0d);
        // The upper clamp stops a distant end time from reporting more than the full countdown
        // length.
        return (float)Math.Min(left, CountdownSeconds);
    }

    public readonly bool Equals(BoiledOneHauntState other)
    {
        return Phase == other.Phase
            && TargetSlot == other.TargetSlot
            && TargetInShip == other.TargetInShip
            && Placed == other.Placed
            && InstantPlacement == other.InstantPlacement
            && Placement == other.Placement
            && KillTrigger == other.KillTrigger
            && CountdownSeconds == other.CountdownSeconds
            && CountdownEndTime == other.CountdownEndTime
            && FrozenTime == other.FrozenTime
            && RestEndTime == other.RestEndTime;
    }

    public override readonly bool Equals(object obj)
    {
        return obj is BoiledOneHauntState state && Equals(state);
    }

    public override readonly int GetHashCode()
    {
        // Adds the fields in the same set Equals compares, so equal snapshots hash equally.
        var hash = new HashCode();
        hash.Add(Phase);
        hash.Add(TargetSlot);
        hash.Add(TargetInShip);
        hash.Add(Placed);
        hash.Add(InstantPlacement);
        hash.Add(Placement);
        hash.Add(KillTrigger);
        hash.Add(CountdownSeconds);
        hash.Add(CountdownEndTime);
        hash.Add(FrozenTime);
        hash.Add(RestEndTime);
        return hash.ToHashCode();
    }
}
