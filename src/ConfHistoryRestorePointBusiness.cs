/*
 * Tracks system restore points through the WMI SystemRestore class, keeping an XML snapshot of the
 * last known list and an XML log of changes under the local application data folder. A forced run,
 * with both bounds DateTime.MinValue, reads the live list and diffs it against the newest
 * snapshot. It saves a new snapshot when the two differ and appends each difference to the log. A
 * dated run skips the diff, reads the stored log and keeps only entries inside the half-open
 * range. Either way the log is rewritten, and its entries are returned as Description, Date, Type,
 * Status and DIV dictionaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Globalization;
using System.Resources;

namespace Business
{
    /// <summary>
    /// One restore point as seen in the live list or the saved snapshot. XmlSerializer writes its
    /// public Description and DateEvent properties, and ToString shows the description.
    /// </summary>
    [Serializable]
    public class RestorePoint
    {

        private string description;

        private DateTime dateEvent;



        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        public DateTime DateEvent
        {
            get { return dateEvent; }
            set { dateEvent = value; }
        }

        public override string ToString()
        {
            return Description;
        }
    }

    /// <summary>
    /// Has the same two properties as RestorePoint. The change log file is serialized and read back
    /// as a list of this type.
    /// </summary>
    [Serializable]
    public class RestorePointLOG
    {

        private string description;

        private DateTime dateEvent;



        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        public DateTime DateEvent
        {
            get { return dateEvent; }
            set { dateEvent = value; }
        }

        public override string ToString()
        {
            return Description;
        }
    }

    public class ConfHistoryRestorePointBusiness
    {
        /// <summary>
        /// Folder for the snapshot file dataRestorePoint.fit. GetListStartLast creates it when it
        /// is missing.
        /// </summary>
        public static string PathSaveFileData
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"LSC/RestorePoint/data"); }
        }
        /// <summary>
        /// Folder for logRestorePoint.fit. GetListStartLastLOG creates it, and every comparison
        /// calls that method before SaveListLog writes here.
        /// </summary>
        public static string PathSaveFileLog
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"LSC/RestorePoint/log"); }
        }

        /// <summary>
        /// Covers one day, from its midnight up to but not including the next midnight. int.Parse
        /// or the DateTime constructor throw on non-numeric or out-of-range parts.
        /// </summary>
        public static List<System.Collections.Generic.Dictionary<string, string>> GetRestorePointDataByDay(string day, string month, string year)
        {
            List<System.Collections.Generic.Dictionary<string, string>> returnList = new List<System.Collections.Generic.Dictionary<string, string>>();
            System.Collections.Generic.Dictionary<string, string> returnDictionary = new System.Collections.Generic.Dictionary<string, string>();
            var dataParamI = new DateTime(int.Parse(year), int.Parse(month), int.Parse(day));
            var dataParamF = dataParamI.AddDays(1);

            returnList = GetRestorePointData(dataParamI, dataParamF);

            return returnList;
        }

        /// <summary>
        /// The range runs from the 1st of the month up to, but not including, the 1st of the next.
        /// For month "12", AddMonths rolls the end bound into January of the following year.
        /// </summary>
        public static List<System.Collections.Generic.Dictionary<string, string>> GetRestorePointDataByMonth(string month, string year)
        {
            List<System.Collections.Generic.Dictionary<string, string>> returnList = new List<System.Collections.Generic.Dictionary<string, string>>();
            System.Collections.Generic.Dictionary<string, string> returnDictionary = new System.Collections.Generic.Dictionary<string, string>();
            var dataParamI = new DateTime(int.Parse(year), int.Parse(month), 1);
            var dataParamF = dataParamI.AddMonths(1);

            returnList = GetRestorePointData(dataParamI, dataParamF);

            return returnList;
        }

        /// <summary>
        /// Passing DateTime.MinValue for both bounds is the signal for forced mode in the overload
        /// below.
        /// </summary>
        public static List<System.Collections.Generic.Dictionary<string, string>> GetRestorePointData()
        {
            List<System.Collections.Generic.Dictionary<string, string>> returnList = new List<System.Collections.Generic.Dictionary<string, string>>();
            System.Collections.Generic.Dictionary<string, string> returnDictionary = new System.Collections.Generic.Dictionary<string, string>();
            returnList = GetRestorePointData(DateTime.MinValue, DateTime.MinValue);
            return returnList;
        }


        /// <summary>
        /// Forced mode is detected only when both bounds are MinValue. Any other pair, including
        /// one with a single MinValue bound, is treated as a date filter.
        /// </summary>
        public static List<System.Collections.Generic.Dictionary<string, string>> GetRestorePointData(DateTime dataParamI, DateTime dataParamF)
        {
            List<System.Collections.Generic.Dictionary<string, string>> returnList = new List<System.Collections.Generic.Dictionary<string, string>>();
            System.Collections.Generic.Dictionary<string, string> returnDictionary = new System.Collections.Generic.Dictionary<string, string>();

            string wql = "SELECT * FROM " + "SystemRestore ";
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\DEFAULT", wql);
            bool forcedData = dataParamI == DateTime.MinValue && dataParamF == DateTime.MinValue;
            returnList = CompareListRestorePoint(searcher.Get(), dataParamI, dataParamF, forcedData);

            return returnList;
        }

        /// <summary>
        /// In dated mode the current, last and difference lists all stay empty. Nothing is read
        /// from the WMI collection or the snapshot, and only the stored log is filtered.
        /// </summary>
        static List<System.Collections.Generic.Dictionary<string, string>> CompareListRestorePoint(ManagementObjectCollection managementObjectCollection, DateTime dataParamI, DateTime dataParamF, Boolean forcedData)
        {
            List<RestorePoint> lstCurrentRestorePoint = new List<RestorePoint>();
            List<RestorePoint> lstLastRestorePoint = new List<RestorePoint>();
            List<RestorePoint> listDiff = new List<RestorePoint>();

            // Forced mode builds a symmetric difference: live points with no snapshot match, plus
            // snapshot points with no live match. Points match on Description and on
            // DateEvent.ToString(), which compares to the second in the current culture's format.
            // A restore point deleted from the system therefore shows up as a difference just like
            // a new one.
            if (forcedData)
            {
                lstCurrentRestorePoint = GetListStartCurrent(managementObjectCollection)
                    .OrderBy(o => o.DateEvent)
                    .ToList();
                lstLastRestorePoint = GetListStartLast()
                    .OrderBy(o => o.DateEvent)
                    .ToList();

                //Caso tenha excluído alguma programa na nova lista
                listDiff = lstCurrentRestorePoint.Where(x => !lstLastRestorePoint
                    .Any(x1 => x1.Description == x.Description &&
                         x1.DateEvent.ToString() == x.DateEvent.ToString())).Union(lstLastRestorePoint
                         .Where(x => !lstCurrentRestorePoint.Any(x1 => x1.Description == x.Description &&
                         x1.DateEvent.ToString() == x.DateEvent.ToString()))).ToList();
            }

            // The snapshot is rewritten only when something changed, so an unchanged system leaves
            // the newest file as it was.
            SaveNewList(lstCurrentRestorePoint, lstLastRestorePoint, listDiff);

            // Differences are appended to the stored log here. The next forced run compares
            // against the snapshot saved just above, so it finds no difference for the same
            // points.
            System.Collections.Generic.List<RestorePointLOG> listlog = GetProgramRestorePoint(lstCurrentRestorePoint, lstLastRestorePoint, listDiff.ToList());
            // The full log is saved before the date filter below, so a dated query never shortens
            // the file.
            SaveListLog(listlog);

            // The lower bound is inclusive and the upper bound exclusive, so an entry at exactly
            // midnight on the 1st of the next month is left out.
            if (!forcedData)
                listlog = listlog.Where(o => o.DateEvent >= dataParamI && o.DateEvent < dataParamF).ToList();

            return ProcessLOG(listlog);
        }

        /// <summary>
        /// Starts from the stored log and adds one entry per difference, with its date and
        /// description, then returns the entries newest first. The log is cumulative, and no entry
        /// is removed here.
        /// </summary>
        static List<RestorePointLOG> GetProgramRestorePoint(List<RestorePoint> lstCurrentRestorePoint, List<RestorePoint> lstLastRestorePoint, List<RestorePoint> DifferencesList)
        {
            List<RestorePointLOG> lstProgram = GetListStartLastLOG();

            if (DifferencesList != null && DifferencesList.Count > 0)
            {
                foreach (RestorePoint restore in DifferencesList)
                {
                    RestorePointLOG log = new RestorePointLOG();
                    log.DateEvent = restore.DateEvent;
                    log.Description = restore.Description;

                    lstProgram.Add(log);
                }
            }
            return lstProgram
                .OrderByDescending(l => l.DateEvent)
                .ToList();
        }

        /// <summary>
        /// Writes the live list, not the difference, so the snapshot matches the live list as of
        /// the last run that found a change. The data folder already exists, because
        /// GetListStartLast created it earlier in the same forced run.
        /// </summary>
        private static void SaveNewList(List<RestorePoint> lstCurrentRestorePoint, List<RestorePoint> lstLastRestorePoint, List<RestorePoint> listDiff)
        {
            if (listDiff.Count > 0)
            {
                XmlSerializer xsSubmit = new XmlSerializer(lstCurrentRestorePoint.GetType());

                StringBuilder sb = new StringBuilder();
                XmlWriterSettings xws = new XmlWriterSettings();
                xws.Encoding = Encoding.UTF8;
                xws.Indent = true;
                XmlWriter xw = XmlWriter.Create(sb, xws);
                xsSubmit.Serialize(xw, lstCurrentRestorePoint);
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(sb.ToString());

                doc.Save(Path.Combine(PathSaveFileData, @"dataRestorePoint.fit"));
            }
        }

        /// <summary>
        /// Uses the newest file anywhere under the data folder as the baseline. An empty folder
        /// yields an empty list, so every live point counts as a difference on the first forced
        /// run.
        /// </summary>
        private static List<RestorePoint> GetListStartLast()
        {
            List<RestorePoint> returnList = new List<RestorePoint>();

            if (!Directory.Exists(PathSaveFileData))
                Directory.CreateDirectory(PathSaveFileData);

            DirectoryInfo directoryInfo = new DirectoryInfo(PathSaveFileData);
            FileInfo lastFile = GetNewestFile(directoryInfo);

            if (lastFile != null)
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, loading the document does not fetch external DTDs or entities
                // referenced by the file.
                doc.XmlResolver = null;
                doc.Load(lastFile.FullName);

                //Serializar o arquivo
                XmlNodeReader xmlReader = new XmlNodeReader(doc.DocumentElement);
                XmlSerializer x = new XmlSerializer(returnList.GetType());
                return (List<RestorePoint>)x.Deserialize(xmlReader);
            }
            else
                return returnList;
        }


        /// <summary>
        /// Uses the same newest-file lookup as GetListStartLast, but on the log folder and with
        /// RestorePointLOG entries. It returns an empty list when no log exists yet.
        /// </summary>
        public static List<RestorePointLOG> GetListStartLastLOG()
        {
            List<RestorePointLOG> returnList = new List<RestorePointLOG>();

            if (!Directory.Exists(PathSaveFileLog))
                Directory.CreateDirectory(PathSaveFileLog);

            DirectoryInfo directoryInfo = new DirectoryInfo(PathSaveFileLog);
            FileInfo lastFile = GetNewestFile(directoryInfo);

            if (lastFile != null)
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(lastFile.FullName);

                //Serializar o arquivo
                XmlNodeReader xmlReader = new XmlNodeReader(doc.DocumentElement);
                XmlSerializer x = new XmlSerializer(returnList.GetType());
                //Deserializing XML string int Object
                return (List<RestorePointLOG>)x.Deserialize(xmlReader);
            }
            else
                return returnList;
        }
        /// <summary>
        /// Nothing is written for an empty list. Otherwise logRestorePoint.fit is overwritten with
        /// the whole list.
        /// </summary>
        private static void SaveListLog(List<RestorePointLOG> listlog)
        {
            if (listlog.Count > 0)
            {
                XmlSerializer xsSubmit = new XmlSerializer(listlog.GetType());

                StringBuilder sb = new StringBuilder();
                StringWriter textWriter = new StringWriter(sb);
                xsSubmit.Serialize(textWriter, listlog);
                XmlDocument doc = new XmlDocument();

                doc.LoadXml(sb.ToString());


                doc.Save(Path.Combine(PathSaveFileLog, @"logRestorePoint.fit"));
            }
        }

        /// <summary>
        /// Each entry becomes a row with the fixed Type "Restore", Status "information" and DIV
        /// "DIV". The date uses the custom pattern MM/dd/yyyy HH:mm, in which "/" is the current
        /// culture's date separator.
        /// </summary>
        private static List<System.Collections.Generic.Dictionary<string, string>> ProcessLOG(List<RestorePointLOG> listlog)
        {
            List<System.Collections.Generic.Dictionary<string, string>> retornList = new List<System.Collections.Generic.Dictionary<string, string>>();

            System.Collections.Generic.Dictionary<string, string> retornDictionary = new System.Collections.Generic.Dictionary<string, string>();
            foreach (var list in listlog)
            {
                retornDictionary = new System.Collections.Generic.Dictionary<string, string>();
                retornDictionary["Description"] = list.Description;
                retornDictionary["Date"] = list.DateEvent.ToString("MM/dd/yyyy HH:mm");
                retornDictionary["Type"] = "Restore";
                retornDictionary["Status"] = "information";
                retornDictionary.Add("DIV", "DIV");
                retornList.Add(retornDictionary);
            }
            return retornList;

        }

        /// <summary>
        /// Recurses into subdirectories only when the directory itself holds files, so a directory
        /// with no files returns null even if its subfolders contain some. Null results from empty
        /// subfolders sort as DateTime.MinValue and lose to any real file.
        /// </summary>
        public static System.IO.FileInfo GetNewestFile(System.IO.DirectoryInfo directory)
        {
            FileInfo[] files = directory.GetFiles();

            if (files.Length > 0)
            {
                // The newest file of each sub-directory competes with the files of this directory.
                return files
                    .Union(directory.GetDirectories().Select(d => GetNewestFile(d)))
                    .OrderByDescending(f => f == null ? DateTime.MinValue : f.LastWriteTime)
                    .FirstOrDefault();
            }

            return null;
        }

        /// <summary>
        /// Builds one RestorePoint per WMI object, with its creation time converted to local time.
        /// </summary>
        static List<RestorePoint> GetListStartCurrent(ManagementObjectCollection managementObjectCollection)
        {
            List<RestorePoint> returnList = new List<RestorePoint>();
            CultureInfo provider = new CultureInfo("en-US");
            RestorePoint restorePoint;

            foreach (ManagementObject queryObj in managementObjectCollection)
            {
                //Filling instance with data
                restorePoint = new RestorePoint();


                restorePoint.Description = Util.GetValue(queryObj["Description"]);

                // ParseExact requires the CreationTime text to have six fractional digits and to
                // end in the literal "-000", parsed under en-US rules. Any other suffix throws
                // FormatException, which aborts the forced run and leaves the error to the
                // caller's catch.
                DateTime dateSystemTime = DateTime.ParseExact(Util.GetValue(queryObj["CreationTime"]), "yyyyMMddHHmmss.ffffff-000", provider);


                // Formatting and reparsing with the current culture drops the fractional seconds;
                // the time is then labeled UTC and converted to local. For example,
                // 14:30:00.250000-000 becomes 14:30:00 UTC, which is 16:30:00 local on a UTC+2
                // machine.
                DateTime SourcedateV = DateTime.SpecifyKind(
                    DateTime.Parse(dateSystemTime.ToString()), DateTimeKind.Utc);
                DateTime LocalDateV = SourcedateV.ToLocalTime();

                restorePoint.DateEvent = LocalDateV;
                //Adding instance to list
                returnList.Add(restorePoint);
            }
            return returnList;
        }
        /// <summary>
        /// Reads fixed digit positions: 0-3 year, 4-5 month, 6-7 day, 8-9 hour, 10-11 minute, 12-13
        /// second. For null or empty input every part stays 0, and the DateTime constructor throws
        /// because year, month and day must be at least 1.
        /// </summary>
        private static DateTime DateFormat(string data)
        {
            int day = 0;
            int month = 0;
            int year = 0;
            int hour = 0;
            int minute = 0;
            int second = 0;

            if (!string.IsNullOrEmpty(data))
            {
                day = int.Parse(data.Substring(6, 2));
                month = int.Parse(data.Substring(4, 2));
                year = int.Parse(data.Substring(0, 4));
                hour = int.Parse(data.Substring(8, 2));
                minute = int.Parse(data.Substring(10, 2));
                second = int.Parse(data.Substring(12, 2));
            }
            DateTime dateTime = new DateTime(year, month, day, hour, minute, second);
            // The parsed value has Unspecified kind, so ConvertTimeToUtc treats it as local time
            // before shifting it to UTC.
            dateTime = TimeZoneInfo.ConvertTimeToUtc(dateTime);
            return dateTime;
        }
    }
}
