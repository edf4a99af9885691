/*
 * Checks that GetOperatingSystem joins WMI caption and WinSAT data, an update registry setting,
 * the WindowsUpdateClient event log and a restore point log into one row.
 */
using System;
using System.Linq;
using Xunit;

namespace Business.Tests
{
    public class OperatingSystemTests
    {
        [Fact]
        public void GetOperatingSystemJoinsWmiScoresUpdatesAndRestorePoints()
        {
            DateTime last = new DateTime(2026, 12, 2, 8, 0, 0);
            using (new Machine().Cimv2("Win32_OperatingSystem", "<instance Caption='Windows 10 Pro'/>").Cimv2("Win32_WinSAT", "<instance WinSPRLevel='5.9' WinSATAssessmentState='1'/>")
                .Reg(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update", "AUOptions", 4)
                .File("events/Microsoft-Windows-WindowsUpdateClient%4Operational.xml",
                    "<Events>" + MemoryTests.Event(40, last.AddDays(-1), 1) + MemoryTests.Event(40, last, 1) + MemoryTests.Event(19, last.AddHours(1), 1) + "</Events>")
                .File("local/LSC/RestorePoint/log/logRestorePoint.fit",
                    "<ArrayOfRestorePointLOG><RestorePointLOG><Description>Update</Description><DateEvent>2026-12-01T09:30:00</DateEvent></RestorePointLOG></ArrayOfRestorePointLOG>"))
            {
                var row = SystemInfo.OperatingSystem.GetOperatingSystem().Single();
                Assert.Equal("Windows 10 Pro", row["Name"]);
                Assert.Equal("5.9", row["BaseScore"]);
                Assert.Equal("Valid", row["AssessmentState"]);
                Assert.Equal("True", row["AutomaticUpdates"]);
                Assert.Equal("12/02/2026 08:00:00", row["Lastchecked"]);
                // Only the restore point log file under local/LSC is set up, and
                // SystemRestoreEnabled is expected to be True from it.
                Assert.Equal("True", row["SystemRestoreEnabled"]);
            }
        }
    }
}
