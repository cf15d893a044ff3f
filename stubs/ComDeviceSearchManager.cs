/*
 * Stand-in for the kiosk program's COM-port search manager, which it hands each device manager:
 * it holds the device and opens it on the port the kiosk configured, through the open call it is
 * given. Busy means a POS terminal that is in the middle of an operation.
 */
using System;
using Interfaces.Device;
using Interfaces.PosTerminal;

namespace Stubs
{
    public class ComDeviceSearchManager<TDevice> : IComDeviceSearchManager<TDevice> where TDevice : IDevice
    {
        private readonly Func<TDevice, bool> _open;

        public ComDeviceSearchManager(TDevice device, Func<TDevice, bool> open)
        {
            Device = device;
            _open = open;
        }

        public TDevice Device { get; }

        public bool IsBusy => Device is IPosTerminal terminal && terminal.IsBusy;

        public bool Open()
        {
            return _open(Device);
        }

        public void Close()
        {
            Device.Close();
        }
    }
}
