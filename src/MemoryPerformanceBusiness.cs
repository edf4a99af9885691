/*
 * Detects memory pressure from the performance-log operational event log and reports the machine's
 * maximum memory capacity. GetEventId first finds event ID 1003 start entries of the data
 * collector set named by AlertMemoryName and turns their process ids into an XPath filter.
 * GetEventAlertsMemory uses that filter to fetch yesterday's event ID 2031 entries.
 * GetAlertsMemory turns those entries into two flags: one for five or more events, and one for a
 * long run of closely spaced events. GetMaxMemory separately parses command output for the
 * capacity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using PerformanceMonitor;

namespace Business
{
    public static class MemoryPerformanceBusiness
    {     
        /// <summary>
        /// Milliseconds elapsed since local midnight, computed on each read.
        /// </summary>
        public static string TimeFromPresentDay =>
            (DateTime.Now.Hour * 60 * 60 * 1000 + DateTime.Now.Minute * 60 * 1000 + DateTime.Now.Second * 1000 + DateTime.Now.Millisecond).ToString();

        /// <summary>
        /// Milliseconds since yesterday's midnight: a full day plus the time since today's
        /// midnight. At 01:00:00.000 this gives 86,400,000 + 3,600,000 = 90,000,000.
        /// </summary>
        public static string TimeFromYesterDay00h =>
            (24 * 60 * 60 * 1000 + DateTime.Now.Hour * 60 * 60 * 1000 + DateTime.Now.Minute * 60 * 1000 +
             DateTime.Now.Second * 1000 + DateTime.Now.Millisecond).ToString();

        /// <summary>
        /// Gives the same value as TimeFromPresentDay. In the query it is the smallest event age,
        /// which marks today's midnight.
        /// </summary>
        public static string TimeFromYesterDay24h =>
            (DateTime.Now.Hour * 60 * 60 * 1000 + DateTime.Now.Minute * 60 * 1000 +
             DateTime.Now.Second * 1000 + DateTime.Now.Millisecond).ToString();

        public const string TimeFromLast24Hours = "86400000";//in miliseconds
        public const string AlertMemoryName = "LSC Memory";
        /// <summary>
        /// The largest gap in seconds between two events that still counts as one continuous run in
        /// GetAlertsMemory.
        /// </summary>
        public const int SampleIntervalAlert=15;

        public const int MinutesWarning = 180;
        public static List<System.Collections.Generic.Dictionary<string, string>> GetEventAlertsMemory()
        {
            List<Dictionary<string, string>> data = new List<Dictionary<string, string>>();
            Dictionary<string, string> properties = new Dictionary<string, string>();

            try
            {
                PerformanceMonitor.Alerts alertUtil = new Alerts();

                // timediff(@SystemTime) is an event's age in milliseconds, so the window keeps
                // events between yesterday's midnight and today's midnight; at 01:00, ages from
                // 3,600,000 to 90,000,000 qualify. The comparison signs are XML-escaped because
                // the XPath sits inside XML. The process-id filter from GetEventId is placed
                // inside Execution[...].
                data = EventAlert.GetEventAlert(
                        "Microsoft-Windows-Diagnosis-Pla/Operational",
                        String.Format(@"<QueryList>
						  <Query Id=""0"" Path=""{0}"">
                            <Select Path=""{0}"">
	                            *[System[ 
                                 TimeCreated[timediff(@SystemTime) &lt;= {2} and timediff(@SystemTime) &gt;= {3}] and EventID=2031 and Execution[{1}]]]
                            </Select>
						  </Query></QueryList>",  "Microsoft-Windows-Diagnosis-Pla/Operational", GetEventId(AlertMemoryName), TimeFromYesterDay00h, TimeFromYesterDay24h));


                
                return data;
            }
            catch (Exception ex)
            {
                properties.Add("ERRO", ex.Message + " - " + ex.StackTrace);
                data.Add(properties);
                return data;
            }
        }
        private static String GetEventId(string NameAlert)
        {
            Dictionary<string, string> properties = new Dictionary<string, string>();
            properties.Add("Properties[0]", NameAlert);
            //daqui pegamos os id do events com nome do alert

            string filter = "";
            int count = 0;
            try
            {
                List<Dictionary<string, string>> startEvents = new List<Dictionary<string, string>>();
                startEvents = EventAlert.GetEventAlert(
                    "Microsoft-Windows-Diagnosis-Pla/Operational",
                    String.Format(@"<QueryList>
						  <Query Id=""0"" Path=""{0}"">
                            <Select Path=""{0}"">
	                            *[System[ 
                                 EventID=1003] and UserData/DataCollectorSetStart/Name='{1}']
                            </Select>
						  </Query></QueryList>",
                        "Microsoft-Windows-Diagnosis-Pla/Operational", AlertMemoryName, TimeFromYesterDay00h,
                        TimeFromYesterDay24h));

                // With no start events the filter becomes @ProcessID=0, so Execution[...] in the
                // caller's query is never empty.
                if (startEvents.Count == 0) filter = "@ProcessID=0";
                foreach (Dictionary<string, string> item in startEvents)
                {
                    // The check runs before adding, so at most 21 process ids are joined, one for
                    // each count from 0 to 20.
                    if (count > 20) break;
                    filter += (filter.Length > 0 ? " or " : "") + "@ProcessID=" + item.ElementAt(1).Value;
                    count++;
                }
                return filter;
            }
            catch (Exception)
            {
                // On failure the error is passed on, so the caller reports it as its ERRO row.
                throw;
            }
            finally
            {}
        }
        /// <summary>
        /// Returns one row with two flags. AlertMemory5x is true when yesterday had five or more
        /// matching events. AlertMemoryInterval comes from the longest run of events, each no more
        /// than SampleIntervalAlert seconds after the previous one.
        /// </summary>
        public static List<System.Collections.Generic.Dictionary<string, string>> GetAlertsMemory()
        {
            List<Dictionary<string, string>> data = new List<Dictionary<string, string>>();
            Dictionary<string, string> properties = new Dictionary<string, string>();

            try
            {
                var dataEvents = GetEventAlertsMemory();

                properties.Add("AlertMemory5x", dataEvents.Count >= 5 ? "true" : "False");
                DateTime lastEventDate = DateTime.MinValue;
                TimeSpan spanTime;
                // recurrent counts gaps in the current run, and mostRecurrent holds the largest
                // completed run. For events at 0, 10, 20 and 40 seconds: the first gap, measured
                // from DateTime.MinValue, resets the count; the events at 10 and 20 raise
                // recurrent to 2; the 20-second gap stores 2 and resets; so mostRecurrent ends at
                // 2.
                int recurrent = 0;
                int mostRecurrent=0;
                foreach (Dictionary<string, string> item in dataEvents)
                {
                    // Field 3 of each event is taken as its timestamp; the gap is measured against
                    // the previous event, so the first event starts a run without counting as a gap.
                    spanTime = Convert.ToDateTime(item.ElementAt(3).Value) - lastEventDate;
                    if (spanTime.TotalSeconds <= SampleIntervalAlert)
                    {
                        recurrent++;
                    }
                    else
                    {
                        if (recurrent>mostRecurrent)
                        {
                            mostRecurrent = recurrent;
                        }                        
                        recurrent = 0;
                    }
                    lastEventDate = Convert.ToDateTime(item.ElementAt(3).Value);
                }
                // A run that lasts to the last event is never closed inside the loop, so it is
                // compared here.
                if (recurrent > mostRecurrent) mostRecurrent = recurrent;
                properties.Add("AlertMemoryInterval", mostRecurrent >= 12 ? "true" : "false");//12 intervals of 15 seconds are 3 minutes
                data.Add(properties);
                return data;
            }
            catch (Exception ex)
            {
                properties.Add("ERRO", ex.Message + " - " + ex.StackTrace);
                data.Add(properties);
                return data;
            }
        }

        public static List<Dictionary<string, string>> GetMaxMemory()
        {
            List<Dictionary<string, string>> data = new List<Dictionary<string, string>>();
            Dictionary<string, string> properties = new Dictionary<string, string>();
            try
            {
                // The RunCmd3 output is read as name:value lines. Splitting on both \r and \n
                // leaves empty entries for CRLF line endings, and the length check skips them.
                string resultCmd = InitialValuesBusiness.RunCmd3();
                char[] splitter = new char[] { '\n', '\r' };
                char[] splitter2 = new char[] { ':' };
                var listvalues = resultCmd.Split(splitter);
                string[] mem = null;
                long memValue;
                foreach (var item in listvalues)
                {
                    // The line is split at the first colon only, so a value that contains colons
                    // stays whole in mem[1].
                    mem = item.Split(splitter2, 2);
                    if (mem[0].Replace("\r", "").Length > 0)
                    {
                        if (mem[0] == "MaxMemoryCapacity")
                        {
                            memValue = System.Convert.ToInt64(mem[1].Replace("\r", "").Replace(":", ""));
                            // The parsed number is multiplied by 1024; for example, 16777216
                            // becomes 17179869184. A later matching line overwrites an earlier
                            // one, and with no match only DIV is returned.
                            properties["MaxCapacity"] = (memValue * 1024).ToString();
                        }
                    }
                     
                }
                properties.Add("DIV", "DIV");
                data.Add(properties);
                return data;
            }
            catch (Exception ex)
            {
                properties.Add("ERRO", ex.Message + " - " + ex.StackTrace);
                data.Add(properties);
                return data;
            }
        }
    }
}
