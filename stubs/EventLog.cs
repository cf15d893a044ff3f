/*
 * Stand-in for the kiosk program's event log (its database), kept in memory: each event is
 * recorded with its source, code, data and UTC time, and it can start with the events the kiosk
 * logged before.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Interfaces.DB;
using Interfaces.Event;

namespace Stubs
{
    public class EventLog : IDBEventManager
    {
        private readonly List<EventLogEntry> _entries;

        public EventLog(params EventLogEntry[] earlierEntries)
        {
            _entries = earlierEntries.ToList();
        }

        public void AddToEventLog(EventSource source, EventCode code, string binData = null)
        {
            lock (_entries)
            {
                _entries.Add(new EventLogEntry(source, code, binData, DateTime.UtcNow));
            }
        }

        public EventLogEntry GetLastEvent(EventSource source, EventCode code)
        {
            lock (_entries)
            {
                return _entries.Where(e => e.Source == source && e.Code == code).OrderBy(e => e.TimeOccured).LastOrDefault();
            }
        }
    }
}
