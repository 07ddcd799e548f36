/*
 * Maps each behaviour state to its default eye mode, its mood and whether it lasts while chosen.
 * Any state not listed in a switch falls back to Calm or to false.
 */
namespace AlsaTix;

internal static class AnklagerStates
{
    /// <summary>
    /// The number of behaviour states.
    /// </summary>
    internal const int Count = 10;

    internal static AnklagerEyeMode DefaultEyeMode(AnklagerState state) => state switch
    {
        AnklagerState.Suspicious or AnklagerState.Witnessing => AnklagerEyeMode.Suspicious,
        AnklagerState.Stalking or AnklagerState.Protecting => AnklagerEyeMode.Stare,
        AnklagerState.Enraged or AnklagerState.Judging => AnklagerEyeMode.Furious,
        AnklagerState.Attacking => AnklagerEyeMode.Charging,
        _ => AnklagerEyeMode.Calm,
    };

    internal static AnklagerMood Mood(AnklagerState state) => state switch
    {
        AnklagerState.Suspicious or AnklagerState.Recovering => AnklagerMood.Suspicious,
        AnklagerState.Stalking or AnklagerState.Witnessing or AnklagerState.Protecting => AnklagerMood.Angry,
        AnklagerState.Enraged or AnklagerState.Judging or AnklagerState.Attacking => AnklagerMood.Furious,
        _ => AnklagerMood.Calm,
    };

    /// <summary>
    /// Five states are true here; every other state is false.
    /// </summary>
    internal static bool LastsWhileChosen(AnklagerState state) => state switch
    {
        AnklagerState.Dormant or AnklagerState.Observing
            or AnklagerState.Suspicious or AnklagerState.Stalking or AnklagerState.Enraged => true,
        _ => false,
    };
}
