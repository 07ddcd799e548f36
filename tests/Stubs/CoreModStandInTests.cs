// Tests of the core mod replacement's monitor leases and external takeover flag (process-wide state, so run alone).
using ObnoTec.Tests.Shared;
using Xunit;
using ZENRIRIXCore.Modules.Monitor;
using ZENRIRIXCore.Modules.ShipSystems;

namespace ObnoTec.Tests.Stubs
{
    [Collection(SharedStaticsCollection.Name)]
    public class CoreModStandInTests
    {
        private static MonitorLeaseRequest Request(string owner, MonitorPriority priority) =>
            new MonitorLeaseRequest(owner, "test.surface", priority, null, 0f, false, owner);

        [Fact]
        public void MonitorArbiter_GrantsByPriorityAndHandsBackOnRelease()
        {
            MonitorLease low = MonitorArbiter.Acquire(Request("low", MonitorPriority.Controlling), out MonitorLeaseOutcome first);
            try
            {
                Assert.Equal(MonitorLeaseOutcome.Granted, first);
                Assert.Null(MonitorArbiter.Acquire(Request("equal", MonitorPriority.Controlling), out MonitorLeaseOutcome equal));
                Assert.Equal(MonitorLeaseOutcome.Occupied, equal);
                Assert.Null(MonitorArbiter.Acquire(new MonitorLeaseRequest("", "test.surface", MonitorPriority.Safety, null, 0f, false, "x"),
                    out MonitorLeaseOutcome invalid));
                Assert.Equal(MonitorLeaseOutcome.Invalid, invalid);

                MonitorLease high = MonitorArbiter.Acquire(Request("high", MonitorPriority.Priority), out MonitorLeaseOutcome second);
                Assert.Equal(MonitorLeaseOutcome.Preempted, second);
                Assert.True(high.IsActive);
                Assert.True(MonitorArbiter.IsAnyHeldAtOrAbove(MonitorPriority.Priority));
                MonitorArbiter.Release(high);
                Assert.False(MonitorArbiter.IsAnyHeldAtOrAbove(MonitorPriority.Priority));
                Assert.True(low.IsActive);
            }
            finally
            {
                MonitorArbiter.Release(low);
            }
        }

        [Fact]
        public void ExternalMonitorTakeover_OpensOnce()
        {
            // A takeover the host's world holds is put back afterwards.
            bool wasOpen = ShipSystemsServices.IsExternalMonitorTakeoverActive;
            ShipSystemsServices.EndExternalMonitorTakeover();
            Assert.True(ShipSystemsServices.BeginExternalMonitorTakeover());
            Assert.True(ShipSystemsServices.IsExternalMonitorTakeoverActive);
            Assert.False(ShipSystemsServices.BeginExternalMonitorTakeover());
            ShipSystemsServices.EndExternalMonitorTakeover();
            Assert.False(ShipSystemsServices.IsExternalMonitorTakeoverActive);
            if (wasOpen)
            {
                ShipSystemsServices.BeginExternalMonitorTakeover();
            }
        }
    }
}
