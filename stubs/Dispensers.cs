/*
 * Stand-ins for the dispenser devices and the barcode scanner, which are hardware. Each device
 * opens and closes like a device on a serial port, holds its cards or cells, and answers its
 * commands from that state: a command to a closed port fails. The Syncotek dispenser moves a card
 * to its read section in moveMilliseconds and raises StatusChanged whenever its status changes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BarcodeReader;
using Interfaces.Device;
using Interfaces.Device.Dispenser.CVD;
using Interfaces.Device.Dispenser.Cell;
using Interfaces.Device.Dispenser.Syncotek;

namespace Stubs
{
    public abstract class PortDevice : IDevice
    {
        public bool IsInitialized { get; private set; }

        public bool Open()
        {
            IsInitialized = true;
            return true;
        }

        public void Close()
        {
            IsInitialized = false;
        }
    }

    public class CVDDispenser : PortDevice, ICVDDispenser
    {
        private int _cards;

        public CVDDispenser(int cards)
        {
            _cards = cards;
        }

        public bool Filled => _cards > 0;

        public bool Release()
        {
            if (!IsInitialized || _cards == 0) return false;
            _cards--;
            return true;
        }
    }

    public class CellDispenser : PortDevice, ICellDispenser
    {
        private readonly int _cellCount;

        /// <summary>
        /// A dispenser with cells numbered from 1 to cellCount.
        /// </summary>
        public CellDispenser(int cellCount)
        {
            _cellCount = cellCount;
        }

        public bool ReleaseCell(int cell)
        {
            return IsInitialized && cell >= 1 && cell <= _cellCount;
        }
    }

    public class SyncotekDispenser : PortDevice, ISyncotekDispenser
    {
        private readonly object _locker = new object();
        private readonly int _moveMilliseconds;
        private int _cards;
        private bool _cardOut;
        private bool _released;

        public SyncotekDispenser(int cards, int moveMilliseconds = 200)
        {
            _cards = cards;
            _moveMilliseconds = moveMilliseconds;
        }

        public event EventHandler StatusChanged;

        public int CardsGiven { get; private set; }
        public int CardsRetained { get; private set; }

        public bool Filled => _cards > 0;

        public SyncotekDispenserStatus CurrentStatus
        {
            get
            {
                lock (_locker)
                {
                    return (_released ? SyncotekDispenserStatus.Released : 0) |
                           (_cards == 0 ? SyncotekDispenserStatus.NoCardInReleasingPositionOrExitSensorHadBrokenForLongerThan4Seconds : 0);
                }
            }
        }

        public bool MoveCardToReadSection()
        {
            lock (_locker)
            {
                if (!IsInitialized || _cards == 0 || _cardOut) return false;
                _cards--;
                _cardOut = true;
            }
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Thread.Sleep(_moveMilliseconds);
                lock (_locker)
                {
                    // A card that was retained on the way does not arrive.
                    if (!_cardOut) return;
                    _released = true;
                }
                StatusChanged?.Invoke(this, EventArgs.Empty);
            });
            return true;
        }

        public bool MoveCardToClientSection()
        {
            return TakeCardOut(true);
        }

        public bool Retain()
        {
            return TakeCardOut(false);
        }

        /// <summary>
        /// Gives a released card to the client, or takes any card in the channel into the retain
        /// bin, and reports the new status.
        /// </summary>
        private bool TakeCardOut(bool toClient)
        {
            lock (_locker)
            {
                if (!IsInitialized || !(toClient ? _released : _cardOut)) return false;
                if (toClient) CardsGiven++;
                else CardsRetained++;
                _cardOut = _released = false;
            }
            StatusChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }
    }

    public class MindeoBarcodeReader : IMindeoBarcodeReader
    {
        private readonly Queue<string> _barcodes;

        /// <summary>
        /// A scanner that reads these barcodes, one a scan.
        /// </summary>
        public MindeoBarcodeReader(params string[] barcodes)
        {
            _barcodes = new Queue<string>(barcodes);
        }

        public string Scan()
        {
            return _barcodes.Count > 0 ? _barcodes.Dequeue() : string.Empty;
        }
    }
}
