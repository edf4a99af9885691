/*
 * Collects operating system details as string dictionaries, one per Win32_OperatingSystem
 * instance, each ending with a "DIV" entry. Besides the WMI fields, each row gets the process's
 * service pack and user and a DirectX number derived from the OS version. It also gets the WinSAT
 * scores, the Automatic Updates setting from the registry, the time of the last update-check event
 * and whether any restore point history exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;

namespace Business.SystemInfo
{
    public class OperatingSystem
    {
        public static List<Dictionary<string, string>> GetOperatingSystem()
        {
            List<Dictionary<string, string>> listOperatingSystemDic = new List<Dictionary<string, string>>();
            String sQuery = "SELECT * FROM Win32_OperatingSystem";
            ManagementObjectSearcher query = new ManagementObjectSearcher("root\\CIMV2", sQuery);
            ManagementObjectCollection queryCollection = query.Get();

            foreach (ManagementObject mo in queryCollection)
            {
                Dictionary<string, string> operatingSystemDic = new Dictionary<string, string>();
                operatingSystemDic["Name"] = Util.GetValue(mo["Caption"]);
                // ServicePack and UserName come from the running process and its Windows identity,
                // not from the WMI instance, so every row gets the same values.
                operatingSystemDic["ServicePack"] = Environment.OSVersion.ServicePack;
                operatingSystemDic["BuildNumber"] = Util.GetValue(mo["BuildNumber"]);
                operatingSystemDic["DirectXVersion"] = OperatingSystem.GetDirectXVersion();
                operatingSystemDic["WindowsDirectory"] = Util.GetValue(mo["WindowsDirectory"]);
                operatingSystemDic["SystemDirectory"] = Util.GetValue(mo["SystemDirectory"]);
                operatingSystemDic["SystemName"] = Util.GetValue(mo["CSName"]);
                operatingSystemDic["UserName"] = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                // Adds the score keys directly into this dictionary; they stay absent when WinSAT
                // returns no instance.
                OperatingSystem.GetInformationWindowsExperienceIndex(operatingSystemDic);
                operatingSystemDic["AutomaticUpdates"] = OperatingSystem.GetAutomaticUpdate();
                operatingSystemDic["Lastchecked"] = OperatingSystem.GetLastCheckUpdate();
                // "True" whenever GetListStartLastLOG returns at least one entry.
                operatingSystemDic["SystemRestoreEnabled"] = ConfHistoryRestorePointBusiness.GetListStartLastLOG().Count() > 0 ? "True" : "False";
                operatingSystemDic["DIV"] = "DIV";

                listOperatingSystemDic.Add(operatingSystemDic);
            }

            return listOperatingSystemDic;
        }

        /// <summary>
        /// Maps the OS version to a DirectX number. Version 6.0 gives "10"; 6.1, any later 6.x, or
        /// major 7 and above give "11"; anything below 6 gives an empty string.
        /// </summary>
        private static string GetDirectXVersion()
        {
            var os = Environment.OSVersion;
            string strDirectX = string.Empty;
            if (os.Version.Major >= 6)
            {
                if (os.Version.Major > 6 || os.Version.Minor >= 1)
                {
                    // >= Windows 7
                    strDirectX = "11";
                }
                else
                {
                    //Vista
                    strDirectX = "10";
                }
            }

            return strDirectX;
        }

        /// <summary>
        /// Writes WinSAT results into the caller's dictionary; with several instances, the last
        /// one's values remain. The assessment state integer is cast to EAssessmentState and its
        /// name shown with spaces, so 3 becomes "No Assessment Available"; a number outside 0 to 4
        /// shows as its digits.
        /// </summary>
        private static void GetInformationWindowsExperienceIndex(Dictionary<string, string> properties)
        {
            string sQuery = "SELECT * FROM Win32_WinSAT";
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", sQuery);
            ManagementObjectCollection queryCollectionWinSat = searcher.Get();

            foreach (ManagementObject mo in queryCollectionWinSat)
            {
                List<double> listScoreComputer = new List<double>();
                properties["BaseScore"] = Util.GetValue(mo["WinSPRLevel"]);
                properties["ProcessorSubscore"] = Util.GetValue(mo["CPUScore"]);
                properties["MemoryRAMSubscore"] = Util.GetValue(mo["MemoryScore"]);
                properties["GraphicsAeroSubscore"] = Util.GetValue(mo["GraphicsScore"]);
                properties["GamingGraphicsSubscore"] = Util.GetValue(mo["D3DScore"]);
                properties["PrimaryDiskSubscore"] = Util.GetValue(mo["DiskScore"]);
                properties["AssessmentState"] = ((EAssessmentState)Util.GetValueInt(mo["WinSATAssessmentState"])).ToString().Replace("_", " ");
                properties["AssessmentDate"] = OperatingSystem.GetAssessmentDate();
            }
        }

        /// <summary>
        /// Uses the last write time of the WinSAT data folder as the assessment time. It is
        /// formatted month/day/year with a 24-hour clock under en-US, so the text does not vary
        /// with the machine's culture.
        /// </summary>
        private static string GetAssessmentDate()
        {
            DirectoryInfo di = new DirectoryInfo(@"C:\Windows\Performance\WinSAT\DataStore");

            return di.LastWriteTime.ToString("MM/dd/yyyy HH:mm", new CultureInfo("en-US"));
        }

        /// <summary>
        /// Reads AUOptions from the Auto Update key. "4" gives "True", "1" to "3" give "False", and
        /// a missing key or value gives "False". Any other value falls through the switch and
        /// returns an empty string.
        /// </summary>
        private static string GetAutomaticUpdate()
        {
            string EnableAutomaticUpdate = string.Empty;
            string UpdateAuto = @"Software\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\";
            var regAUOptions = WindowsRegistry.RegistryClass.GetRegistry(UpdateAuto);
            if (regAUOptions == null || regAUOptions.GetValue("AUOptions") == null)
                return "False";
            
            string tmpValue = regAUOptions.GetValue("AUOptions").ToString();
            switch (tmpValue)
            {
                case "1":
                case "2":
                case "3":
                    EnableAutomaticUpdate = "False";
                    break;
                case "4":
                    EnableAutomaticUpdate = "True";
                    break;
            }

            return EnableAutomaticUpdate;
        }
        
        /// <summary>
        /// Reads EventID 40 entries from the Windows Update client's operational log, with the log
        /// name filled into both Path attributes of the XML query. The loop keeps the TimeCreated
        /// of the last event the reader returns. With no events it returns an empty string;
        /// otherwise it returns that time formatted by Util.GetFormattedDate.
        /// </summary>
        private static string GetLastCheckUpdate()
        {
            string LogName = "Microsoft-Windows-WindowsUpdateClient/Operational";
            string XMLQuerys = @"<QueryList>  <Query Id=""0"" Path=""{0}"">    <Select Path=""{0}"">        *[System[         TimeCreated[timediff(@SystemTime) &gt;= 0] and EventID=40]]    </Select>  </Query></QueryList>";
            var eventLogReader = EventViewer.EventQuery.getEvent(LogName, string.Format(XMLQuerys, LogName));
            DateTime LastLogReadDateTime = DateTime.MinValue;
            for (var eventdetail = eventLogReader.ReadEvent();
            null != eventdetail; eventdetail = eventLogReader.ReadEvent())
            {
                LastLogReadDateTime = Convert.ToDateTime(eventdetail.TimeCreated.ToString());
            }

            if (LastLogReadDateTime == DateTime.MinValue)
                return string.Empty;

            return Util.GetFormattedDate(LastLogReadDateTime);
        }

        /// <summary>
        /// Names for the WinSATAssessmentState integers; underscores become spaces when shown.
        /// </summary>
        private enum EAssessmentState
        {
            State_Unknown = 0
            , Valid = 1
            , Incoherent_With_Hardware = 2
            , No_Assessment_Available = 3
            , Invalid = 4
        }
    }
}
