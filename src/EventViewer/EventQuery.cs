using System.Diagnostics.Eventing.Reader;

namespace EventViewer
{
    public static class EventQuery
    {
        /// <summary>
        /// A reader over the events of the log that the query selects.
        /// </summary>
        public static EventLogReader getEvent(string logName, string query)
        {
            return new EventLogReader(new EventLogQuery(logName, PathType.LogName, query));
        }
    }
}
