/*
 * Releases a product from the cell named by the service parameter DispenserOpeningCell, and keeps
 * the stock count in the database in step with each release.
 */
using log4net;
using Interfaces;
using Interfaces.DB;
using Interfaces.Device;
using Interfaces.Device.Dispenser;
using DeviceManager.Pos;
using Interfaces.Device.Dispenser.Cell;

namespace DeviceManager.Dispensers
{
    public partial class CellDispenserManager : DeviceManagerBase<ICellDispenser>, IDispenserManager
    {
        private readonly IDBDispenserManager _dbManager;
        private readonly IServiceParametersProvider _serviceParametersProvider;

        public static DispenserType DispenserType => DispenserType.CellDispenser;

        public CellDispenserManager(IDeviceSearchManager<ICellDispenser> deviceManager, IDBDispenserManager dbManager, IServiceParametersProvider serviceParametersProvider) : base(deviceManager)
        {
            _dbManager = dbManager;
            _serviceParametersProvider = serviceParametersProvider;
        }

        public void Dispose()
        {
            DeviceManager.Device.Close();
        }

        public bool Release()
        {
            // Without a configured cell there is nothing to release, and ReleaseRequired reports
            // false for the same reason.
            var cell = _serviceParametersProvider.GetValue<int?>("DispenserOpeningCell");
            if (!cell.HasValue)
                return false;

            var product = _dbManager.GetCellProduct(cell.Value);
            if (product == null)
            {
                Logger.DebugFormat("Товар в ячейке {0} не найден!", cell.Value);
                return false;
            }

            Logger.DebugFormat("Товар ID={0}, количество={1}, в ячейке {2}", product.Id, product.Value, cell.Value);

            // Stock is decreased only after the cell command succeeds, so a failed open or a
            // failed command leaves the count untouched. The port is closed afterwards if this
            // call opened it.
            if (!SendCommand(() => DeviceManager.Device.ReleaseCell(cell.Value), out _))
                return false;

            _dbManager.DecreaseProductValue(product.Id);

            Logger.DebugFormat("Товар ID={0}, выдан из ячейки {1}", product.Id, cell.Value);

            return true;
        }

        /// <summary>
        /// Always reports filled, because product availability is checked per cell in Release
        /// instead.
        /// </summary>
        public bool Filled => true;

        public bool ReleaseRequired => _serviceParametersProvider.GetValue<int?>("DispenserOpeningCell").HasValue;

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
