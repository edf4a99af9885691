/*
 * Tests BackupBusiness against a fake Machine that holds registry values, files and a
 * scheduled-task listing. Most tests build a Machine in a using block, change its files or keys
 * between calls, and compare space-joined results with one expected string, so an empty value
 * shows up as a double space. The helpers build the tasks.xml listing, the SSStatus.ini body and
 * an installed Rescue and Recovery setup. The last test calls the date converters directly, with
 * no Machine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace Business.Tests
{
    public class BackupTests
    {
        /// <summary>
        /// Windows Backup status key; the tests write its LastSuccess value as a file time.
        /// </summary>
        const string Status = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsBackup\Status";
        const string RnRKey = @"SOFTWARE\Evritra\Rescue and Recovery";
        const string Ini = @"C:\ProgramData\OneKey Recovery\SSStatus.ini";
        /// <summary>
        /// 22 Nov 2026 19:30 UTC as a file time. It is earlier than the task's last run of 29 Nov,
        /// so the first check at 255 expects the task time, while the 1 Nov run at 256 loses to it.
        /// </summary>
        static readonly long success = new DateTime(2026, 11, 22, 19, 30, 0, DateTimeKind.Utc).ToFileTimeUtc();

        /// <summary>
        /// AutomaticBackup gets its enabled flag and last run from the arguments and a fixed next
        /// run of 20 Dec 19:00; LaunchRnR's 20 Dec 12:00 is the next run expected at 289.
        /// </summary>
        static string Tasks(string enabled, string lastRun)
        {
            return "<tasks><task folder='\\Microsoft\\Windows\\WindowsBackup' name='AutomaticBackup' enabled='" + enabled + "' lastRunTime='" + lastRun
                + "' nextRunTime='2026-12-20T19:00:00'/><task folder='\\TVT' name='LaunchRnR' nextRunTime='2026-12-20T12:00:00'/></tasks>";
        }

        static string IniAt(DateTime time)
        {
            // The "s" format writes 2026-12-01T10:00:00 for the date used at 275, which comes back
            // as 12/01/2026 10:00:00.
            return "[System backup & recovery]\r\nV_time=" + time.ToString("s") + "\r\n";
        }

        /// <summary>A Windows 7 machine with the backup tool installed; its log's Running line ends with <paramref name="running"/>.</summary>
        static Machine RnR(string running)
        {
            Machine machine = SoftwareUpdateTests.Pc("6.1", "ThinkPad T14").File("tasks.xml", Tasks("true", "2026-11-29T19:00:00"));
            // InstallPath, BackupsCanceled 2 and BackupUSB "1" reappear at 289 as the folder, "2"
            // and "USB Hard Drive"; the log's last line ends with the argument that the alert
            // tests vary.
            return machine.Reg(RnRKey, "InstallPath", machine.Folder).Reg(RnRKey + @"\Settings\Usage", "BackupsCanceled", 2).Reg(RnRKey + @"\Settings\Backup", "BackupUSB", "1")
                .File(@"C:\swshare\rr.log", "2026/12/06 12:00:01 RescueRecovery: update task=\"LaunchRnR\" trigger=RnRTrigger triggertype=daily time=2026-12-06 12:00:00\r\n"
                    + "2026/12/06 12:00:05 RescueRecovery: Running: C:\\RnR\\rrstrigger.exe " + running + "\r\n");
        }

        static string Join(IEnumerable<string> values)
        {
            return string.Join(" ", values);
        }

        static string Alerts()
        {
            // One alert gives its name alone, and no alert gives an empty string.
            return Join(BackupBusiness.GetAlertsBackup().Select(a => a["Name"]));
        }

        [Fact]
        public void WindowsBackupTakesTheLaterOfTaskAndRegistry()
        {
            using (Machine machine = new Machine().File("tasks.xml", Tasks("true", "2026-11-29T19:00:00")).Reg(Status, "LastSuccess", success))
            {
                Assert.Equal("true 11/29/2026 19:00:00 12/20/2026 19:00:00", Join(BackupBusiness.GetWindowsBackupInformation().Values));
                machine.File("tasks.xml", Tasks("false", "2026-11-01T19:00:00"));
                // With the task disabled and last run 1 Nov, the registry's 22 Nov wins, so the
                // middle value is IsFirstWinBkp's text and the next run is blank.
                Assert.Equal("false " + BackupBusiness.IsFirstWinBkp() + " ", Join(BackupBusiness.GetWindowsBackupInformation().Values));
            }
        }

        [Fact]
        public void FirstWinBkpIsTheLastSuccessInLocalTime()
        {
            using (Machine machine = new Machine())
            {
                Assert.Equal("", BackupBusiness.IsFirstWinBkp());
                machine.Reg(Status, "LastSuccess", success);
                // The expected text uses FromFileTime, the local time, in en-US month/day order.
                Assert.Equal(DateTime.FromFileTime(success).ToString("MM/dd/yyyy HH:mm:ss", new CultureInfo("en-US")), BackupBusiness.IsFirstWinBkp());
            }
        }

        [Fact]
        public void RnRWithoutTheToolReadsSSStatusAndOneKey()
        {
            // No Rescue and Recovery key, so the last backup comes from V_time in the ini, and
            // oneKeyPath is the OneKey2 InstallPath followed by "/OneKey Recovery.exe".
            using (new Machine().File(Ini, IniAt(new DateTime(2026, 12, 1, 10, 0, 0))).Reg(BackupBusiness.KeyWindowsRegistryOneKey2, "InstallPath", "OKR"))
            {
                Dictionary<string, string> rnr = BackupBusiness.GetRnRInformation();
                Assert.Equal("false 12/01/2026 10:00:00 OKR/OneKey Recovery.exe", Join(new[] { rnr["rnrInstaled"], rnr["rnrLastBackup"], rnr["oneKeyPath"] }));
            }
        }

        [Fact]
        public void RnRReadsRegistryLogAndTask()
        {
            using (Machine machine = RnR("-backup scheduled"))
            {
                machine.Reg(RnRKey + @"\Backups\Local\0", "DisplayDate", "12/01/2026").Reg(RnRKey + @"\Backups\Local\0", "DisplayTime", "10:00:00")
                    .Reg(RnRKey + @"\Backups\Local\1", "DisplayDate", "12/05/2026").Reg(RnRKey + @"\Backups\Local\1", "DisplayTime", "11:00:00");
                // Of the two local backups, the expected last backup is entry 1, 12/05/2026
                // 11:00:00.
                Assert.Equal("true  2 USB Hard Drive " + machine.Folder + " true 12/20/2026 12:00:00 12/05/2026 11:00:00", Join(BackupBusiness.GetRnRInformation().Values));
                File.Delete(Path.Combine(machine.Folder, @"C:\swshare\rr.log"));
                // Without the log, the values that followed the folder become false and two
                // blanks.
                Assert.Equal("true  2 USB Hard Drive false  ", Join(BackupBusiness.GetRnRInformation().Values));
            }
        }

        [Fact]
        public void FileHistoryOnWindows8ReadsTheHelper()
        {
            // On 6.2 a helper status of 0x2 reads as on, 0x1 as off and a line without Status as
            // off; on 6.1 even 0x3 reads as off.
            using (Machine machine = SoftwareUpdateTests.Pc("6.2", "ThinkPad T14").File("filehistory", "Status: 0x2\r\n"))
            {
                Assert.True(BackupBusiness.isFileHistory());
                machine.File("filehistory", "Status: 0x1\r\n");
                Assert.False(BackupBusiness.isFileHistory());
                machine.File("filehistory", "Erro: not found\r\n");
                Assert.False(BackupBusiness.isFileHistory());
            }
            using (SoftwareUpdateTests.Pc("6.1", "ThinkPad T14").File("filehistory", "Status: 0x3\r\n"))
                Assert.False(BackupBusiness.isFileHistory());
        }

        [Fact]
        public void FileHistoryOLDReadsTheConfiguration()
        {
            // XmlDocument.Load reads the path as a URI, so its backslashes are folders.
            using (Machine machine = new Machine().File("Local/Microsoft/Windows/FileHistory/Configuration/Config1.xml", "<DataProtectionUserConfig><DPStatus>Enabled</DPStatus></DataProtectionUserConfig>"))
            {
                // APPDATA is pointed at a Roaming folder beside the Local tree the configuration
                // was written into.
                Environment.SetEnvironmentVariable("APPDATA", Path.Combine(machine.Folder, "Roaming"));
                Assert.True(BackupBusiness.isFileHistoryOLD());
            }
        }

        [Fact]
        public void BackupDataJoinsWindowsRnRAndFileHistory()
        {
            // A 6.2 PC with the task enabled and FileHistory status 0x3, but no Rescue and
            // Recovery key; the joined row ends with the DIV marker.
            using (SoftwareUpdateTests.Pc("6.2", "ThinkPad T14").File("tasks.xml", Tasks("true", "2026-11-29T19:00:00")).File("filehistory", "Status: 0x3\r\n"))
            {
                Dictionary<string, string> row = BackupBusiness.GetBackupData().Single();
                Assert.Equal("true false true DIV", Join(new[] { row["winStatus"], row["rnrInstaled"], row["isFileHistory"], row["DIV"] }));
            }
            // Neither scheduled task: both sources give ERRO, and so does the joined row.
            using (RnR("-backup scheduled").File("tasks.xml", "<tasks/>"))
                Assert.True(BackupBusiness.GetBackupData().Single().ContainsKey("ERRO"));
        }

        [Fact]
        public void AlertsFollowToolsAndBackupAge()
        {
            // With no ini and no Rescue and Recovery key, the alert is NoTools; an ini 45 days old
            // gives 30days and one 90 days old gives 60days; on 6.2, a disabled task with
            // FileHistory off gives FHDisabled.
            using (SoftwareUpdateTests.Pc("6.1", "ThinkPad T14").File("tasks.xml", Tasks("true", "2026-11-29T19:00:00")))
                Assert.Equal("NoTools", Alerts());
            using (SoftwareUpdateTests.Pc("6.1", "ThinkPad T14").File("tasks.xml", Tasks("true", "2026-11-29T19:00:00")).File(Ini, IniAt(DateTime.Now.AddDays(-45))))
                Assert.Equal("30days", Alerts());
            using (SoftwareUpdateTests.Pc("6.1", "ThinkPad T14").File("tasks.xml", Tasks("true", "2026-11-29T19:00:00")).File(Ini, IniAt(DateTime.Now.AddDays(-90))))
                Assert.Equal("60days", Alerts());
            using (SoftwareUpdateTests.Pc("6.2", "ThinkPad T14").File("tasks.xml", Tasks("false", "2026-11-29T19:00:00")).File("filehistory", "Status: 0x1\r\n"))
                Assert.Equal("FHDisabled", Alerts());
        }

        [Fact]
        public void AlertsTellADisabledToolFromAFirstBackup()
        {
            // The same setup differs only in the log's Running line: "-backup scheduled" gives
            // FirstBackup, while "scheduled backups disabled" counts as no tool.
            using (RnR("-backup scheduled"))
                Assert.Equal("FirstBackup", Alerts());
            using (RnR("scheduled backups disabled"))
                Assert.Equal("NoTools", Alerts());
        }

        [Fact]
        public void RunOKRStartsTheProgramOfTheRegistry()
        {
            using (Machine machine = new Machine())
            {
                // With no OneKey InstallPath, RunOKR reports false; fhsetup.exe from beside the
                // BackupBusiness assembly is then copied in as the program it starts.
                Assert.Equal("false", BackupBusiness.RunOKR()["Result"]);
                File.Copy(Path.Combine(Path.GetDirectoryName(typeof(BackupBusiness).Assembly.Location), "FileHistory", "fhsetup.exe"), Path.Combine(machine.Folder, "OneKey Recovery.exe"));
                machine.Reg(BackupBusiness.KeyWindowsRegistryOneKey, "InstallPath", machine.Folder);
                Assert.Equal("true", BackupBusiness.RunOKR()["Result"]);
            }
        }

        [Fact]
        public void ConvertersReadTicksDecimalPairsAndDayCounts()
        {
            // 0x174876E800 is 100,000,000,000 ticks, that is 10,000 seconds, so the result is
            // 02:46:40 on day one.
            Assert.Equal(new DateTime(1, 1, 1, 2, 46, 40), BackupBusiness.mConvertHexToUTCDateTime("174876E800"));
            // The ticks of a date written in hex come back as its date part only, in
            // month/day/year order.
            Assert.Equal("11/29/2025", BackupBusiness.mConvertHexToUTCDateTime2(new DateTime(2025, 11, 29, 15, 0, 0).Ticks.ToString("X")));
            Assert.Equal(new DateTime(2026, 1, 20), BackupBusiness.mDecimalToUTCDateTime("505630313230"));
            Assert.Equal(new DateTime(1, 9, 24), BackupBusiness.HexToDate("0A0100"));
        }
    }
}
