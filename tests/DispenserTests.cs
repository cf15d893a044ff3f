/*
 * The four dispenser managers on the device stand-ins, with the services the kiosk hands them.
 */
using DeviceManager.Dispensers;
using Garvifen.BusinessObjects.Enums;
using Interfaces.Device.Dispenser.CVD;
using Interfaces.Device.Dispenser.Cell;
using Interfaces.Device.Dispenser.Syncotek;
using Stubs;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Every test builds a manager over a device object and a search manager whose open step calls
    /// that device's Open, and disposes the manager with using.
    /// </summary>
    public class DispenserTests
    {
        [Fact]
        public void CvdReleasesACardForTheCardDispenserServiceAndKeepsThePortOpen()
        {
            var device = new CVDDispenser(1);
            // The initializer calls the indexer setter; without this entry GetValue would return
            // default, leaving the service identity null.
            var parameters = new ServiceParameters { ["ServiceIdentity"] = "CardDispenser" };
            using (var manager = new CVDDispenserManager(new ComDeviceSearchManager<ICVDDispenser>(device, d => device.Open()), parameters))
            {
                Assert.True(manager.ReleaseRequired);
                Assert.True(manager.Release());
                // The device is expected to still be initialized after Release, which is how the
                // test sees that the port stays open.
                Assert.True(device.IsInitialized);
                Assert.False(manager.Filled);
            }
        }

        /// <summary>
        /// The cell is stored even when it is null, so the null case gives the manager a parameter
        /// that is present but empty rather than missing.
        /// </summary>
        private static CellDispenserManager CellManager(CellStock stock, int? cell)
        {
            var device = new CellDispenser(4);
            var parameters = new ServiceParameters { ["DispenserOpeningCell"] = cell };
            return new CellDispenserManager(new ComDeviceSearchManager<ICellDispenser>(device, d => device.Open()), stock, parameters);
        }

        [Fact]
        public void CellReleaseLowersTheStockOfTheCellsProduct()
        {
            var stock = new CellStock();
            // Cell 3 holds product 7 with a count of 2, so after one release the test expects
            // GetCellProduct(3).Value to be 1.
            stock.Stock(3, 7, 2);
            using (var manager = CellManager(stock, 3))
            {
                Assert.True(manager.ReleaseRequired);
                Assert.True(manager.Release());
                Assert.Equal(1, stock.GetCellProduct(3).Value);
            }
        }

        /// <summary>
        /// With null there is no opening cell. Cell 2 has no stocked product, so GetCellProduct
        /// returns null. Cell 5 is stocked with product 8, so the failure there has to come from
        /// the device side.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData(2)]
        [InlineData(5)]
        public void CellReleaseFailsWithoutACellAProductOrACellCommandAndKeepsTheStock(int? cell)
        {
            var stock = new CellStock();
            stock.Stock(5, 8, 2);
            using (var manager = CellManager(stock, cell))
            {
                Assert.False(manager.Release());
                // The count of product 8 is checked in every case, even for cell 5 where the
                // product is known, so a failed release must not call DecreaseProductValue.
                Assert.Equal(2, stock.GetCellProduct(5).Value);
            }
        }

        private static SyncotekDispenserManager SyncotekManager(SyncotekDispenser device, ClientServiceManager client, string action, params string[] barcodes)
        {
            // The action is set as a string variable on the client's current item before the
            // manager is built; the barcode reader is given the barcodes that later reads return
            // in order.
            client.CurrentItem["action", VariableType.String] = action;
            var searchManager = new ComDeviceSearchManager<ISyncotekDispenser>(device, d => device.Open());
            return new SyncotekDispenserManager(searchManager, new MindeoBarcodeReader(barcodes), client);
        }

        [Fact]
        public void SyncotekStoresTheCardBarcodeUnderTheActionsNameThenReleasesOrRetainsTheCard()
        {
            var device = new SyncotekDispenser(2);
            var client = new ClientServiceManager();
            // The bracketed part of "read[cardNo]" names the item variable that the read barcode
            // is stored under, as the assertion on CurrentItem["cardNo"] shows.
            using (var manager = SyncotekManager(device, client, "read[cardNo]", "4820000000017", "4820000000024"))
            {
                Assert.True(manager.ReadCardBarcodeRequired);
                Assert.True(manager.ReadCardBarcode());
                Assert.Equal("4820000000017", client.CurrentItem["cardNo"]);
                Assert.True(manager.ReleaseRequired);
                Assert.True(manager.Release());
                Assert.Equal(1, device.CardsGiven);

                // The second read takes the second barcode; retaining that card adds to
                // CardsRetained and leaves ReleaseRequired false, so no card is waiting to be
                // given.
                Assert.True(manager.ReadCardBarcode());
                manager.Retain();
                Assert.Equal(1, device.CardsRetained);
                Assert.False(manager.ReleaseRequired);
            }
        }

        /// <summary>
        /// The cases are, in order: an empty device, an empty barcode, an action without a
        /// bracketed name, a card move of 3500 ms instead of 200, and no action. Only the empty
        /// device expects nothing retained, because there is no card to take back.
        /// </summary>
        [Theory]
        [InlineData(0, "4820000000017", "read[cardNo]", 200, 0)]
        [InlineData(1, "", "read[cardNo]", 200, 1)]
        [InlineData(1, "4820000000017", "read", 200, 1)]
        [InlineData(1, "4820000000017", "read[cardNo]", 3500, 1)]
        [InlineData(1, "4820000000017", null, 200, 1)]
        public void SyncotekRetainsACardItCannotRead(int cards, string barcode, string action, int moveMilliseconds, int retained)
        {
            var device = new SyncotekDispenser(cards, moveMilliseconds);
            var client = new ClientServiceManager();
            using (var manager = SyncotekManager(device, client, action, barcode))
            {
                // ReadCardBarcodeRequired follows only whether an action was set, so with a null
                // action it is false, yet the read is still called and must fail.
                Assert.Equal(action != null, manager.ReadCardBarcodeRequired);
                Assert.False(manager.ReadCardBarcode());
                Assert.Equal(retained, device.CardsRetained);
                // A failed read must leave no cardNo variable, and the Release after it must also
                // fail without giving a card.
                Assert.False(client.CurrentItem.HasVariable("cardNo"));
                Assert.False(manager.Release());
                Assert.Equal(0, device.CardsGiven);
            }
        }

        [Fact]
        public void DummyDispenserIsEmptyAndDoesNothing()
        {
            using (var manager = new DummyDispenserManager())
            {
                // Every flag and every operation of the dummy manager is expected to return false.
                Assert.False(manager.Filled || manager.ReleaseRequired || manager.ReadCardBarcodeRequired);
                Assert.False(manager.Release() || manager.ReadCardBarcode());
            }
        }
    }
}
