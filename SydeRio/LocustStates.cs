namespace SydeRio
{
    /// <summary>Pure state queries.</summary>
    internal static class LocustStates
    {
        /// <summary>True while a hunt is running.</summary>
        internal static bool IsHunt(LocustState state)
            => state == LocustState.Roam || state == LocustState.Chase || state == LocustState.Catch;
    }
}
