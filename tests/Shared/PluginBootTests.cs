/*
 * Tests two boot helpers, InitializeNetcodeRpcs and LoadBundle, mainly through what they log.
 * Capture subscribes to a ManualLogSource's LogEvent, so each test can count the error entries.
 * The netcode test points the helper at this test assembly. That assembly holds BootInitialisers,
 * with one marked initialiser that counts its runs and one that throws.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using ObnoTec.Shared;
using UnityEngine;
using Xunit;

namespace ObnoTec.Tests.Shared
{
    // The first steps of every plug-in's Awake.
    public class PluginBootTests
    {
        private static List<LogEventArgs> Capture(ManualLogSource log)
        {
            var events = new List<LogEventArgs>();
            // The handler is attached before the helper runs, so every event it logs is collected
            // into the returned list.
            log.LogEvent += (_, e) => events.Add(e);
            return events;
        }

        [Fact]
        public void InitialisersRunAndAFailingOneIsLoggedWithoutStoppingTheOthers()
        {
            var log = new ManualLogSource("Boot test");
            List<LogEventArgs> events = Capture(log);
            // Runs is static and keeps counting across calls in the process, so the test checks
            // the increase and not an absolute value.
            int before = BootInitialisers.Runs;

            PluginBoot.InitializeNetcodeRpcs(typeof(PluginBootTests).Assembly, log);

            Assert.Equal(before + 1, BootInitialisers.Runs);
            // The throwing initialiser yields exactly one error entry, and that entry names the
            // method. Register is still counted, so the failure did not stop the loop.
            LogEventArgs error = Assert.Single(events, e => e.Level == LogLevel.Error);
            Assert.Contains(nameof(BootInitialisers.Broken), error.Data.ToString());
        }

        [Fact]
        public void AMissingBundleGivesNullAndAnError()
        {
            var log = new ManualLogSource("Boot test");
            List<LogEventArgs> events = Capture(log);

            // A bundle name that does not exist gives null, not an exception, plus one error that
            // names the file.
            AssetBundle bundle = PluginBoot.LoadBundle(typeof(PluginBootTests).Assembly, "no-such.bundle", log);

            Assert.Null(bundle);
            LogEventArgs error = Assert.Single(events, e => e.Level == LogLevel.Error);
            Assert.Contains("no-such.bundle", error.Data.ToString());
        }
    }

    // Stands for the initialisers a netcode patcher adds to a plug-in assembly.
    internal static class BootInitialisers
    {
        /// <summary>
        /// Register increments this on each call and nothing resets it.
        /// </summary>
        internal static int Runs;

        [RuntimeInitializeOnLoadMethod]
        internal static void Register()
        {
            Runs++;
        }

        [RuntimeInitializeOnLoadMethod]
        internal static void Broken()
        {
            throw new InvalidOperationException("initialiser failed");
        }
    }
}
