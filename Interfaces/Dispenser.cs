/*
 * Contracts of the dispensers: the manager that the kiosk program drives, and the three devices
 * behind it. A Syncotek device reports its state as bit flags and raises StatusChanged whenever
 * that state changes.
 */
using System;

namespace Interfaces.Device.Dispenser
{
    public interface IDispenserManager : IDisposable
    {
        bool Filled { get; }
        bool ReleaseRequired { get; }
        bool ReadCardBarcodeRequired { get; }
        void Retain();
        bool ReadCardBarcode();
        bool Release();
    }

    public enum DispenserType
    {
        Dummy,
        CVDDispenser,
        CellDispenser,
        SyncotekDispenser
    }
}

namespace Interfaces.Device.Dispenser.CVD
{
    public interface ICVDDispenser : IDevice
    {
        bool Filled { get; }
        bool Release();
    }
}

namespace Interfaces.Device.Dispenser.Cell
{
    public interface ICellDispenser : IDevice
    {
        bool ReleaseCell(int cell);
    }
}

namespace Interfaces.Device.Dispenser.Syncotek
{
    public interface ISyncotekDispenser : IDevice
    {
        bool Filled { get; }
        SyncotekDispenserStatus CurrentStatus { get; }
        event EventHandler StatusChanged;
        bool MoveCardToReadSection();
        bool MoveCardToClientSection();
        bool Retain();
    }

    [Flags]
    public enum SyncotekDispenserStatus
    {
        Released = 1,
        NoCardInReleasingPositionOrExitSensorHadBrokenForLongerThan4Seconds = 2
    }
}
