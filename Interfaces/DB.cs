/*
 * Contracts of the kiosk program's database that the managers use: the stock of the dispenser's
 * cells and the event log, with the models they return.
 */
using System;
using Interfaces.Event;

namespace Interfaces.DB
{
    public interface IDBDispenserManager
    {
        /// <summary>
        /// The product stocked in the cell, or null when the cell holds none.
        /// </summary>
        CellProduct GetCellProduct(int cell);
        void DecreaseProductValue(int id);
    }

    public class CellProduct
    {
        public CellProduct(int id, int value)
        {
            Id = id;
            Value = value;
        }

        public int Id { get; }

        /// <summary>
        /// How many of the product are in stock.
        /// </summary>
        public int Value { get; }
    }

    public interface IDBEventManager
    {
        void AddToEventLog(EventSource source, EventCode code, string binData = null);

        /// <summary>
        /// The latest event of this source and code, or null when there is none.
        /// </summary>
        EventLogEntry GetLastEvent(EventSource source, EventCode code);
    }

    public class EventLogEntry
    {
        public EventLogEntry(EventSource source, EventCode code, string binData, DateTime timeOccured)
        {
            Source = source;
            Code = code;
            BinData = binData;
            TimeOccured = timeOccured;
        }

        public EventSource Source { get; }
        public EventCode Code { get; }
        public string BinData { get; }

        /// <summary>
        /// UTC time of the event.
        /// </summary>
        public DateTime TimeOccured { get; }
    }
}

namespace Interfaces.Event
{
    public enum EventSource
    {
        PosTerminal
    }

    public enum EventCode
    {
        PosTerminalNotReady,
        PosSettlementSuccess,
        PosSettlementFailed
    }
}
