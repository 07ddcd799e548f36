namespace ObnoTec.Shared;

using System;
using System.Reflection;
using HarmonyLib;

// Patches StartOfRound.Start, ReviveDeadPlayers and OnDestroy once for every entity, and
// raises the RoundReset points from those frames:
//
//   Start: SessionStarting (prefix), SessionStarted (postfix).
//   ReviveDeadPlayers: PlayersReviving (prefix), PlayersRevived (postfix).
//   OnDestroy: SessionEnding (prefix).
internal static class RoundResetPatches
{
    private static bool _installed;

    // The StartOfRound whose patched method is currently raising.
    internal static StartOfRound Raising { get; private set; }

    // Installs once. A failed patch is reported and the other patches still proceed.
    internal static bool Install(Harmony harmony, Action<string> reportFailure)
    {
        // The failure sink is replaced on every call, even after installation, so the latest
        // caller receives reports.
        RoundReset.ReportFailuresTo(reportFailure);
        if (_installed)
        {
            return true;
        }
        // This is set before patching, so a later call never retries a failed patch and simply
        // returns true.
        _installed = true;

        bool startOk = Patch(harmony, "Start", "StartPrefix", "StartPostfix", reportFailure);
        bool reviveOk = Patch(harmony, "ReviveDeadPlayers", "ReviveDeadPlayersPrefix", "ReviveDeadPlayersPostfix", reportFailure);
        bool destroyOk = Patch(harmony, "OnDestroy", "OnDestroyPrefix", null, reportFailure);
        // All three patches are attempted, and the result is false if any one of them failed.
        return startOk && reviveOk && destroyOk;
    }

    private static bool Patch(Harmony harmony, string vanillaMethod, string prefix, string postfix, Action<string> reportFailure)
    {
        try
        {
            // DeclaredMethod looks only at methods that StartOfRound declares itself, not
            // inherited ones.
            MethodInfo target = AccessTools.DeclaredMethod(typeof(StartOfRound), vanillaMethod);
            if (target == null)
            {
                throw new MissingMethodException(nameof(StartOfRound), vanillaMethod);
            }
            harmony.Patch(
                target,
                prefix != null ? new HarmonyMethod(typeof(RoundResetPatches), prefix) : null,
                postfix != null ? new HarmonyMethod(typeof(RoundResetPatches), postfix) : null);
            return true;
        }
        catch (Exception exception)
        {
            // A throwing reporter is ignored so the remaining patches still get installed.
            try
            {
                reportFailure?.Invoke($"Round resets are not hooked to StartOfRound.{vanillaMethod}; state cleared there will leak: {exception}");
            }
            catch (Exception)
            {
            }
            return false;
        }
    }

    /// <summary>
    /// Harmony finds these handlers by the method-name strings in Install, and fills __instance by
    /// that parameter name. Renaming either breaks the patch.
    /// </summary>
    private static void StartPrefix(StartOfRound __instance)
    {
        Raise(__instance, RoundPoint.SessionStarting);
    }

    private static void StartPostfix(StartOfRound __instance)
    {
        Raise(__instance, RoundPoint.SessionStarted);
    }

    private static void ReviveDeadPlayersPrefix(StartOfRound __instance)
    {
        Raise(__instance, RoundPoint.PlayersReviving);
    }

    private static void ReviveDeadPlayersPostfix(StartOfRound __instance)
    {
        Raise(__instance, RoundPoint.PlayersRevived);
    }

    private static void OnDestroyPrefix(StartOfRound __instance)
    {
        Raise(__instance, RoundPoint.SessionEnding);
    }

    // Make the source visible for exactly the duration of this raise.
    private static void Raise(StartOfRound source, RoundPoint point)
    {
        // Restoring the previous value lets a nested raise see its own source, and the outer raise
        // see its source again afterwards, even if a handler throws.
        StartOfRound previous = Raising;
        Raising = source;
        try
        {
            RoundReset.Raise(point);
        }
        finally
        {
            Raising = previous;
        }
    }

}
