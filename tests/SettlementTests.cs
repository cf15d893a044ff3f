/*
 * Settlement through PosSettlementManager on the Ingenico stand-in and the in-memory event log:
 * on demand, and the branches by which Initialize plans the automatic settlement.
 */
using System;
using System.Threading;
using DeviceManager.Pos;
using Interfaces.DB;
using Interfaces.Event;
using PosTerminal;
using SettingsConfig;
using Stubs;
using Xunit;

namespace Tests
{
    public class SettlementTests
    {
        /// <summary>
        /// Port 1 is the one the terminal opens on; port 2 leaves it unreachable.
        /// </summary>
        private static PosSettlementManager Manager(EventLog log, SettingsManager settings, byte port = 1)
        {
            return new PosSettlementManager(log, settings, Terminals.SearchManager(settings, new PosIngenico(), port));
        }

        /// <summary>
        /// The 60-minute period is what the Initialize tests compare against the age of the last
        /// successful settlement.
        /// </summary>
        private static SettingsManager AutoSettlement(bool usePos = true, bool enabled = true)
        {
            var settings = Terminals.Settings(usePos);
            settings.Settings.DeviceSettings.EnableAutoSettlement = enabled;
            settings.Settings.DeviceSettings.AutoSettlementPeriodMinutes = 60;
            return settings;
        }

        private static EventLogEntry LastSuccess(EventLog log)
        {
            return log.GetLastEvent(EventSource.PosTerminal, EventCode.PosSettlementSuccess);
        }

        /// <summary>
        /// Port 1 is expected to succeed, logging PosSettlementSuccess with "Ok" as its data; port
        /// 2 is expected to fail, logging PosSettlementFailed with null data. In both cases the
        /// returned message must equal the logged data.
        /// </summary>
        [Theory]
        [InlineData(1, EventCode.PosSettlementSuccess, "Ok")]
        [InlineData(2, EventCode.PosSettlementFailed, null)]
        public void SettlementOnDemandLogsItsOutcome(byte port, EventCode code, string message)
        {
            var log = new EventLog();
            using (var manager = Manager(log, Terminals.Settings(), port))
            {
                Assert.Equal(message, manager.Settlement().Message);
                Assert.Equal(message, log.GetLastEvent(EventSource.PosTerminal, code).BinData);
            }
        }

        [Fact]
        public void InitializeOnAnEmptyLogRecordsAnInitialSettlementWithoutTheTerminal()
        {
            var log = new EventLog();
            var settings = AutoSettlement();
            var searchManager = Terminals.SearchManager(settings, new PosIngenico());
            using (var manager = new PosSettlementManager(log, settings, searchManager))
            {
                // With no earlier success in the log, Initialize is expected to log a success
                // whose data starts with "initial settlement", without ever opening the device.
                Assert.True(manager.Initialize());
                Assert.StartsWith("initial settlement", LastSuccess(log).BinData);
                Assert.False(searchManager.Device.IsInitialized);
            }
        }

        /// <summary>
        /// With a 60-minute period, a last success 120 minutes ago is overdue, so Initialize
        /// settles at once and its newer entry becomes the latest. At 10 minutes the settlement is
        /// 50 minutes away and the original entry stays the latest.
        /// </summary>
        [Theory]
        [InlineData(120, true)]
        [InlineData(10, false)]
        public void InitializeSettlesOnlyOnceThePeriodHasPassed(int minutesAgo, bool settlesNow)
        {
            var last = new EventLogEntry(EventSource.PosTerminal, EventCode.PosSettlementSuccess, "Ok", DateTime.UtcNow.AddMinutes(-minutesAgo));
            var log = new EventLog(last);
            using (var manager = Manager(log, AutoSettlement()))
            {
                Assert.True(manager.Initialize());
                Assert.Equal(settlesNow, LastSuccess(log) != last);
            }
        }

        [Fact]
        public void UninitializeCancelsThePlannedSettlement()
        {
            var last = new EventLogEntry(EventSource.PosTerminal, EventCode.PosSettlementSuccess, "Ok", DateTime.UtcNow.AddSeconds(-1));
            var log = new EventLog(last);
            var settings = AutoSettlement();
            // 2/60.0 minutes is 2 s. The last success was 1 s ago, so a settlement falls due about
            // 1 s after Initialize. The 2 s sleep after Uninitialize passes that point, and
            // Assert.Same confirms that no newer success was logged.
            settings.Settings.DeviceSettings.AutoSettlementPeriodMinutes = 2 / 60.0;
            using (var manager = Manager(log, settings))
            {
                Assert.True(manager.Initialize());
                manager.Uninitialize();
                Thread.Sleep(2000);
                Assert.Same(last, LastSuccess(log));
            }
        }

        /// <summary>
        /// Turning either switch off should make Initialize return false and leave the log without
        /// a success entry.
        /// </summary>
        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void InitializeIsRefusedWhenThePosOrAutoSettlementIsOff(bool usePos, bool enabled)
        {
            var log = new EventLog();
            using (var manager = Manager(log, AutoSettlement(usePos, enabled)))
            {
                Assert.False(manager.Initialize());
                Assert.Null(LastSuccess(log));
            }
        }
    }
}
