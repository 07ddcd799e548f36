/*
 * Groups per-pick tallies as plain fields: two power figures, diversity, spawn counts and two vent
 * flags.
 */
namespace SydeRio.Broadcast;

internal struct PickLedger
{
    public float Power;
    public float PowerNoDeaths;
    public int Diversity;
    public int NumberSpawned;
    public bool HasSpawnedAtLeastOne;
    public bool VentOccupied;
    public bool VentSynced;
}
