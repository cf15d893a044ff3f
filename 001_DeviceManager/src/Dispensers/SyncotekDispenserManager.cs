/*
 * Manages a card dispenser that can move a card past a barcode reader or out to the client.
 * ReadCardBarcode moves the card to the read section, waits for a new status, scans the barcode
 * and stores it in the current service item under the name given in its action variable. On any
 * failure the card is retained. Device status is read as bit flags through HasStatus.
 */
using System;
using System.Threading;
using BarcodeReader;
using Interfaces;
using Interfaces.ClientService;
using Interfaces.ClientService.Models;
using Interfaces.Device;
using Interfaces.Device.Dispenser;
using Interfaces.Device.Dispenser.Syncotek;
using DeviceManager.Pos;
using Garvifen.BusinessObjects;
using Garvifen.BusinessObjects.Enums;

namespace DeviceManager.Dispensers
{
    public class SyncotekDispenserManager : DeviceManagerBase<ISyncotekDispenser>, IDispenserManager
    {
        private readonly IMindeoBarcodeReader _barcodeReader;
        private readonly IDeviceSearchManager<ISyncotekDispenser> _deviceManager;
        private readonly IClientServiceManager _clientServiceManager;

        public static DispenserType DispenserType => DispenserType.SyncotekDispenser;

        public SyncotekDispenserManager(IDeviceSearchManager<ISyncotekDispenser> deviceManager, IMindeoBarcodeReader barcodeReader, IClientServiceManager clientServiceManager) : base(deviceManager)
        {
            _deviceManager = deviceManager;
            _barcodeReader = barcodeReader;
            _clientServiceManager = clientServiceManager;
            _deviceManager.Device.StatusChanged += (sender, e) => _newStatusOccured.Set();
        }

        public void Dispose()
        {
            // Closes through the search manager rather than the device.
            _deviceManager.Close();
        }

        private readonly ManualResetEvent _newStatusOccured = new ManualResetEvent(false);
        public bool ReadCardBarcode()
        {
            // No card is available to read, so the device is not touched.
            if (HasStatus(SyncotekDispenserStatus.NoCardInReleasingPositionOrExitSensorHadBrokenForLongerThan4Seconds))
                return false;
            if (!SendCommand(() => _deviceManager.Device.MoveCardToReadSection(), out _))
                return false;
            _newStatusOccured.Reset();
            // Waits at most three seconds for _newStatusOccured to be signalled, and a timeout
            // goes straight to retaining the card.
            if (_newStatusOccured.WaitOne(TimeSpan.FromSeconds(3)))
            {
                if (HasStatus(SyncotekDispenserStatus.Released))
                {
                    // работаем алгоритм чтения штриходов из устройства
                    var barcode = _barcodeReader.Scan();

                    var readVariableName = GetReadVariableName();
                    // без штриходов действовать не можем, выбрасываем карту
                    if (!String.IsNullOrEmpty(barcode) && !String.IsNullOrEmpty(readVariableName))
                    {
                        // кладем в контекст под имя и считываем в сбор данных
                        _clientServiceManager.CurrentItem[readVariableName, VariableType.String] = barcode; // кладем в контекст шаблона
                        return true;
                    }
                }
                // no additional processing for now
            }
            // ошибка, выбрасываем карту в случае успешного скана 
            // или просто возвращаем карту обратно если ничего не сканировали
            SendCommand(() => _deviceManager.Device.Retain(), out _);
            return false;
        }

        public bool Release()
        {
            // False when the port cannot be opened or the move command fails.
            return SendCommand(() => _deviceManager.Device.MoveCardToClientSection(), out _);
        }

        public bool Filled => _deviceManager.Device.Filled;

        public bool ReleaseRequired => HasStatus(SyncotekDispenserStatus.Released);

        /// <summary>
        /// True when the action variable contains read anywhere, as in read[cardNo].
        /// </summary>
        public bool ReadCardBarcodeRequired => _clientServiceManager.CurrentItem.HasNotNullVariable("action") && _clientServiceManager.CurrentItem["action"].ToString().Contains("read");

        public void Retain()
        {
            SendCommand(() => _deviceManager.Device.Retain(), out _);
        }

        private string GetReadVariableName()
        {
            if (!_clientServiceManager.CurrentItem.HasNotNullVariable("action")) return String.Empty;
            var strValue = _clientServiceManager.CurrentItem["action"].ToString();
            if (!strValue.Contains("read")) return String.Empty;
            // For the action read[cardNo], start is 5 and end is 11, which gives cardNo. Without a
            // bracket, start becomes 0 and the name is empty, and read[] also gives an empty name.
            var readNameStart = strValue.IndexOf('[') + 1;
            var readNameEnd = strValue.IndexOf(']');
            if (!(readNameStart > 0 && readNameEnd > 0)) return String.Empty;
            var value = strValue.Substring(readNameStart, readNameEnd - readNameStart);
            return !String.IsNullOrEmpty(value) ? value : String.Empty;
        }

        private bool HasStatus(SyncotekDispenserStatus status)
        {
            // True only when every bit of status is set in CurrentStatus; any other bits that are
            // set do not matter.
            return (_deviceManager.Device.CurrentStatus & status) == status;
        }
    }
}
