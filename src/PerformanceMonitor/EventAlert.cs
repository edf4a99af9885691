using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;

namespace PerformanceMonitor
{
    public static class EventAlert
    {
        /// <summary>
        /// One row per event the query selects: Id, ProcessId, ThreadId and TimeCreated, in that order.
        /// </summary>
        public static List<Dictionary<string, string>> GetEventAlert(string logName, string query)
        {
            List<Dictionary<string, string>> data = new List<Dictionary<string, string>>();
            EventLogReader reader = EventViewer.EventQuery.getEvent(logName, query);
            for (EventRecord record = reader.ReadEvent(); record != null; record = reader.ReadEvent())
            {
                Dictionary<string, string> properties = new Dictionary<string, string>();
                properties.Add("Id", record.Id.ToString());
                properties.Add("ProcessId", record.ProcessId.ToString());
                properties.Add("ThreadId", record.ThreadId.ToString());
                properties.Add("TimeCreated", record.TimeCreated.ToString());
                data.Add(properties);
            }
            return data;
        }
    }
}
