/*
 * The kiosk program's settings as the managers read them; the caller sets them.
 */
namespace SettingsConfig
{
    public class SettingsManager
    {
        public Settings Settings { get; } = new Settings();
    }

    public class Settings
    {
        public DeviceSettings DeviceSettings { get; } = new DeviceSettings();
    }

    public class DeviceSettings
    {
        public bool UsePosTerminal { get; set; }
        public bool EnablePosLogs { get; set; }
        public bool EnableAutoSettlement { get; set; }
        public double AutoSettlementPeriodMinutes { get; set; }
        public int WaitOperationTimeoutSeconds { get; set; }
        public double PosCommandDelaySeconds { get; set; }
    }
}
