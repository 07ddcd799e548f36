/*
 * Hooks StartOfRound.Start, ReviveDeadPlayers and OnDestroy through Harmony so that
 * RoundReset.Raise fires at each matching RoundPoint. Start and ReviveDeadPlayers get a point
 * before and after the original method; OnDestroy only gets one before. While a point is being
 * raised, Raising holds the StartOfRound instance that triggered it.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace ObnoTec.Shared;

internal static class RoundResetPatches
{
    private static bool _installed;

    internal static StartOfRound Raising { get; private set; }

    /// <summary>
    /// The failure reporter is handed to RoundReset on every call, but patching runs only once;
    /// later calls return true straight away. _installed is set before patching, so a repeat call
    /// cannot patch twice. All three Patch calls always run, so one missing method does not stop
    /// the others from being tried.
    /// </summary>
    internal static bool Install(Harmony harmony, Action<string> reportFailure)
    {
        RoundReset.ReportFailuresTo(reportFailure);
        if (_installed)
        {
            return true;
        }
        _installed = true;

        bool session = Patch(harmony, "Start",
            nameof(StartPrefix), nameof(StartPostfix), reportFailure);
        bool revive = Patch(harmony, "ReviveDeadPlayers",
            nameof(ReviveDeadPlayersPrefix), nameof(ReviveDeadPlayersPostfix), reportFailure);
        bool ending = Patch(harmony, "OnDestroy",
            nameof(OnDestroyPrefix), null, reportFailure);
        return session && revive && ending;
    }

    /// <summary>
    /// DeclaredMethod only looks at methods declared on StartOfRound itself. A missing method
    /// becomes an exception, so it takes the same reporting path as a Harmony failure. Any
    /// exception the reporter throws is swallowed, so a failed patch only ever shows up as a false
    /// result.
    /// </summary>
    private static bool Patch(Harmony harmony, string vanillaMethod,
        string prefix, string postfix, Action<string> reportFailure)
    {
        try
        {
            MethodInfo method = AccessTools.DeclaredMethod(typeof(StartOfRound), vanillaMethod)
                ?? throw new MissingMethodException("StartOfRound", vanillaMethod);
            harmony.Patch(
                method,
                prefix: prefix == null ? null : new HarmonyMethod(typeof(RoundResetPatches), prefix),
                postfix: postfix == null ? null : new HarmonyMethod(typeof(RoundResetPatches), postfix));
            return true;
        }
        catch (Exception e)
        {
            try
            {
                reportFailure?.Invoke($"Round resets are not hooked to StartOfRound.{vanillaMethod}; "
                    + $"state cleared there will leak: {e}");
            }
            catch (Exception)
            {
            }
            return false;
        }
    }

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

    /// <summary>
    /// The earlier value is saved and restored in finally. A nested raise then gets the outer
    /// source back, and an exception from a handler cannot leave Raising stuck on this instance.
    /// </summary>
    private static void Raise(StartOfRound source, RoundPoint point)
    {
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
