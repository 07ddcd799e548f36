/*
 * Murmur timing and sound choice by stage: only stages from Suspicious up whisper, Due compares
 * the time with the next scheduled murmur, and Wait draws the next gap. Volume rises with the
 * stage, and Pick chooses one of three consecutive whisper sounds.
 */
namespace AlsaTix;

internal static class AnklagerWatcherWhispers
{
    // Per-stage gap between murmurs, in seconds.
    private static readonly float[] StageGap = [0f, 18f, 12f, 7f, 5f];

    internal static bool Due(AnklagerStage stage, float now, float next) => Whispers(stage) && now >= next;

    internal static bool Whispers(AnklagerStage stage) => stage >= AnklagerStage.Suspicious;

    /// <summary>
    /// Stages past the table reuse the last gap of 5 s.
    /// </summary>
    internal static float Gap(AnklagerStage stage) =>
        stage < (AnklagerStage)StageGap.Length ? StageGap[(int)stage] : StageGap[StageGap.Length - 1];

    internal static float Wait(AnklagerStage stage, IAnklagerWatcherDice dice)
    {
        float gap = Gap(stage);
        // For example, a 12 s gap yields a wait between 12 and 19.2 s.
        return gap + AnklagerWatcherDice.Range(dice, 0f, gap * 0.6f);
    }

    internal static float Volume(AnklagerStage stage)
    {
        if (!Whispers(stage))
        {
            return 0f;
        }

        int tier = (byte)(stage > AnklagerStage.FinalJudgement ? AnklagerStage.FinalJudgement : stage);
        // A stage of byte value 2 gives 0.54.
        return 0.3f + 0.12f * tier;
    }

    internal static float Pitch(IAnklagerWatcherDice dice) => AnklagerWatcherDice.Range(dice, 0.86f, 1.04f);

    internal static AnklagerSound Pick(IAnklagerWatcherDice dice)
    {
        int choice = (int)(dice.Next() * 3f);
        // The clamp keeps a Next() of 1 on the last whisper sound rather than past it.
        return (AnklagerSound)(byte)((int)AnklagerSound.Whisper1 + (choice > 2 ? 2 : choice));
    }
}
