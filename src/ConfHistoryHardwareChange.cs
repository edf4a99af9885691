using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Management;
using System.Xml;
using System.IO;
using System;
using System.Reflection;
using System.Xml.Serialization;
using System.Globalization;

namespace Business
{
    /// <summary>
    /// Class with business for hardware change
    /// </summary>
    public class ConfHistoryHardwareChangeBusiness
    {
        /// <summary>
        /// This properti return the folder that the files .fit with data hardware are saved
        /// </summary>
        public static string PathSaveFileData
        {
            get
            {
                // The folder is under the per-user local application data, so each Windows user
                // has a separate snapshot and log.
                return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"LSC/HardwareChange/data");
            }
        }
        /// <summary>
        /// This properti return the folder that the files .fit with log are saved
        /// </summary>
        public static string PathSaveFileLog
        {
            get
            {
                return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"LSC/HardwareChange/log");
            }
        }

        /// <summary>
        /// this method return al log of hardware change by day
        /// </summary>
        /// <returns>List of Dictionary with data to be processed</returns>
        public static List<Dictionary<string, string>> GetProgramHardwareChangeDataByDay(string day, string month, string year)
        {
            List<Dictionary<string, string>> HistoryList = new List<Dictionary<string, string>>();
            // int.Parse throws on non-numeric text. The DateTime constructor throws for impossible
            // values such as day 31 in month 4.
            DateTime dataParamI = new DateTime(int.Parse(year), int.Parse(month), int.Parse(day));
            DateTime dataParamF = dataParamI.AddDays(1);

            HistoryList = GetProgramHardwareChangeData(dataParamI, dataParamF);
            return HistoryList;
        }
        /// <summary>
        /// this method return al log of hardware change by month
        /// </summary>
        /// <returns>List of Dictionary with data to be processed</returns>
        public static List<Dictionary<string, string>> GetProgramHardwareChangeDataByMonth(string month, string year)
        {
            List<Dictionary<string, string>> HistoryList = new List<Dictionary<string, string>>();
            // The month range runs from the 1st up to, but not including, the 1st of the next
            // month, so month lengths and year rollover come from AddMonths.
            DateTime dataParamI = new DateTime(int.Parse(year), int.Parse(month), 1);
            DateTime dataParamF = dataParamI.AddMonths(1);

            HistoryList = GetProgramHardwareChangeData(dataParamI, dataParamF);
            return HistoryList;
        }
        /// <summary>
        /// this method return al log of hardware change
        /// </summary>
        /// <returns>List of Dictionary with data to be processed</returns>
        public static List<Dictionary<string, string>> GetProgramHardwareChangeData()
        {
            List<Dictionary<string, string>> HistoryList = new List<Dictionary<string, string>>();
            // The DateTime.MinValue pair is the marker for "no period" checked further down.
            HistoryList = GetProgramHardwareChangeData(DateTime.MinValue, DateTime.MinValue);
            return HistoryList;
        }
        /// <summary>
        /// This method connect with pnp devices and return  the log of changes bwtween two period
        /// </summary>
        /// <param name="dataParamI">start the period</param>
        /// <param name="dataParamF">end the period</param>
        private static List<Dictionary<string, string>> GetProgramHardwareChangeData(DateTime dataParamI, DateTime dataParamF)
        {
            List<Dictionary<string, string>> HistoryList = new List<Dictionary<string, string>>();
            String pnpEntityQuery = "SELECT DeviceId, Manufacturer,  Status, Description, Name, Service FROM Win32_PnPEntity";
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2", pnpEntityQuery);
            // Both bounds equal to DateTime.MinValue is the "whole history" request. Only that
            // call rescans devices, updates the snapshot and appends new changes. Day and month
            // requests just filter the stored log.
            bool forcedData = (dataParamI == DateTime.MinValue && dataParamF == DateTime.MinValue);
            HistoryList = CompareListHardwareChange(searcher.Get(), dataParamI, dataParamF, forcedData);
            return HistoryList;
        }

        /// <summary>
        /// this method compare the list of MagathementOjects with the lastlist on the history
        /// </summary>
        /// <param name="managementObjectCollection">List of ManagementOject</param>
        private static List<Dictionary<string, string>> CompareListHardwareChange(ManagementObjectCollection managementObjectCollection, DateTime dataParamI, DateTime dataParamF, Boolean forcedData)
        {
            List<HardwareChange> lstCurrentHardwareChange = new List<HardwareChange>();
            List<HardwareChange> lstLastHardwareChange = new List<HardwareChange>();
            List<HardwareChange> ListDifferences = new List<HardwareChange>();

            if (forcedData)
            {
                // Both lists are sorted by Name, so the saved snapshot and the order of detected
                // differences follow device names.
                lstCurrentHardwareChange = GetListStartCurrent(managementObjectCollection).OrderBy(o => o.Name).ToList();
                lstLastHardwareChange = GetListStartLast().OrderBy(o => o.Name).ToList();
                // Keyed on DeviceId plus Status, so a device whose status changed shows up twice,
                // once from each list. Union compares references because HardwareChange does not
                // override Equals, so both entries are kept.
                ListDifferences = lstCurrentHardwareChange.Where(x => lstLastHardwareChange.Any(x1 => x1.DeviceId == x.DeviceId && x1.Status == x.Status) == false).Union(lstLastHardwareChange.Where(x => lstCurrentHardwareChange.Any(x1 => x1.DeviceId == x.DeviceId && x1.Status == x.Status) == false)).ToList<HardwareChange>();
                SaveNewList(lstCurrentHardwareChange, lstLastHardwareChange, ListDifferences);
            }
            List<HardwareChangeLOG> changeLogLastList = new List<HardwareChangeLOG>();
            changeLogLastList = GetProgramHardwareChange(lstCurrentHardwareChange, lstLastHardwareChange, ListDifferences.ToList<HardwareChange>());

            // The log is saved before the date filter, so the file always keeps the full history
            // even when the caller asked for one day.
            SaveListLog(changeLogLastList);
            if (!forcedData)
            {
                // The range is half-open. Day 5 of month 3 covers from 00:00 on the 5th up to, but
                // not including, 00:00 on the 6th.
                changeLogLastList = changeLogLastList.Where(o => o.Date >= dataParamI && o.Date < dataParamF).ToList();
            }
            return ProcessLOG(changeLogLastList);
        }

        /// <summary>
        /// this method get the history
        /// </summary>
        private static List<HardwareChangeLOG> GetProgramHardwareChange(List<HardwareChange> lstCurrentHardwareChange, List<HardwareChange> lstLastHardwareChange, List<HardwareChange> DifferencesList)
        {

            //get the last history
            List<HardwareChangeLOG> lstLastHardwareChangeLOG = GetListStartLastLOG();
            // With no saved snapshot the last list is empty and nothing is logged. The first scan
            // only sets a baseline instead of reporting every device as added. Outside the forced
            // path all three lists are empty, so only the stored log is returned.
            if (DifferencesList != null && DifferencesList.Count > 0 && lstLastHardwareChange.Count > 0)
            {
                //compare the last list by to capture the chanes between only two list 
                foreach (HardwareChange item in DifferencesList)
                {
                    HardwareChangeLOG log = new HardwareChangeLOG();
                    // The stored name joins Name and Description, and that joined text is what the
                    // private-name filter and the display see.
                    log.Name = item.Name + "(" + item.Description + ")";
                    log.DeviceId = item.DeviceId;
                    log.Status = item.Status;

                    //case update 
                    if ((lstCurrentHardwareChange.FirstOrDefault(c => c.DeviceId.Equals(item.DeviceId)) != null && lstLastHardwareChange.FirstOrDefault(c => c.DeviceId.Equals(item.DeviceId)) != null && DifferencesList.FirstOrDefault(c => c.DeviceId.Equals(item.DeviceId)) != null))
                    {
                        HardwareChange lastItem = lstLastHardwareChange.FirstOrDefault(c => c.DeviceId.Equals(item.DeviceId));
                        HardwareChange newItem = lstCurrentHardwareChange.FirstOrDefault(c => c.DeviceId.Equals(item.DeviceId));

                        //compare the properties changed
                        ComparePropertiesChanged(lastItem, newItem, log);
                        log.Command = "Update";
                    }
                    //case add
                    else if (lstCurrentHardwareChange.FirstOrDefault(c => c.DeviceId.Equals(item.DeviceId)) != null)
                    {
                        log.Command = "Add";
                    }
                    //case remove
                    else if (lstLastHardwareChange.FirstOrDefault(c => c.DeviceId.Equals(item.DeviceId)) != null)
                    {
                        log.Command = "Remove";
                    }
                    else
                        log.Command = "None";

                    //add at the last list
                    log.Date = DateTime.Now;
                    // A log entry is skipped when one for the same DeviceId already has the same
                    // timestamp to the second. This keeps both halves of a status change from
                    // being written within one second. Names caught by the private-name filter are
                    // never logged.
                    if (!lstLastHardwareChangeLOG.Exists(l => l.DeviceId == log.DeviceId && l.Date.ToString("ddMMyyyyHHmmss") == log.Date.ToString("ddMMyyyyHHmmss")) && !ExistPrivateNames(log.Name))
                    {
                        lstLastHardwareChangeLOG.Add(log);
                    }
                }

            }
            // Newest first, so the display and the saved file list recent changes at the top.
            return lstLastHardwareChangeLOG.OrderByDescending(l => l.Date).ToList();
        }

        /// <summary>
        ///  it's simple filter for private names
        /// </summary>
        private static bool ExistPrivateNames(string name)
        {
            // The match is on substrings of the upper-cased text. The text is "Name(Description)",
            // so a hit in the description also hides the device.
            if (name.ToUpper().Contains("GENERIC VOLUME") || name.ToUpper().Contains("USB MASS STORAGE DEVICE") ||
                name.ToUpper().Contains("MCAFEE") || name.ToUpper().Contains("KASPERSKY") || name.ToUpper().Contains("UMBUS ENUMERATOR") || name.ToUpper().Contains("VIRUS") || name.ToUpper().Contains("STANDARD DISK DRIVES"))
                return true;
            else return false;
        }

        /// <summary>
        /// method for compare Properties Changed in two objects then add to the log
        /// </summary>
        public static void ComparePropertiesChanged(HardwareChange originalObject, HardwareChange changedObject, HardwareChangeLOG log)
        {
            foreach (PropertyInfo p in originalObject.GetType().GetProperties())
            {
                // Non-string properties such as Date come back null on both sides, so they are
                // never reported. When several strings differ, only the last one in property order
                // is kept in the log.
                string x1 = p.GetValue(originalObject, null) as string;
                string x2 = p.GetValue(changedObject, null) as string;

                if (x1 != x2)
                {
                    log.NamePropertieChanged = p.Name;
                    log.NewValue = x2;
                    log.OldValue = x1;
                }
            }
        }

        /// <summary>
        ///  this method save the news hardware in the list 
        /// </summary>
        private static void SaveNewList(List<HardwareChange> lstCurrentHardwareChange, List<HardwareChange> lstLastHardwareChange, List<HardwareChange> listDiff)
        {
            // The snapshot is rewritten only when something differed. On the first scan every
            // current device differs, so the baseline is saved then.
            if (listDiff.Count > 0)
            {
                XmlSerializer xsSubmit = new XmlSerializer(lstCurrentHardwareChange.GetType());
                StringBuilder builder = new StringBuilder();
                StringWriter writer = new StringWriter(builder);
                xsSubmit.Serialize(writer, lstCurrentHardwareChange);
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(builder.ToString());
                // The file name is fixed, but reading picks the newest file in the folder tree
                // rather than this name.
                xmlDoc.Save(System.IO.Path.Combine(PathSaveFileData, @"dataHardwareChange.fit"));
            }
        }
        /// <summary>
        /// get the last list on th archive
        /// </summary>
        /// <returns>return the data of the last list</returns>
        private static List<HardwareChange> GetListStartLast()
        {
            List<HardwareChange> lstLastHardwareChange = new List<HardwareChange>();
            if (!Directory.Exists(PathSaveFileData))
                Directory.CreateDirectory(PathSaveFileData);
            DirectoryInfo directory = new DirectoryInfo(PathSaveFileData);
            FileInfo file = ConfHistoryHardwareChangeBusiness.GetNewestFile(directory);

            if (file != null)
            {
                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, external DTDs and entities in the file are not fetched while
                // loading.
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(file.FullName);
                XmlNodeReader oXmlReader = new XmlNodeReader(xmlDoc.DocumentElement);
                XmlSerializer oXmlSerializer = new XmlSerializer(lstLastHardwareChange.GetType());
                return (List<HardwareChange>)oXmlSerializer.Deserialize(oXmlReader);

            }
            else return lstLastHardwareChange;
        }

        /// <summary>
        /// get the last log on th archive
        /// </summary>
        /// <returns>return the data of the last log</returns>
        private static List<HardwareChangeLOG> GetListStartLastLOG()
        {
            List<HardwareChangeLOG> lstLastHardwareChangeLOG = new List<HardwareChangeLOG>();
            if (!Directory.Exists(PathSaveFileLog))
                Directory.CreateDirectory(PathSaveFileLog);
            DirectoryInfo directory = new DirectoryInfo(PathSaveFileLog);
            FileInfo file = ConfHistoryHardwareChangeBusiness.GetNewestFile(directory);

            if (file != null)
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(file.FullName);
                XmlNodeReader oXmlReader = new XmlNodeReader(xmlDoc.DocumentElement);
                XmlSerializer oXmlSerializer = new XmlSerializer(lstLastHardwareChangeLOG.GetType());
                return (List<HardwareChangeLOG>)oXmlSerializer.Deserialize(oXmlReader);

            }
            else return lstLastHardwareChangeLOG;
        }

        private static void SaveListLog(List<HardwareChangeLOG> listlog)
        {
            if (listlog.Count > 0)
            {
                XmlSerializer xsSubmit = new XmlSerializer(listlog.GetType());
                StringBuilder builder = new StringBuilder();
                StringWriter writer = new StringWriter(builder);
                xsSubmit.Serialize(writer, listlog);
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(builder.ToString());
                // The log file is overwritten whole with the merged list, so old entries survive
                // only because they were loaded first and kept in the list.
                xmlDoc.Save(System.IO.Path.Combine(PathSaveFileLog, @"logHardwareChange.fit"));

            }
        }

        /// <summary>
        /// this method is for prepare (conversion of date for use in the list of UI)
        /// </summary>
        private static List<Dictionary<string, string>> ProcessLOG(List<HardwareChangeLOG> listlog)
        {
            List<Dictionary<string, string>> LstFinalizado = new List<Dictionary<string, string>>();
            Dictionary<string, string> Historyitem = new Dictionary<string, string>();
            foreach (HardwareChangeLOG o in listlog)
            {
                Historyitem = new Dictionary<string, string>();

                Historyitem["Name"] = o.Name;
                Historyitem["Command"] = o.Command;
                // Only the date part goes to the display; the time used for the duplicate check at
                // save is dropped here.
                Historyitem["Date"] = o.Date.ToString("MM/dd/yyyy");
                Historyitem["IsUSB"] = o.IsUSB.ToString();
                Historyitem["Type"] = "Hardware";
                Historyitem["Status"] = "information";
                Historyitem.Add("DIV", "DIV");
                LstFinalizado.Add(Historyitem);
            }
            return LstFinalizado;
        }

        /// <summary>
        /// this method find the newest file in the list that return
        /// </summary>
        public static FileInfo GetNewestFile(DirectoryInfo directory)
        {
            // Returns null when the folder itself has no files, even if subfolders do. Subfolders
            // without files yield null, which sorts as DateTime.MinValue so that any real file
            // wins.
            FileInfo[] files = directory.GetFiles();
            if (files.Length != 0)
                return files.Union(directory.GetDirectories().Select(d => GetNewestFile(d))).OrderByDescending(f => (f == null ? DateTime.MinValue : f.LastWriteTime)).FirstOrDefault();
            else return null;
        }
        /// <summary>
        /// these method return a new list of hardware change
        /// </summary>
        private static List<HardwareChange> GetListStartCurrent(ManagementObjectCollection managementObjectCollection)
        {
            List<HardwareChange> lst = new List<HardwareChange>();
            HardwareChange hr;
            foreach (ManagementObject queryObj in managementObjectCollection)
            {
                hr = new HardwareChange
                {
                    Name = Util.GetValue(queryObj["Name"]),
                    DeviceId = Util.GetValue(queryObj["DeviceId"]),
                    Description = Util.GetValue(queryObj["Description"]),
                    Manufacturer = Util.GetValue(queryObj["Manufacturer"]),
                    Status = Util.GetValue(queryObj["Status"]),
                    Service = Util.GetValue(queryObj["Service"]),
                    Date = DateTime.Now
                };

                // Entries whose Name is empty or the text "Null" are dropped, so they never reach
                // the snapshot or the comparison.
                if (hr.Name != "Null" && hr.Name != string.Empty)
                    lst.Add(hr);
            }

            return lst;
        }
    }
    /// <summary>
    /// this object hardware change for save in xml file and compare in list
    /// </summary>
    [Serializable()]
    public class HardwareChange
    {
        /// <summary>
        /// name of device change
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// description of device change
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// manufacturer of device change
        /// </summary>
        public string Manufacturer { get; set; }
        /// <summary>
        /// the device ID for compare in the list
        /// </summary>
        public string DeviceId { get; set; }
        /// <summary>
        /// the status of device
        /// </summary>
        public string Status { get; set; }
        /// <summary>
        /// the service of device
        /// </summary>
        public string Service { get; set; }
        /// <summary>
        /// Date when the hardware data was read
        /// </summary>
        public DateTime Date { get; set; }

        public override string ToString()
        {
            return this.Name;
        }
    }
}
