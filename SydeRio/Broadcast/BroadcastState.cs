namespace SydeRio.Broadcast;

/// <summary>
/// Complete multi-TV broadcast state. The struct stays small: at most six TVs,
/// so six slot structs fit alongside the global fields without heap churn.
/// </summary>
internal struct BroadcastState
{
    public BroadcastPhase Phase;
    public double PhaseStart;
    public float Charge;
    /// <summary>Configured TVs for this round/game, clamped to 1..MaxTvSlots.</summary>
    public int TvCount;
    /// <summary>Accepted viewer-driven TV suppressions that changed state.</summary>
    public int SwitchOffs;
    /// <summary>Most recent TV activation, the first preferred Ready/Broken host.</summary>
    public int LastWokenTv;
    /// <summary>Most recent accepted off TV. It is wake-eligible only when no other TV is OFF.</summary>
    public int LastSwitchedOffTv;
    /// <summary>Ready/Broken TV, or -1 before Ready.</summary>
    public int EmergeTvIndex;
    /// <summary>Scheduled wake time; +Infinity while no wake needs to be scheduled.</summary>
    public double NextReactivationAt;

    public TvSlotState Slot0;
    public TvSlotState Slot1;
    public TvSlotState Slot2;
    public TvSlotState Slot3;
    public TvSlotState Slot4;
    public TvSlotState Slot5;

    /// <summary>
    /// An out-of-range index reads a default slot, and SetSlot silently ignores out-of-range
    /// writes.
    /// </summary>
    internal TvSlotState GetSlot(int index) => index switch
    {
        0 => Slot0,
        1 => Slot1,
        2 => Slot2,
        3 => Slot3,
        4 => Slot4,
        5 => Slot5,
        _ => default,
    };

    internal void SetSlot(int index, TvSlotState slot)
    {
        switch (index)
        {
            case 0: Slot0 = slot; break;
            case 1: Slot1 = slot; break;
            case 2: Slot2 = slot; break;
            case 3: Slot3 = slot; break;
            case 4: Slot4 = slot; break;
            case 5: Slot5 = slot; break;
        }
    }

    /// <summary>
    /// Indexes at or above TvCount report None and start time 0, so leftover slot fields past the
    /// count are never seen.
    /// </summary>
    internal TvPhase GetTvPhase(int index) =>
        index >= 0 && index < TvCount ? GetSlot(index).Phase : TvPhase.None;

    internal double GetTvPhaseStart(int index) =>
        index >= 0 && index < TvCount ? GetSlot(index).PhaseStart : 0;

    /// <summary>
    /// Only slots below TvCount are counted.
    /// </summary>
    internal int CountInPhase(TvPhase phase)
    {
        int count = 0;
        for (int i = 0; i < TvCount; i++)
            if (GetSlot(i).Phase == phase) count++;
        return count;
    }
}
