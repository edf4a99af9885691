/*
 * Tests the configuration history, which compares each run's programs and WMI state with the
 * previous run's and logs the differences with the date. Programs builds fake PowerShell output of
 * uninstall entries. Each test needs two runs: the first records a baseline and the second, after
 * the inputs change, logs Add, Remove, Update or System rows that are then queried by day, month
 * or calendar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Business.Tests
{
    public class ConfHistorySoftwareTests
    {
        static string Programs(params string[] programs)
        {
            // Each entry is "Name Version", split at the space; PSChildName is the lower-cased
            // name.
            return "<powershell><output match='Uninstall'>" + string.Concat(programs.Select(p => p.Split(' ')).Select(p =>
                "<object><property name='DisplayName'>" + p[0] + "</property><property name='PSChildName'>" + p[0].ToLower()
                + "</property><property name='DisplayVersion'>" + p[1] + "</property></object>")) + "</output></powershell>";
        }

        [Fact]
        public void SecondRunLogsAddRemoveAndUpdateForTheDayAndMonth()
        {
            using (Machine machine = new Machine().File("powershell.xml", Programs("Zip 1", "Vlc 3.0")))
            {
                // The first run only records the baseline.
                Assert.Empty(ConfHistorySoftwareChangeBusiness.GetProgramSoftwareChangeData());
                // Against the baseline, Zip is removed, Vlc goes from 3.0 to 3.1 and Editor is
                // added, which is three changes.
                machine.File("powershell.xml", Programs("Vlc 3.1", "Editor 8"));
                ConfHistorySoftwareChangeBusiness.GetProgramSoftwareChangeData();
                DateTime now = DateTime.Now;
                List<Dictionary<string, string>> day = ConfHistorySoftwareChangeBusiness.GetProgramSoftwareChangeDataByDay(now.Day.ToString(), now.Month.ToString(), now.Year.ToString());
                Assert.Equal(new[] { "Add Editor", "Remove Zip", "Update Vlc" }, day.Select(r => r["Command"] + " " + r["Name"]).OrderBy(c => c));
                Assert.Equal(3, ConfHistorySoftwareChangeBusiness.GetProgramSoftwareChangeDataByMonth(now.Month.ToString(), now.Year.ToString()).Count);
                // AddMonths carries December into January of the next year, so the empty month
                // query also holds at the end of the year.
                Assert.Empty(ConfHistorySoftwareChangeBusiness.GetProgramSoftwareChangeDataByMonth(now.AddMonths(1).Month.ToString(), now.AddMonths(1).Year.ToString()));
            }
        }

        [Fact]
        public void CalendarJoinsAllSixSourcesAfterTwoForcedRuns()
        {
            using (Machine machine = new Machine())
            {
                // WMI datetime text for midnight today, in the form yyyyMMddHHmmss.ffffff and a
                // minute offset.
                string now = DateTime.Now.ToString("yyyyMMdd") + "000000.000000-000";
                machine.File("powershell.xml", Programs("Vlc 3.0"))
                    .Cimv2("Win32_NTLogEvent", "<instance Logfile='Application' SourceName='Application Error' TimeGenerated='" + now + "' Message='app.exe failed'/>")
                    .Cimv2("Win32_PnPEntity", "<instance DeviceId='USB\\1' Name='Camera' Description='Camera' Status='OK'/>")
                    .Cimv2("Win32_Service", "<instance Name='Spooler' Caption='Print Spooler' State='Running' StartMode='Auto'/>")
                    .Cimv2("Win32_StartupCommand", "<instance Name='Sync' Description='Sync' Command='sync.exe'/>")
                    .Wmi(@"root\DEFAULT", "SystemRestore", "<instance Description='Installed app' CreationTime='" + now + "'/>");
                // The first forced run records the baseline for all sources.
                ConfHistoryBusiness.GetConfHistoryForcedData();
                // A device fails, a service turns manual, a startup program comes and a program updates.
                System.IO.File.WriteAllText("wmi.xml", System.IO.File.ReadAllText("wmi.xml").Replace("\"OK\"", "\"Error\"").Replace("Auto", "Manual")
                    .Replace("<instance Name=\"Sync\"", "<instance Name=\"Chat\" Command=\"chat.exe\" /><instance Name=\"Sync\""));
                machine.File("powershell.xml", Programs("Vlc 3.1"));
                ConfHistoryBusiness.GetConfHistoryForcedData();

                List<Dictionary<string, string>> rows = ConfHistoryBusiness.GetConfHistoryData(DateTime.Now.Month.ToString(), DateTime.Now.Year.ToString());
                // The event log error and the restore point give one row each; the device,
                // service, startup and program changes give the four System rows.
                Assert.Equal(new[] { "EventCritical", "Restore", "System", "System", "System", "System" }, rows.Select(r => r["Type"]).OrderBy(t => t));
            }
        }
    }
}
