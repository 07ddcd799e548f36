using System;

namespace AlsaTix;

internal interface IAnklagerWatcherDice
{
    // Next() is in [0, 1)
    float Next();
}

internal sealed class AnklagerWatcherRandomDice : IAnklagerWatcherDice
{
    // Next() is in [0, 1): NextDouble() can return a value so close to 1
    // that the narrowing to float rounds it onto 1.
    private const float BelowOne = 0.99999994f;
    /// <summary>
    /// Not shared between threads; System.Random gives no such guarantee.
    /// </summary>
    private readonly System.Random _random = new();
    public float Next() => Math.Min((float)_random.NextDouble(), BelowOne);
}

internal static class AnklagerWatcherDice
{
    /// <summary>
    /// With Next() in [0, 1) the result lies in [min, max) when min &lt; max.
    /// </summary>
    internal static float Range(this IAnklagerWatcherDice dice, float min, float max)
        => min + (max - min) * dice.Next();

    // The chance is given per 0.1 s pass; scaling it to the actual step
    // keeps the same probability per second at any frame rate.
    internal static bool Chance(this IAnklagerWatcherDice dice, float perPass, float dt)
    {
        // A zero or negative step or chance never fires; a chance above 1 counts as 1.
        if (dt <= 0f || perPass <= 0f)
            return false;
        // E.g. 0.2 per pass over a 0.05 s frame gives 1 − 0.8^0.5, about 0.106; two such frames
        // miss as often as one pass.
        var chance = 1.0 - Math.Pow(1.0 - Math.Min(perPass, 1f), dt / 0.1f);
        return dice.Next() < chance;
    }
}
