/*
 * Reads application crash events from the Windows Application log through WMI, keeps a snapshot of
 * them and a growing history, both as XML files under the user's local application data, and
 * returns entries as string dictionaries. Only the parameterless call, which passes the MinValue
 * pair, reads the live log: it compares it with the saved snapshot, rewrites the snapshot when the
 * two differ, and appends new events to the history. The day and month calls take their results
 * only from the saved history, which they filter by date. Every call rewrites the history file, so
 * the history folder is the state all calls share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Management;
using System.IO;
using System.Xml.Serialization;
using System.Xml;


namespace Business
{
    public class ConfHistoryCriticalEvents
    {
        /// <summary>
        /// Holds the snapshot of the last-read events. The folder is created only by
        /// GetListStartLast, so that read must run before SaveNewList saves into it.
        /// </summary>
        public static string PathSaveFileData
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LSC/CriticalEvents/data");
            }
        }

        /// <summary>
        /// Holds the accumulated history. GetListStartLastLOG creates the folder, and
        /// GetProgramCriticalEvents always calls it before SaveListLog writes there.
        /// </summary>
        public static string PathSaveFileLog
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LSC/CriticalEvents/log");
            }
        }
        /// <summary>
        /// Get CriticalEvents by day
        /// </summary>
        /// <param name="day"></param>
        /// <param name="month"></param>
        /// <param name="year"></param>
        /// <returns></returns>
        public static List<Dictionary<string, string>> GetCriticalEventsDataByDay(string day, string month, string year)
        {  
            List<Dictionary<string, string>> lstInfo = new List<Dictionary<string, string>>();//Return List
            Dictionary<string, string> Conf = new Dictionary<string, string>();
            // int.Parse throws on text that is not a number, and the constructor throws on an
            // impossible date such as day 31 of month 2. The range runs from midnight of that day
            // to midnight of the next, with the end excluded.
            DateTime dataParamI = new DateTime(int.Parse(year), int.Parse(month), int.Parse(day));
            DateTime dataParamF = dataParamI.AddDays(1);
            lstInfo = GetCriticalEventsData(dataParamI, dataParamF);
            return lstInfo;
        }

        /// <summary>
        /// Get CriticalEvents by Month
        /// </summary>
        /// <param name="month"></param>
        /// <param name="year"></param>
        /// <returns></returns>
        public static List<Dictionary<string, string>> GetCriticalEventsDataByMonth(string month, string year)
        {
            List<Dictionary<string, string>> lstInfo = new List<Dictionary<string, string>>();//Return List
            Dictionary<string, string> Conf = new Dictionary<string, string>();
            // AddMonths(1) from day 1 gives day 1 of the following month, and month 12 rolls into
            // the next year. The half-open range therefore covers exactly one calendar month.
            DateTime dataParamI = new DateTime(int.Parse(year), int.Parse(month), 1);
            DateTime dataParamF = dataParamI.AddMonths(1);
            lstInfo = GetCriticalEventsData(dataParamI, dataParamF);
            return lstInfo;
        }

        /// <summary>
        /// Get CriticalEvents data
        /// </summary>      
        /// <returns></returns>

        public static List<Dictionary<string, string>> GetCriticalEventsData()
        {
            List<Dictionary<string, string>> lstInfo = new List<Dictionary<string, string>>();//Return List
            Dictionary<string, string> Conf = new Dictionary<string, string>();
            // The MinValue pair is the signal that forces a refresh from the Windows log. It also
            // turns off the date filter.
            lstInfo = GetCriticalEventsData(DateTime.MinValue, DateTime.MinValue);
            return lstInfo;
        }

        /// <summary>
        /// Get CriticalEvents Data
        /// </summary>
        /// <param name="dataParamI"></param>
        /// <param name="dataParamF"></param>
        /// <returns></returns>

        public static List<Dictionary<string, string>> GetCriticalEventsData(DateTime dataParamI, DateTime dataParamF)
        {
            List<Dictionary<string, string>> lstInfo = new List<Dictionary<string, string>>();//Return List            
            Dictionary<string, string> Conf = new Dictionary<string, string>();//Dictionary list
            string WSQL = @"SELECT * FROM Win32_NTLogEvent Where Logfile = 'Application' and (SourceName='Application Error' or SourceName='Windows Error Reporting') ";//Win32_NTLogEvent in Application log and Source name of 'Application Error' or 'Windows Error Reporting'    
            ManagementObjectSearcher moSearcherEvg = new ManagementObjectSearcher(@"root\CIMV2", WSQL);
            // Only the exact MinValue pair forces a refresh. Any other pair, even MinValue to
            // MaxValue, just filters the saved history.
            var forcedData = dataParamI == DateTime.MinValue && dataParamF == DateTime.MinValue;
            lstInfo = CompareListCriticalEvents(moSearcherEvg.Get(), dataParamI, dataParamF, forcedData);
            return lstInfo;
        }

        private static List<Dictionary<string, string>> CompareListCriticalEvents(ManagementObjectCollection managementObjectCollection, DateTime dataParamI, DateTime dataParamF, bool forcedData)
        {
            List<CriticalEvents> lstCurrentCriticalEvents = new List<CriticalEvents>();
            List<CriticalEvents> lstLastCriticalEvents = new List<CriticalEvents>();
            List<CriticalEvents> DifferencesList = new List<CriticalEvents>();


            if (forcedData)
            {
                //Get current list of critical events
                lstCurrentCriticalEvents = GetListStartCurrent(managementObjectCollection).OrderBy(o => o.Description).ToList();
                //Get list of critical evants array
                lstLastCriticalEvents = GetListStartLast().OrderBy(o => o.Description).ToList();
                // Symmetric difference by Description only: events whose text appears in just one
                // of the current and saved lists. Dates are ignored, so a repeat of an identical
                // message at a new time is not counted as new. Events that vanished from the
                // Windows log also land here: they rewrite the snapshot but are not added to history.
                DifferencesList = lstCurrentCriticalEvents.Where(x => lstLastCriticalEvents.Any(x1 => x1.Description == x.Description) == false).Union(lstLastCriticalEvents.Where(x => lstCurrentCriticalEvents.Any(x1 => x1.Description == x.Description) == false)).ToList();
                //SaveNewList
                SaveNewList(lstCurrentCriticalEvents, lstLastCriticalEvents, DifferencesList);
            }
            // CriticalEvents does not override equality, so Intersect compares references. It
            // keeps the differing objects that came from the current list and drops those read
            // back from the snapshot. When there is no refresh, all three lists are empty and the
            // saved history passes through unchanged.
            var lstEventsProgram = GetProgramCriticalEvents(lstCurrentCriticalEvents, lstLastCriticalEvents, DifferencesList.Intersect(lstCurrentCriticalEvents).ToList());
            //Save LOG List 
            SaveListLog(lstEventsProgram);
            // The filter keeps events with start <= DateEvent < end. An event whose date failed to
            // parse keeps DateTime.MinValue, so it never falls inside a day or month range.
            if (!forcedData)
                lstEventsProgram = lstEventsProgram.Where(o => o.DateEvent >= dataParamI && o.DateEvent < dataParamF).ToList();
            // Convert to list of Dictionary
            return ProcessLOG(lstEventsProgram);
        }

        private static List<CriticalEventsLOG> GetProgramCriticalEvents(List<CriticalEvents> lstCurrentCriticalEvents, List<CriticalEvents> lstLastCriticalEvents, List<CriticalEvents> DifferencesList)
        {
            // History grows by appending the new events to the newest saved log file. An event
            // that vanished and later comes back is added again.
            var listEventLogCritical = GetListStartLastLOG();
            if ((DifferencesList != null) && DifferencesList.Count > 0)
            {

                foreach (var o in DifferencesList)
                {
                    var el = new CriticalEventsLOG();
                    el.DateEvent = o.DateEvent;
                    el.Description = o.Description;
                    listEventLogCritical.Add(el);
                }
            }
            // The result is ordered newest first, and SaveListLog writes it in this order.
            return listEventLogCritical.OrderByDescending(l => l.DateEvent).ToList();
        }

        /// <summary>
        /// The snapshot is written only when at least one description differs. The whole current
        /// list replaces the file, not just the differences.
        /// </summary>
        private static void SaveNewList(List<CriticalEvents> lstCurrentCriticalEvents, List<CriticalEvents> lstLastCriticalEvents, List<CriticalEvents> listDiff)
        {
            //Save new list Critical if exist new event             
            if (listDiff.Count > 0)
            {
                //Save Critical Events
                XmlSerializer x = new XmlSerializer(lstCurrentCriticalEvents.GetType());
                // The list is serialized into a string and loaded into an XmlDocument with no
                // resolver before saving. Saving under a fixed name overwrites the earlier
                // snapshot.
                StringBuilder sb = new StringBuilder();
                StringWriter writer = new StringWriter(sb);
                x.Serialize(writer, lstCurrentCriticalEvents);
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(sb.ToString());
                doc.Save(Path.Combine(PathSaveFileData, "dataCriticalEvents.fit"));
            }
        }

        /// <summary>
        /// The saved snapshot is whichever file in the data folder is newest, whatever its name.
        /// When there is none, the result is an empty list, and every current event then counts as
        /// new.
        /// </summary>
        private static List<CriticalEvents> GetListStartLast()
        {
            List<CriticalEvents> lstLastCriticalEvents = new List<CriticalEvents>();
            if (!Directory.Exists(PathSaveFileData))
                Directory.CreateDirectory(PathSaveFileData);
            DirectoryInfo d = new DirectoryInfo(PathSaveFileData);
            FileInfo f = GetNewestFile(d);
            if (f != null)
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(f.FullName);
                XmlNodeReader reader = new XmlNodeReader(doc.DocumentElement);
                XmlSerializer ser = new XmlSerializer(lstLastCriticalEvents.GetType());
                // Deserialization expects the root element XmlSerializer writes for
                // List<CriticalEvents>. A newest file with any other root makes it throw.
                return (List<CriticalEvents>)ser.Deserialize(reader);
            }
            else
                return lstLastCriticalEvents;
        }

        /// <summary>
        /// Works like GetListStartLast, but on the history folder and the CriticalEventsLOG type.
        /// </summary>
        private static List<CriticalEventsLOG> GetListStartLastLOG()
        {
            List<CriticalEventsLOG> listLOGLastCriticalEvents = new List<CriticalEventsLOG>();
            if (!Directory.Exists(PathSaveFileLog))
                Directory.CreateDirectory(PathSaveFileLog);
            DirectoryInfo d = new DirectoryInfo(PathSaveFileLog);
            FileInfo f = GetNewestFile(d);
            if (f != null)
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(f.FullName);
                XmlNodeReader reader = new XmlNodeReader(doc.DocumentElement);
                XmlSerializer ser = new XmlSerializer(listLOGLastCriticalEvents.GetType());
                return (List<CriticalEventsLOG>)ser.Deserialize(reader);
            }
            else
                return listLOGLastCriticalEvents;
        }

        /// <summary>
        /// An empty history is not written, so a file that already exists is left in place rather
        /// than cleared.
        /// </summary>
        private static void SaveListLog(List<CriticalEventsLOG> listlog)
        {
            if (listlog.Count > 0)
            {
                //Save Log Critical Events
                XmlSerializer x = new XmlSerializer(listlog.GetType());
                StringBuilder sb = new StringBuilder();
                StringWriter writer = new StringWriter(sb);
                x.Serialize(writer, listlog);
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(sb.ToString());
                doc.Save(Path.Combine(PathSaveFileLog, "logCriticalEvents.fit"));
            }
        }

        /// <summary>
        /// Each history entry becomes one dictionary with the same fixed Type, Status and DIV
        /// values. The entries keep the newest-first order of the input.
        /// </summary>
        private static List<Dictionary<string, string>> ProcessLOG(List<CriticalEventsLOG> listlog)
        {
            List<Dictionary<string, string>> lstInfo = new List<Dictionary<string, string>>();//Return List            
            Dictionary<string, string> Conf = new Dictionary<string, string>();//Dictionary list
            foreach (var o in listlog)
            {
                // Setting the fields of a fresh dictionary does not fail. A null entry throws when
                // its Description is read, and the catch skips it.
                try
                {
                    Conf = new Dictionary<string, string>();
                    Conf["Description"] = o.Description;
                    // The "/" in the format is the current culture's date separator, so the
                    // separator shown depends on the machine.
                    Conf["Date"] = o.DateEvent.ToString("MM/dd/yyyy");
                    Conf["Type"] = "EventCritical";
                    Conf["Status"] = "nonCritical";
                    Conf.Add("DIV", "DIV");
                    lstInfo.Add(Conf);
                }
                catch { }
            }
            return lstInfo;
        }


        /// <summary>
        /// The search is recursive and returns the file with the latest LastWriteTime. It returns
        /// null when the directory itself holds no files, whatever its subdirectories contain.
        /// </summary>
        public static FileInfo GetNewestFile(DirectoryInfo directory)
        {
            FileInfo[] files = directory.GetFiles();
            if (files.Length > 0)
            {
                // A subdirectory with no files of its own yields null, which sorts as MinValue and
                // so comes last. At least one real file exists at this level, so the first item is
                // never null.
                return files.Union(directory.GetDirectories().Select(d => GetNewestFile(d))).OrderByDescending(f => (f == null ? DateTime.MinValue : f.LastWriteTime)).FirstOrDefault();
            }
            else
                return null;

        }
        /// <summary>
        /// Get CriticalEvents data
        /// </summary>
        /// <returns></returns>
        private static List<CriticalEvents> GetListStartCurrent(ManagementObjectCollection managementObjectCollection)
        {
            List<CriticalEvents> lstCurrentCriticalEvents = new List<CriticalEvents>();

            System.Globalization.CultureInfo customCulture = new System.Globalization.CultureInfo("en-US");

            foreach (ManagementObject moReturnEvg in managementObjectCollection)
            {
                try
                {
                    // The WMI timestamp is UTC, parsed with a literal "-000" suffix, so any other UTC
                    // offset fails the parse and the catch below drops the event. The local time is
                    // turned back into a culture-dependent string and parsed again below.
                    var datestring = DateTime.ParseExact(Util.GetValue(moReturnEvg["TimeGenerated"]), "yyyyMMddHHmmss.ffffff-000", customCulture, System.Globalization.DateTimeStyles.AssumeUniversal).ToString();
                    // Line breaks in the message are replaced with the {BR} marker, so each
                    // description stays on one line in the XML and in the returned dictionaries.
                    CriticalEvents ce = new CriticalEvents()
                    {
                        Description = Util.GetValue(moReturnEvg["Message"]).Replace("\r\n", "{BR}")
                    };
                    DateTime dateEvent;
                    // The date string was produced with the current culture and is parsed back
                    // with it. If parsing fails, DateEvent stays DateTime.MinValue and the event
                    // is still kept.
                    if (DateTime.TryParse(datestring, out dateEvent))
                        ce.DateEvent = dateEvent;
                    lstCurrentCriticalEvents.Add(ce);
                }
                catch { }
            }
            return lstCurrentCriticalEvents;
        }

    }

    /// <summary>
    /// XmlSerializer stores the two public properties. Equality is by reference, which Union and
    /// Intersect in CompareListCriticalEvents rely on, while the difference itself is computed by
    /// comparing Description text.
    /// </summary>
    [Serializable]
    public class CriticalEvents
    {
        public string Description { get; set; }
        public DateTime DateEvent { get; set; }


        public override string ToString()
        {
            return Description;
        }
    }
    /// <summary>
    /// Has the same shape as CriticalEvents, but as a separate type its list serializes under a
    /// different root element. A history file and a snapshot file therefore cannot be read as each
    /// other.
    /// </summary>
    [Serializable]
    public class CriticalEventsLOG
    {
        public string Description { get; set; }
        public DateTime DateEvent { get; set; }


        public override string ToString()
        {
            return Description;
        }
    }
}
