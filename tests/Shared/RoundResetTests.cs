/*
 * Tests RoundReset's registry of named handlers per round point. It checks the run order on Raise,
 * that a throwing handler does not stop the rest, that failures reach the ReportFailuresTo sink,
 * and that a duplicate registration is collapsed. Nothing is unregistered afterwards, so each test
 * keeps to its own point.
 */
using System;
using System.Collections.Generic;
using ObnoTec.Shared;
using Xunit;

namespace ObnoTec.Tests.Shared
{
    // RoundReset runs what every part registered for a round point. The points used here are
    // values no part registers for, so the plug-ins' own handlers stay out of these runs.
    [Collection(SharedStaticsCollection.Name)]
    public class RoundResetTests
    {
        /// <summary>
        /// Casts from int give points with no named value, so only the handlers registered in this
        /// class run.
        /// </summary>
        private const RoundPoint OrderPoint = (RoundPoint)101;
        private const RoundPoint RepeatPoint = (RoundPoint)102;

        [Fact]
        public void HandlersRunInRegistrationOrderAndAFailureIsReportedByName()
        {
            var ran = new List<string>();
            var reports = new List<string>();
            RoundReset.Register(OrderPoint, "first", () => ran.Add("first"));
            // This handler throws, and the one registered after it must still run.
            RoundReset.Register(OrderPoint, "broken", () => throw new InvalidOperationException("boom"));
            RoundReset.Register(OrderPoint, "last", () => ran.Add("last"));
            // The sink receives one string per failed handler.
            RoundReset.ReportFailuresTo(reports.Add);
            try
            {
                RoundReset.Raise(OrderPoint);
            }
            finally
            {
                // The sink is reset in finally so later raises in the collection do not write into
                // this test's list.
                RoundReset.ReportFailuresTo(null);
            }

            Assert.Equal(new[] { "first", "last" }, ran);
            string report = Assert.Single(reports);
            // The report quotes the handler's registered name and carries the exception message.
            Assert.Contains("'broken'", report);
            Assert.Contains("boom", report);
        }

        [Fact]
        public void ARepeatedRegistrationRunsOnce()
        {
            int runs = 0;
            Action handler = () => runs++;
            RoundReset.Register(RepeatPoint, "once", handler);
            // The same name and the same delegate are registered twice; one Raise must run the
            // handler once.
            RoundReset.Register(RepeatPoint, "once", handler);

            RoundReset.Raise(RepeatPoint);

            Assert.Equal(1, runs);
        }
    }
}
