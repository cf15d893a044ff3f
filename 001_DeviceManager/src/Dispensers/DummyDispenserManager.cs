/*
 * Dispenser manager with no device: it reports empty, never asks for release or barcode reading,
 * and each operation returns false or does nothing.
 */
using Interfaces.Device.Dispenser;

namespace DeviceManager.Dispensers
{
    public class DummyDispenserManager: IDispenserManager
    {
        public static DispenserType DispenserType => DispenserType.Dummy;

        public bool Filled => false;

        public bool ReleaseRequired => false;

        public bool ReadCardBarcodeRequired => false;
        public void Retain()
        {

        }

        public bool ReadCardBarcode() => false;

        public bool Release() => false;

        public void Dispose()
        {

        }
    }
}
