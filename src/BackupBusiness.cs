/*
 * Gathers backup status for Windows Backup, File History and an R&R recovery tool and turns it
 * into string dictionaries and alerts. The sources are Task Scheduler, the registry, an INI file,
 * a log file and a helper executable. GetAlertsBackup calls GetBackupData, which merges the
 * results of GetWindowsBackupInformation and GetRnRInformation and adds the File History flag.
 * Alerts are then chosen from the age of the newest recorded backup. Most public methods catch
 * their exceptions and report them as an ERRO entry. The class keeps no state between calls, and
 * every call reads its sources again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Xml;
using System.Management.Automation;
using System.Diagnostics;

namespace Business
{
    /// <summary>
    /// Static helpers only: apart from the constants below, nothing is shared between calls.
    /// Results travel as string dictionaries whose flags are the texts "true" and "false".
    /// </summary>
    public static class BackupBusiness
    {
        /// <summary>
        /// FolderWindowsBackup and TaskBackup together name the scheduled task that
        /// GetWindowsBackupInformation queries. FolderRnr and TaskBackupRnr name the task whose
        /// third entry becomes rnrNextBackup.
        /// </summary>
        public const string FolderWindowsBackup = @"\Microsoft\Windows\WindowsBackup";
        public const string FolderRnr = @"\TVT";
        public const string TaskBackup = "AutomaticBackup";
        public const string TaskBackupRnr = "LaunchRnR";

        /// <summary>
        /// GetRnRInformation scans this log line by line. When the file is absent, R&amp;R is
        /// reported as disabled and its dates are left empty.
        /// </summary>
        public const string FileLog = @"C:\swshare\rr.log";

        /// <summary>
        /// GetPathOneKey reads InstallPath under this key first. It reads
        /// KeyWindowsRegistryOneKey2, the Wow6432Node form of the same path, only when this key or
        /// its value is missing.
        /// </summary>
        public const string KeyWindowsRegistryOneKey = @"SOFTWARE\Evritra\OneKey App\OneKey Recovery";
        public const string KeyWindowsRegistryOneKey2 = @"SOFTWARE\Wow6432Node\Evritra\OneKey App\OneKey Recovery";

        /// <summary>
        /// Get Windows Backup Info
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, string> GetWindowsBackupInformation()
        {
            Dictionary<string, string> taskInfo;
            // data is returned even on failure, so callers may receive the keys added before an
            // exception together with an ERRO entry.
            var data = new Dictionary<string, string>();
            var culture = new CultureInfo("en-US");

            try
            {
                // The entries are read by position. The first is used as the enabled flag, the
                // second as the last run time and the third as the next run time.
                taskInfo = TaskSchdlr.Task.GetTaskInformation(FolderWindowsBackup, TaskBackup);
                // Case is ignored: "True" or "TRUE" gives "true", and anything else, including an
                // empty value, gives "false".
                data.Add("winStatus", taskInfo.ElementAt(0).Value.ToUpper() == "FALSE"
                                          ? "false"
                                          : taskInfo.ElementAt(0).Value.ToUpper() == "TRUE" ? "true" : "false");

                // IsFirstWinBkp returns the last successful backup recorded in the registry as
                // text, or "" when it can't be read. With "", winLastBackup is left empty.
                var winBkp = IsFirstWinBkp();
                if (winBkp != "")
                {
                    // Both strings are parsed with the fixed en-US pattern "MM/dd/yyyy HH:mm:ss".
                    // A value in any other layout throws FormatException, and the catch below
                    // turns it into an ERRO entry.
                    var lastActivity = DateTime.ParseExact(taskInfo.ElementAt(1).Value,
                                                    "MM/dd/yyyy HH:mm:ss", culture);

                    var lastBackup = DateTime.ParseExact(winBkp,
                                       "MM/dd/yyyy HH:mm:ss", culture);

                    // The later of the two times wins. The task's last run replaces the registry
                    // value only when it is strictly newer, so on equal times the registry string
                    // is kept.
                    if (lastActivity > lastBackup)
                    {
                        // Normal Backup
                        data.Add("winLastBackup", Util.GetFormattedDate(taskInfo.ElementAt(1).Value));
                    }
                    else
                    {
                        //First Backup
                        data.Add("winLastBackup", winBkp);
                    }
                }
                else
                {
                    //First Backup
                    data.Add("winLastBackup", string.Empty);
                }

                // Task information is fetched again here, and its third entry becomes
                // winNextBackup.
                taskInfo = TaskSchdlr.Task.GetTaskInformation(FolderWindowsBackup, TaskBackup);                

                // A next run is only reported for an enabled task. A disabled one yields an empty
                // winNextBackup.
                if (Util.GetValue(data["winStatus"]) == "true")
                {
                    data.Add("winNextBackup", taskInfo.ElementAt(2).Value);
                }
                else
                {
                    data.Add("winNextBackup", string.Empty);
                }

                return data;
            }
            catch (Exception erro)
            {
                // The message and stack trace are joined with " - " under the key ERRO.
                // GetBackupData later copies that key through unchanged.
                data.Add("ERRO", erro.Message + " - " + erro.StackTrace);
                return data;
            }
        }

        /// <summary>
        /// Verify if File History is Installed
        /// </summary>
        /// <returns>True if File History is Installed</returns>
        public static bool isFileHistoryOLD()
        {
            // The local application data folder is built by cutting APPDATA just before its
            // "roaming" part, found on a lowercased copy, and the File History XML under it is
            // loaded. An APPDATA without "roaming" gives index -1, and Substring throws. A missing
            // file or element also throws, because nothing here catches.
            var doc = new XmlDocument();
            doc.Load(Environment.GetEnvironmentVariable("APPDATA").Substring(0, Environment.GetEnvironmentVariable("APPDATA").ToLower().IndexOf("roaming")) + "Local\\Microsoft\\Windows\\FileHistory\\Configuration\\Config1.xml");
            return doc["DataProtectionUserConfig"]["DPStatus"].InnerText.ToLower() == "enabled";
        }
        /// <summary>
        /// Reports whether File History is enabled by running the helper through RunFH and scanning
        /// its "name: value" lines. Where IsWin8 is false it returns false without starting the
        /// helper.
        /// </summary>
        public static bool isFileHistory()
        {
            if (InitialValuesBusiness.IsWin8())
            {
                string output = RunFH();

                // Splitting on both '\n' and '\r' leaves an empty entry between the two characters
                // of each "\r\n" pair. Those entries have an empty name and are skipped by the
                // length test below.
                string[] fhInfo = output.Split(new Char[] { '\n', '\r' });

                foreach (string x in fhInfo)
                {
                    // The limit of 2 splits only at the first colon, so a value that holds further
                    // colons stays whole in Infos[1], and the Replace below strips those colons. A
                    // non-empty line without any colon has no Infos[1], and reading it throws.
                    string[] Infos = x.Split(new Char[] { ':' }, 2);

                    if (Infos[0].Replace("\r", "").Length > 0)
                    {
                        string status = Infos[1].Replace("\r", "").Replace(":", "").Trim();
                        if (Infos[0].Trim() == "Erro")
                            return false;
                        // Any status line reporting 0x0 or 0x1 returns false, and so does a line
                        // named "Erro". Only output with neither reaches true.
                        if ((status == "0x0") || (status == "0x1"))
                        //0x0 File History not Configured,0x1 Disabled,0x2 Enabled.
                        {
                            return false;
                        }
                    }
                }
                // Reached when no line matched, including empty helper output, so an empty output
                // counts as enabled.
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Runs fhsetup.exe, or fhsetup64.exe on a 64-bit OS, from the FileHistory folder beside
        /// the executing assembly. It returns everything the helper writes to standard output.
        /// </summary>
        public static string RunFH()
        {

            string output = string.Empty;
            string FHPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // The folder is found by deleting "Business.dll" from the assembly path. The match is
            // case-sensitive and removes every occurrence.
            FHPath = FHPath.Replace("Business.dll", "");
            string x = @"FileHistory\fhsetup.exe";
            if (InitialValuesBusiness.Is64BitOperatingSystem)
                x = @"FileHistory\fhsetup64.exe";
            
            FHPath = Path.Combine(FHPath, x);
            ProcessStartInfo psInfo = new ProcessStartInfo(FHPath);
            // UseShellExecute must be false for standard input and output to be redirected.
            psInfo.UseShellExecute = false;
            psInfo.RedirectStandardInput = true;
            psInfo.RedirectStandardOutput = true;
            psInfo.CreateNoWindow = true;

            using (Process process = Process.Start(psInfo))
            {
                StreamWriter inputSW = process.StandardInput;
                StreamReader outputSR = process.StandardOutput;

                // Closing the redirected input at once gives the helper end-of-input. It then
                // can't sit waiting for keyboard input while this method blocks on its output.
                inputSW.Close();

                // ReadToEnd blocks until the helper closes its output stream. The using block
                // disposes the process object afterwards.
                output = outputSR.ReadToEnd();
            }
            return output;
        }


        /// <summary>
        ///Convert Date Time to Windows64ConvertHexToUTCDateTime
        /// </summary>
        /// <param name="strHex">Param that contains the value to do the conversion</param>
        /// <returns>Date converted</returns>
        public static DateTime mConvertHexToUTCDateTime(string strHex)
        {
            // The hex text is taken as a count of 100-nanosecond ticks since DateTime.MinValue.
            // For example, "C92A69C000" is 864000000000 ticks, exactly one day after MinValue. The
            // result has DateTimeKind.Unspecified. More than 16 hex digits overflow long and
            // throw. A negative or too large tick count makes the DateTime constructor throw.
            long data = long.Parse(strHex, NumberStyles.HexNumber);
            return new DateTime(data);
        }

        /// <summary>
        ///Convert Date Time to Windows64ConvertHexToUTCDateTime
        /// </summary>
        /// <param name="strHex">Param that contains the value to do the conversion</param>
        /// <returns>Date converted</returns>
        public static string mConvertHexToUTCDateTime2(string strHex)
        {
            var culture = new CultureInfo("en-US");
            // Uses the same tick conversion as mConvertHexToUTCDateTime, but returns only month,
            // day and year as en-US "MM/dd/yyyy". The time of day is dropped.
            long data = long.Parse(strHex, NumberStyles.HexNumber);
            return new DateTime(data).ToString("MM/dd/yyyy", culture);
        }

        /// <summary>
        ///Convert Date Time to Windows32ConvertHexToUTCDateTime
        /// </summary>
        /// <param name="input">Param that contains the value to do the conversion</param>
        /// <returns>Date converted</returns>
        public static DateTime mDecimalToUTCDateTime(string input)
        {
            // Each two-digit decimal pair minus 30 is appended as a plain number with no padding.
            // "41" adds "11" and "39" adds "9", so a single-digit month or day needs a preceding
            // pair "30" to supply its "0". The joined digits must then form exactly yyyyMMdd, or
            // ParseExact throws.
            StringBuilder sb = new StringBuilder();
            // Integer division drops a trailing odd character. A pair below "30" appends a minus
            // sign, which makes the parse fail. A pair that isn't two digits makes Convert.ToInt32
            // throw.
            for (int i = 0; i < input.Length / 2; ++i)
                sb.Append(Convert.ToInt32(input.Substring(i * 2, 2)) - 30);
            return DateTime.ParseExact(sb.ToString(), "yyyyMMdd", new CultureInfo("en-US"));
        }

        /// <summary>
        /// Convert a Hexavalue to a DateTime
        /// </summary>
        /// <param name="hexString">Param that contains the value to do the conversion</param>
        /// <returns>Date converted</returns>
        public static DateTime HexToDate(string hexString)
        {
            // The first three hex byte pairs form a little-endian day count, with the first pair
            // as the low byte. "0A0000" gives 10 and "000100" gives 256. Characters after the
            // sixth are ignored, and fewer than six make Substring throw.
            int dias = byte.Parse(hexString.Substring(0, 2), NumberStyles.HexNumber) |
                        byte.Parse(hexString.Substring(2, 2), NumberStyles.HexNumber) << 8 |
                        byte.Parse(hexString.Substring(4, 2), NumberStyles.HexNumber) << 16;

            // The day count is added to the first day of year 1, the same instant as
            // DateTime.MinValue. So "0A0000" gives the eleventh day of year 1.
            return new DateTime(1, 1, 1).AddDays(dias);
        }

        //Convert a Hexadecimal String to Ascii
        private static string HexString2Ascii(string hexString)
        {
            // Every two hex digits become one character with that code, so "4142" gives "AB". The
            // loop bound i <= Length - 2 drops a final unpaired digit.
            var sb = new StringBuilder();

            for (int i = 0; i <= hexString.Length - 2; i += 2)
            {
                sb.Append(Convert.ToString(Convert.ToChar(Int32.Parse(hexString.Substring(i, 2), NumberStyles.HexNumber))));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Verify if the backup already occur
        /// </summary>
        /// <returns>True or false</returns>
        public static string IsFirstWinBkp()
        {
            var cultureInfo = new CultureInfo("en-US"); 
            // Returns the last successful Windows Backup time as local-time text from
            // Util.GetFormattedDate, or "" when the Status key is missing or any step fails.
            try
            {
                //Verify if the backup already occur
                const string winKeyFirstBackup =
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsBackup\Status";

                var lastSuccess = WindowsRegistry.RegistryClass64.GetRegKey64(WindowsRegistry.RegistryClass64.HKEY_LOCAL_MACHINE, winKeyFirstBackup, "LastSuccess");

                if (lastSuccess == "")
                {
                    lastSuccess = WindowsRegistry.RegistryClass64.GetRegKey32(WindowsRegistry.RegistryClass64.HKEY_LOCAL_MACHINE, winKeyFirstBackup, "LastSuccess");
                }

                // The value used comes from this key read through RegistryClass.GetRegistry. A
                // missing key gives null, and the method returns "".
                var keyStatus = WindowsRegistry.RegistryClass.GetRegistry(winKeyFirstBackup);
                if (keyStatus == null)
                {
                    return "";
                }
                long value = 0;
                // The value is treated as a Windows FILETIME, a count of 100-nanosecond intervals
                // since the start of 1601 in UTC. Text that isn't a whole number makes ToInt64
                // throw, and the catch returns "".
                value = Convert.ToInt64(keyStatus.GetValue("LastSuccess").ToString());
                var utcDateTime = DateTime.FromFileTimeUtc(value);
                // The UTC instant is shifted into the machine's local zone before it is formatted.
                DateTime localDateTime = TimeZoneInfo.ConvertTime(utcDateTime, TimeZoneInfo.Local);
                return Util.GetFormattedDate(localDateTime);
                
            }
            catch (Exception erro)
            {
                // Every failure is folded into "", the same result as no recorded backup, so
                // callers can't tell the two apart.
                return "";
            }
        }

        /// <summary>
        /// Starts the executable path found by GetPathOneKey and reports the outcome under Result
        /// as "true" or "false". When no install path is found, the path is empty and Process.Start
        /// throws. Result is then "false", and ERRO holds the message. "true" only means the
        /// process was started.
        /// </summary>
        public static Dictionary<string, string> RunOKR()
        {
            var data = new Dictionary<string, string>();
            try
            {
                string keyWindowsRegistryOneKey = GetPathOneKey(KeyWindowsRegistryOneKey);
                
                Process.Start(keyWindowsRegistryOneKey);
                data.Add("Result", "true");
                return data;

            }
            catch (Exception erro)
            {
                data.Add("Result", "false");
                data.Add("ERRO", erro.Message + " - " + erro.StackTrace);
                return data;
            }
        }

        /// <summary>
        /// Get R&R Tool  Info
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, string> GetRnRInformation()
        {
            // Collects R&R state from the registry, FileLog and Task Scheduler. Each registry key
            // is tried under Wow6432Node first and then without it. Several paths return early
            // with empty values, and any exception adds ERRO to the keys set so far.
            Dictionary<string, string> taskschedulerrnr;
            // Counts "Backup Canceled" log lines. The count is used only when the registry gives
            // no cancel count.
            var canceledCount = 0;

            var data = new Dictionary<string, string>();

            try
            {
                //Time when the last Rnr task was executed
                var lastTaskRun = "";

                // software\evritra check
                const string keyWow6432 =
                        @"SOFTWARE\Wow6432Node\Evritra\Rescue and Recovery\";

                string winKeyToUse = keyWow6432;
                if (WindowsRegistry.RegistryClass.GetRegistry(winKeyToUse) == null)
                {
                    winKeyToUse = @"Software\Evritra\Rescue and Recovery\";
                }

                // Neither key exists, so R&R counts as not installed. Only the last time from
                // OneKey Recovery's SSStatus.ini and the OneKey path are filled in. Every other
                // key is present but empty, so callers can still index them.
                if (WindowsRegistry.RegistryClass.GetRegistry(winKeyToUse) == null)
                {
                    data.Add("rnrInstaled", "false");
                    data.Add("rnrApp", string.Empty);

                    var iniFile = new IniFile(@"C:\ProgramData\OneKey Recovery\SSStatus.ini");
                    lastTaskRun = iniFile.IniReadValue("System backup & recovery", "V_time");

                    // When IniReadValue returns "", rnrLastBackup stays empty. Otherwise the text
                    // is reformatted by Util.GetFormattedDate.
                    if (lastTaskRun != "")
                    {
                        lastTaskRun = Util.GetFormattedDate(lastTaskRun);
                        data.Add("rnrLastBackup", lastTaskRun);
                    }
                    else
                    {
                        data.Add("rnrLastBackup", string.Empty);
                    }

                    data.Add("rnrCanceled", string.Empty);
                    data.Add("rnrStatus", string.Empty);
                    data.Add("rnrNextBackup", string.Empty);
                    data.Add("rnrBackupLocation", string.Empty);

                    data.Add("oneKeyPath", GetPathOneKey(KeyWindowsRegistryOneKey));
                    return data;
                }
                else
                {
                    data.Add("rnrInstaled", "true");
                    data.Add("oneKeyPath", GetPathOneKey(KeyWindowsRegistryOneKey));
                     
                }

                var rnrApp = string.Empty;
                // rnrApp stays empty when InstallPath is absent. The log pass below then cuts the
                // folder out of a log line instead.
                if (WindowsRegistry.RegistryClass.GetRegistry(winKeyToUse).GetValue("InstallPath") != null)
                {
                    rnrApp = WindowsRegistry.RegistryClass.GetRegistry(winKeyToUse).GetValue("InstallPath").ToString();
                }

                //Location of Last Backup
                winKeyToUse = winKeyToUse + "Backups\\Local\\";

               winKeyToUse = @"SOFTWARE\Wow6432Node\Evritra\Rescue and Recovery\Settings\Usage\";
               if (WindowsRegistry.RegistryClass.GetRegistry(winKeyToUse) == null)
               {
                   winKeyToUse = @"Software\Evritra\Rescue and Recovery\Settings\Usage\";

               }
               // A missing Usage key leaves rnrCanceled empty, and the log pass later fills it
               // from its own count. A present key without BackupsCanceled gives "0".
               if (WindowsRegistry.RegistryClass.GetRegistry(winKeyToUse) == null)
               {
                   data.Add("rnrCanceled", string.Empty);
               }
               else
               {
                   var usageKey = WindowsRegistry.RegistryClass.GetRegistry(winKeyToUse);
                   data.Add("rnrCanceled",
                           usageKey.GetValue("BackupsCanceled") == null
                            ? "0"
                            : usageKey.GetValue("BackupsCanceled").ToString());
               }

                //  Location of Last Backup
                winKeyToUse = @"SOFTWARE\Wow6432Node\Evritra\Rescue and Recovery\Settings\Backup";
                if (WindowsRegistry.RegistryClass.GetRegistry(winKeyToUse) == null)
                {
                    winKeyToUse = @"Software\Evritra\Rescue and Recovery\Settings\Backup\";

                }
                if (WindowsRegistry.RegistryClass.GetRegistry(winKeyToUse) == null)
                {
                    data.Add("rnrBackupLocation", string.Empty);
                }
                else
                {
                    var backupKey = WindowsRegistry.RegistryClass.GetRegistry(winKeyToUse);

                    // Only the first flag set to "1" is reported, checked in the order local,
                    // second drive, network, USB. When none is "1", no rnrBackupLocation key is
                    // added at all.
                    if (backupKey.GetValue("BackupLocal") != null && backupKey.GetValue("BackupLocal").ToString() == "1")
                    {
                        data.Add("rnrBackupLocation", "Primary Hard Drive");
                    }
                    else if (backupKey.GetValue("BackupSecond") != null && backupKey.GetValue("BackupSecond").ToString() == "1")
                    {                       
                        data.Add("rnrBackupLocation", "Second Hard Drive");
                    }
                    else if (backupKey.GetValue("BackupNetwork") != null && backupKey.GetValue("BackupNetwork")
                                                                                .ToString() == "1")
                    {
                      
                        data.Add("rnrBackupLocation", "Network");
                    }
                    else if (backupKey.GetValue("BackupUSB") != null && backupKey.GetValue("BackupUSB").ToString() == "1")
                    {
                        data.Add("rnrBackupLocation", "USB Hard Drive");
                    }
                }

                // Each of these ends up holding the last matching log line, because later matches
                // overwrite earlier ones.
                var prgLastBackup = "";
                var prgStatus = "";
                var prgLocation = "";
                var cancelLine = "";

                var taskLastTimeRun = "";
                int safeLocationStart = 0;
                string previousTaskLastTimeRun = "";

                if (File.Exists(FileLog))
                {
                    using (var reader = new StreamReader(FileLog))
                    {
                        string line;

                        while ((line = reader.ReadLine()) != null)
                        {
                            // Lines of 65 characters or fewer are skipped entirely, whatever they
                            // contain.
                            if (line.Length > 65)
                            {
                                if (line.IndexOf(@"RescueRecovery: update task=""LaunchRnR"" trigger=RnRTrigger") >= 0)
                                {
                                    lastTaskRun = line;
                                }
                                if (line.IndexOf("RescueRecovery: Running:") >= 0)
                                {
                                    prgLastBackup = line;
                                }
                                // safeLocationStart marks where "rrstrigger.exe" begins in the
                                // kept line. It ends the folder text cut out below.
                                if (line.IndexOf("rrstrigger.exe") >= 0)
                                {
                                    prgLocation = line;
                                    safeLocationStart = line.IndexOf("rrstrigger.exe");
                                }

                                if (line.IndexOf("BackupThread Started") >= 0)
                                {
                                    // The earlier start line is kept in previousTaskLastTimeRun
                                    // before it is overwritten, so a later "Backup Canceled" line
                                    // can restore it.
                                    if (taskLastTimeRun.Length > 0)
                                    {
                                        previousTaskLastTimeRun = taskLastTimeRun;
                                    }

                                    taskLastTimeRun = line;
                                    
                                }
                                
                                if (line.IndexOf("BACKUP location") >= 0 || line.IndexOf("backup local") >= 0)
                                {
                                    prgStatus = line;
                                }
                                // A cancel line restores the previous "BackupThread Started" line,
                                // so a cancelled run never counts as the latest start, and is counted.
                                if (line.IndexOf("Backup Canceled") >= 0)
                                {
                                    // Every cancel line is counted, and the total is halved below.
                                    canceledCount++;
                                    cancelLine = line;
                                    taskLastTimeRun = previousTaskLastTimeRun;
                                }
                            }
                        }

                        #region Setup Data Structure

                        // Only an empty rnrCanceled is replaced, so a value from the registry,
                        // including "0", takes precedence over the log count.
                        if (data["rnrCanceled"] == string.Empty)
                        {
                            // Integer division halves the count and rounds down: five cancel lines
                            // give "2", and one gives "0".
                            data["rnrCanceled"] = (canceledCount / 2).ToString();
                        }


                        if (rnrApp == string.Empty)
                        {
                            // The offset 25 skips the 24-character marker "RescueRecovery:
                            // Running:" and one following space. The text ends where
                            // "rrstrigger.exe" begins, so "RescueRecovery: Running:
                            // C:\RR\rrstrigger.exe" gives "C:\RR\".
                            int start = prgLocation.IndexOf("RescueRecovery: Running:");
                            rnrApp = prgLocation.Substring(start + 25, safeLocationStart - (start + 25));
                        }

                        var rnrDirInfo = new DirectoryInfo(rnrApp);

                        // When the folder doesn't exist, everything gathered so far, including
                        // oneKeyPath and rnrBackupLocation, is discarded. A fresh not-installed
                        // result is returned instead.
                        if (!rnrDirInfo.Exists)
                        {
                            data = new Dictionary<string, string>();
                            data.Add("rnrInstaled", "false");
                            data.Add("rnrApp", string.Empty);


                            data.Add("rnrLastBackup", string.Empty);

                            data.Add("rnrCanceled", string.Empty);
                            data.Add("rnrStatus", string.Empty);
                            data.Add("rnrNextBackup", string.Empty);
                            data.Add("rnrBackupLocation", string.Empty);
                            return data;
                        }

                        data.Add("rnrApp", rnrApp);

                        // rnrStatus is "false" only when the last "Running:" line contains
                        // "disable", matched case-sensitively. With no such line the empty string
                        // gives "true".
                        data.Add("rnrStatus", (prgLastBackup.IndexOf("disable") < 0).ToString().ToLower());


                        var pos = lastTaskRun.IndexOf("time=");

                        var triggerTime = DateTime.Now;
                        if (pos > 0)
                        {
                            triggerTime = Convert.ToDateTime(lastTaskRun.Substring(pos + 5, 19));
                        }
                        
                        var taskOccur = DateTime.Now; 
                        taskOccur = taskOccur.AddHours(triggerTime.Hour - taskOccur.Hour);
                        taskOccur = taskOccur.AddMinutes(triggerTime.Minute - taskOccur.Minute);
                        taskOccur = taskOccur.AddSeconds(triggerTime.Second - taskOccur.Second);

                        #region Rnr Daily,Weekly,Monthly
                        if (lastTaskRun.IndexOf("triggertype=daily") > 0)
                        {

                            while (taskOccur < DateTime.Now)
                            {
                                taskOccur = taskOccur.AddDays(1);
                            }
                        }

                        if (lastTaskRun.IndexOf("triggertype=weekly") > 0)
                        {
                            var nextDay = lastTaskRun.Substring(lastTaskRun.IndexOf("day=") + 4, 1);
                            while (taskOccur < DateTime.Now || !((int)taskOccur.DayOfWeek == Convert.ToInt16(nextDay)))
                            {
                                taskOccur = taskOccur.AddDays(1);
                            }
                        }

                        if (lastTaskRun.IndexOf("triggertype=monthly") > 0)
                        {
                            var startPos = lastTaskRun.IndexOf("day=");
                            var nextDay = lastTaskRun.Substring(startPos + 4, (lastTaskRun.IndexOf(" ", startPos) < 0
                                                                                  ? lastTaskRun.Length
                                                                                  : lastTaskRun.IndexOf(" ", startPos)) -
                                                                                 (startPos + 4));
                            if (nextDay == "30" && DateTime.Now.Month == 2)
                            {
                                nextDay = (28 + ((DateTime.Now.Year % 4 == 0) ? 1 : 0)).ToString();
                            }
                            while (taskOccur < DateTime.Now || !(taskOccur.Day == Convert.ToInt16(nextDay)))
                            {
                                taskOccur = taskOccur.AddDays(1);
                            }
                        }

                        // The third task entry is used as the next run. A value that parses to
                        // year 1950 or earlier counts as no scheduled run. A value
                        // Convert.ToDateTime can't parse throws and ends the method with ERRO.
                        taskschedulerrnr = TaskSchdlr.Task.GetTaskInformation(FolderRnr, TaskBackupRnr);
                        if (taskschedulerrnr.ElementAt(2).Value != null && Convert.ToDateTime(taskschedulerrnr.ElementAt(2).Value).Year > 1950)
                        {
                            data.Add("rnrNextBackup", taskschedulerrnr.ElementAt(2).Value);
                        }
                        else
                        {
                            data.Add("rnrNextBackup", string.Empty);
                        }

                        //Last Backup Data
                        
                        var lastBkpT = DateTime.MinValue;
                        // lastBkpT holds the newest backup time seen so far, and lastBkpD holds
                        // the entry being checked. Both start at DateTime.MinValue, which stands
                        // for none found.
                        var lastBkpD = DateTime.MinValue;

                        #endregion

                       
                        winKeyToUse = @"SOFTWARE\Wow6432Node\Evritra\Rescue and Recovery\Backups\";
                        if (WindowsRegistry.RegistryClass.GetRegistry(winKeyToUse) == null)
                        {
                            winKeyToUse = @"SOFTWARE\Evritra\Rescue and Recovery\Backups";
                        }

                        if (WindowsRegistry.RegistryClass.GetRegistry(winKeyToUse) == null)
                        {
                            data.Add("rnrLastBackup", string.Empty);
                        }

                        else
                        {
                            // Each location key is searched for its newest entry, and the newest
                            // across all four locations wins.
                            var locations = new[] { @"\Local\", @"\Optical\", @"\USB\", @"\Network\" };

                            foreach (var locat in locations)
                            {
                                if (WindowsRegistry.RegistryClass.GetRegistry(winKeyToUse + locat) != null)
                                {
                                    if (WindowsRegistry.RegistryClass.GetRegistry(winKeyToUse + locat).SubKeyCount > 0)
                                    {
                                        // The subkey is looked up by the name SubKeyCount - 1, so
                                        // entries are taken to be named 0, 1, 2 and so on. With
                                        // three subkeys, the key "2" is read. When no subkey has
                                        // that name, the lookup gives null and the location is
                                        // skipped.
                                        var backupEntry =
                                                WindowsRegistry.RegistryClass.GetRegistry(winKeyToUse + locat +
                                                                    (WindowsRegistry.RegistryClass.GetRegistry(winKeyToUse +
                                                                        locat)
                                                                        .SubKeyCount - 1)
                                                                        .ToString());

                                        if (backupEntry != null)
                                        {
                                            if (backupEntry.GetValue("DisplayDate") != null)
                                            {
                                                // DisplayDate and DisplayTime are joined with a
                                                // space and parsed by Convert.ToDateTime in the
                                                // current culture. A pair that can't be parsed
                                                // throws into the catch.
                                                lastBkpD = Convert.ToDateTime(backupEntry.GetValue("DisplayDate") + " " +
                                                                                backupEntry.GetValue("DisplayTime"));
                                                // After this step both variables hold the later of
                                                // the previous newest time and this entry. After the
                                                // loop, lastBkpD is therefore the newest across all
                                                // locations: an entry at 10:00 followed by one at
                                                // 08:00 on the same day leaves both at 10:00.
                                                if (lastBkpT > lastBkpD)
                                                {
                                                    lastBkpD = lastBkpT;
                                                }
                                                else
                                                {
                                                    lastBkpT = lastBkpD;
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // A cut-off of 18250 days before today catches DateTime.MinValue,
                            // meaning no entry was found, and reports it as an empty
                            // rnrLastBackup.
                            if (lastBkpD <= DateTime.Today.AddDays(-365 * 50))
                            {
                                data.Add("rnrLastBackup", string.Empty);
                            }
                            else
                            {
                                data.Add("rnrLastBackup", Util.GetFormattedDate(lastBkpD));
                            }
                        }
                        #endregion
                    }
                }
                else
                {
                    // Without the log file, R&R is reported as disabled with empty dates, and no
                    // rnrApp key is added.
                    data.Add("rnrStatus", "false");
                    data.Add("rnrNextBackup", "");
                    data.Add("rnrLastBackup", "");

                }

                return data;
            }
            catch (Exception erro)
            {
                // Keys already added remain, so a caller may see a partial set together with ERRO.
                data.Add("ERRO", erro.Message + " - " + erro.StackTrace);
                return data;
            }
        }

        /// <summary>
        /// Verifica qual é o local de instalação do OneKey
        /// </summary>
        /// <param name="KeyWindowsRegistryOneKey"></param>
        /// <returns></returns>
        static string GetPathOneKey(string KeyWindowsRegistryOneKey)
        {
            // Returns InstallPath from the given key joined with "OneKey Recovery.exe", falling
            // back to the KeyWindowsRegistryOneKey2 constant, or "" when neither key has
            // InstallPath. The parameter hides the constant of the same name, and both callers
            // pass that constant.
            var keyRegistry = WindowsRegistry.RegistryClass.GetRegistry(KeyWindowsRegistryOneKey);
            if (keyRegistry != null && keyRegistry.GetValue("InstallPath")!=null)
            {
                return Path.Combine(WindowsRegistry.RegistryClass.GetRegistry(KeyWindowsRegistryOneKey).GetValue("InstallPath").ToString(), "OneKey Recovery.exe");
            }
            else
            {
                keyRegistry = WindowsRegistry.RegistryClass.GetRegistry(KeyWindowsRegistryOneKey2);
                if (keyRegistry != null && keyRegistry.GetValue("InstallPath") != null)
                {
                    return Path.Combine(WindowsRegistry.RegistryClass.GetRegistry(KeyWindowsRegistryOneKey2).GetValue("InstallPath").ToString(), "OneKey Recovery.exe");
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Get Windows and R&R Backup Info
        /// </summary>
        /// <returns></returns>
        public static List<Dictionary<string, string>> GetBackupData()
        {
            var backupDataList = new List<Dictionary<string, string>>();
            // All values end up in this one dictionary. The returned list holds exactly this
            // dictionary, both on success and on failure.
            var backupData = new Dictionary<string, string>();

            try
            {

                // Both calls catch their own exceptions and return an ERRO entry instead of
                // throwing.
                var winData = GetWindowsBackupInformation();
                var rnrData = GetRnRInformation();

                // Keys from both sources are copied into one dictionary; when both carry ERRO, the
                // R&R error replaces the Windows one.
                foreach (var valuesWin in winData)
                {
                    // The Windows keys go into an empty dictionary, so Add can't meet a duplicate.
                    // The R&R keys use the indexer, so a repeated key replaces the earlier value
                    // instead of throwing.
                    backupData.Add(Util.GetValue(valuesWin.Key), Util.GetValue(valuesWin.Value));
                }

                foreach (var valuesRnr in rnrData)
                {
                    backupData[Util.GetValue(valuesRnr.Key)] = Util.GetValue(valuesRnr.Value);
                }
                
                // isFileHistory can throw, for example when the helper can't be started. The catch
                // then adds ERRO to the keys already merged.
                backupData.Add("isFileHistory", isFileHistory().ToString().ToLower());
                backupData.Add("DIV", "DIV");

                backupDataList.Add(backupData);
                return backupDataList;
            }
            catch (Exception erro)
            {
                backupData.Add("ERRO", erro.Message + " - " + erro.StackTrace);
                backupDataList.Add(backupData);
                return backupDataList;
            }
        }

        /// <summary>
        /// Get Backup Alerts (based on Windows and R&R Backup Info)
        /// </summary>
        /// <returns></returns>
        public static List<Dictionary<string, string>> GetAlertsBackup()
        {
            var alerts = new List<Dictionary<string, string>>();
            // One alert dictionary is reused by every branch. The data holds one dictionary, and
            // each branch fills alert once, so at most one alert is returned.
            var alert = new Dictionary<string, string>();

            try
            {
                var data = GetBackupData();
                var culture = new CultureInfo("en-US");

                foreach (var val in data)
                {
                    // When File History is enabled, no alert is raised at all.
                    if (val["isFileHistory"].ToLower() != "true")
                    {
                        // NoTools requires all of the following: IsWin8 is false, R&R is missing
                        // or disabled, and neither tool has a recorded last backup.
                        if (!InitialValuesBusiness.IsWin8() && ((Util.GetValue(val["rnrInstaled"]) == "false" || Util.GetValue(val["rnrStatus"]) == "false") &&
                           ((Util.GetValue(val["rnrLastBackup"]) == String.Empty) && (Util.GetValue(val["winLastBackup"]) == String.Empty))))
                        {
                            alert.Add("Type", "NONCRITICAL");
                            alert.Add("Name", "NoTools");
                            alert.Add("DIV", "DIV");
                            alerts.Add(alert);
                        }
                        else 
                        {
                            // On Windows 8 with no R&R backup and a disabled Windows Backup task,
                            // FHDisabled is raised whatever winLastBackup holds.
                            if (InitialValuesBusiness.IsWin8() && (Util.GetValue(val["rnrLastBackup"]) == String.Empty) && (Util.GetValue(val["winStatus"]).ToLower() == "false"))
                            {
                                alert.Add("Type", "NONCRITICAL");
                                alert.Add("Name", "FHDisabled");
                                alert.Add("DIV", "DIV");
                                alerts.Add(alert);
                            }
                            else if (!InitialValuesBusiness.IsWin8() || (InitialValuesBusiness.IsWin8() && (InitialValuesBusiness.InitValues()[0]["MachineType"].ToUpper() != "THINK" && InitialValuesBusiness.InitValues()[0]["MachineType"].ToUpper() != "THINK_PAD")))
                            {                                                                                                                                             
                                // When neither tool has a recorded backup, the alert is FHDisabled
                                // on Windows 8 and FirstBackup otherwise.
                                if (Util.GetValue(val["rnrLastBackup"]) == String.Empty && Util.GetValue(val["winLastBackup"]) == String.Empty)
                                {

                                    if (InitialValuesBusiness.IsWin8())
                                    {
                                        alert.Add("Type", "NONCRITICAL");
                                        alert.Add("Name", "FHDisabled");
                                        alert.Add("DIV", "DIV");
                                        alerts.Add(alert);
                                    }
                                    else
                                    {
                                        alert.Add("Type", "NONCRITICAL");
                                        alert.Add("Name", "FirstBackup");
                                        alert.Add("DIV", "DIV");
                                        alerts.Add(alert);
                                    }
                                }
                                else
                                {
                                    DateTime rnrLastBackup;
                                    DateTime windowsLastBackup;

                                    // An empty date becomes DateTime.MinValue, so the other tool's
                                    // date wins in the comparison below.
                                    if (Util.GetValue(val["rnrLastBackup"]) == String.Empty)
                                    {
                                        rnrLastBackup = DateTime.MinValue;
                                    }
                                    else
                                    {
                                        // The stored text is reformatted by Util.GetFormattedDate
                                        // and then parsed by Convert.ToDateTime in the current
                                        // culture. Text that can't be parsed throws into the
                                        // catch.
                                        rnrLastBackup =Convert.ToDateTime(Util.GetFormattedDate(Util.GetValue(val["rnrLastBackup"])));
                                    }


                                    if (Util.GetValue(val["winLastBackup"]) == String.Empty)
                                    {
                                        windowsLastBackup = DateTime.MinValue;
                                    }
                                    else
                                    {
                                        windowsLastBackup = Convert.ToDateTime(Util.GetFormattedDate(Util.GetValue(val["winLastBackup"])));
                                    }

                                    DateTime lastBackupDate = (rnrLastBackup > windowsLastBackup) ? rnrLastBackup : windowsLastBackup;
                                    // The age is measured from now back to the newer of the two
                                    // backups.
                                    TimeSpan dateDiff = DateTime.Now - lastBackupDate;

                                    // Ages from 31 days up to but not including 61 give the
                                    // non-critical 30days alert. Ages of 61 days or more give
                                    // CRITICAL 60days, and anything under 31 gives none. So 45.5
                                    // days gives 30days, and 30.9 days gives nothing.
                                    if ((dateDiff.TotalDays >= 31 && dateDiff.TotalDays < 61))
                                    {
                                        alert.Add("Type", "NONCRITICAL");
                                        alert.Add("Name", "30days");
                                        alert.Add("DIV", "DIV");
                                        alerts.Add(alert);
                                    }

                                    if (dateDiff.TotalDays >= 61)
                                    {
                                        alert.Add("Type", "CRITICAL");
                                        alert.Add("Name", "60days");
                                        alert.Add("DIV", "DIV");
                                        alerts.Add(alert);
                                    }
                                }
                            }
                        }
                    }
                }
                return alerts;
            }
            catch (Exception erro)
            {
                // A missing key, such as rnrInstaled after GetRnRInformation stopped early with
                // ERRO, throws KeyNotFoundException above. It ends here as an alert carrying ERRO.
                alert.Add("ERRO", erro.Message + " - " + erro.StackTrace);
                alerts.Add(alert);
                return alerts;
            }
        }
    }
}
