/*
 * Contracts of a device and of the search manager that the kiosk program hands each device
 * manager: the search manager finds the device on its port, opens and closes it.
 */
namespace Interfaces.Device
{
    public interface IDevice
    {
        bool IsInitialized { get; }
        void Close();
    }

    public interface IDeviceSearchManager<TDevice> where TDevice : IDevice
    {
        TDevice Device { get; }
        bool IsBusy { get; }
        bool Open();
        void Close();
    }

    public interface IComDeviceSearchManager<TDevice> : IDeviceSearchManager<TDevice> where TDevice : IDevice
    {
    }

    public enum DeviceType
    {
        Ingenico,
        Verifone
    }
}
