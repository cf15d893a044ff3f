/*
 * Wraps a card dispenser behind the common dispenser interface. Release sends the device's release
 * command through SendCommand and leaves open a port it opened, Filled comes straight from the
 * device, and release is required only when the service parameter ServiceIdentity equals
 * CardDispenser.
 */
using Interfaces;
using Interfaces.Device;
using Interfaces.Device.Dispenser;
using DeviceManager.Pos;
using Interfaces.Device.Dispenser.CVD;

namespace DeviceManager.Dispensers
{
    public partial class CVDDispenserManager : DeviceManagerBase<ICVDDispenser>, IDispenserManager
    {
        private readonly IServiceParametersProvider _serviceParametersProvider;
        private readonly IDeviceSearchManager<ICVDDispenser> _deviceManager;

        public static DispenserType DispenserType => DispenserType.CVDDispenser;

        public CVDDispenserManager(IDeviceSearchManager<ICVDDispenser> deviceManager, IServiceParametersProvider serviceParametersProvider) : base(deviceManager)
        {
            _deviceManager = deviceManager;
            _serviceParametersProvider = serviceParametersProvider;
        }

        public void Dispose()
        {
            // Closes the device itself rather than going through the search manager.
            _deviceManager.Device.Close();
        }

        public bool Release()
        {
            return SendCommand(() => _deviceManager.Device.Release(), out _, closePort: false);
        }

        public bool Filled => _deviceManager.Device.Filled;

        public bool ReleaseRequired => _serviceParametersProvider.GetValue<string>("ServiceIdentity") == "CardDispenser";

        public bool ReadCardBarcodeRequired => false;

        /// <summary>
        /// The device has no retain command and no barcode reader, so these do nothing.
        /// </summary>
        public void Retain()
        {
        }

        public bool ReadCardBarcode() => false;

    }
}
