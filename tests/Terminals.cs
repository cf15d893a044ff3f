/*
 * Builds a terminal as the kiosk program does: settings, PosTerminal over a driver, and the
 * search manager that opens it on a port (the stand-ins' terminal is on port 1).
 */
using DeviceManager.Pos;
using Interfaces.PosTerminal;
using PosTerminal;
using SettingsConfig;
using Stubs;

namespace Tests
{
    internal static class Terminals
    {
        public static SettingsManager Settings(bool usePos = true)
        {
            var settingsManager = new SettingsManager();
            settingsManager.Settings.DeviceSettings.UsePosTerminal = usePos;
            settingsManager.Settings.DeviceSettings.WaitOperationTimeoutSeconds = 10;
            return settingsManager;
        }

        public static ComDeviceSearchManager<IPosTerminal> SearchManager(SettingsManager settings, IPosDevice driver, byte port = 1)
        {
            return new ComDeviceSearchManager<IPosTerminal>(new PosTerminal.PosTerminal(settings, driver), t => t.Open(port));
        }

        public static PosPaymentManager Payments(IPosDevice driver, byte port = 1, bool usePos = true)
        {
            var settings = Settings(usePos);
            return new PosPaymentManager(new EventLog(), settings, SearchManager(settings, driver, port));
        }
    }
}
