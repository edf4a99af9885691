/*
 * Tests the configuration history readers for hardware, services, startup commands, critical
 * events and restore points against a Machine whose WMI classes are replaced between calls. The
 * three change logs return nothing on their first call. After Cimv2 rewrites a class, they report
 * each difference as an Add, Remove or Update row, which the by-day and by-month queries then find
 * for today but not for a year earlier. Critical events and restore points give rows from the
 * first call and are checked for filtering, date text, order and lookup by day and month.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Business.Tests
{
    public class ConfHistoryTests
    {
        /// <summary>
        /// Day and month come without leading zeros, e.g. "5" rather than "05", the same form the
        /// by-day and by-month queries are given elsewhere in this class, such as "5" and "12".
        /// </summary>
        static readonly string Today = DateTime.Today.Day.ToString(), Month = DateTime.Today.Month.ToString(), Year = DateTime.Today.Year.ToString();

        /// <summary>
        /// Reduces each row to "Name:Command", where Command holds the change kind, and sorts the
        /// result so the assertions don't depend on the order in which the history returns its
        /// rows.
        /// </summary>
        static string[] Changes(List<Dictionary<string, string>> rows)
        {
            return rows.Select(r => r["Name"] + ":" + r["Command"]).OrderBy(s => s).ToArray();
        }

        [Fact]
        public void HardwareChangesAreLoggedFromTheSecondRun()
        {
            // First snapshot: Reader is in Error and Pad is OK.
            using (Machine machine = new Machine().Cimv2("Win32_PnPEntity",
                "<instance DeviceId='PCI\\1' Name='Reader' Description='Card' Status='Error'/>",
                "<instance DeviceId='PCI\\2' Name='Pad' Description='Touch' Status='OK'/>"))
            {
                // The first read only records the snapshot, so it reports no change.
                Assert.Empty(ConfHistoryHardwareChangeBusiness.GetProgramHardwareChangeData());
                // Second snapshot: Reader's Status moves to OK, Pad disappears and Mouse appears
                // with a USB\ device id.
                machine.Cimv2("Win32_PnPEntity",
                    "<instance DeviceId='PCI\\1' Name='Reader' Description='Card' Status='OK'/>",
                    "<instance DeviceId='USB\\3' Name='Mouse' Description='USB mouse' Status='OK'/>");
                var log = ConfHistoryHardwareChangeBusiness.GetProgramHardwareChangeData();
                // Name joins the device Name with its Description in parentheses, e.g. "Mouse(USB
                // mouse)", and each of the three differences yields one row.
                Assert.Equal(new[] { "Mouse(USB mouse):Add", "Pad(Touch):Remove", "Reader(Card):Update" }, Changes(log));
                // Mouse, the only device whose DeviceId starts with USB\, is the one expected to
                // carry IsUSB "True".
                Assert.Equal("True", log.Single(r => r["Name"].StartsWith("Mouse"))["IsUSB"]);
                Assert.Equal(3, ConfHistoryHardwareChangeBusiness.GetProgramHardwareChangeDataByDay(Today, Month, Year).Count);
                // The same month one year back finds nothing, so the month query also filters by
                // year.
                Assert.Empty(ConfHistoryHardwareChangeBusiness.GetProgramHardwareChangeDataByMonth(Month, (DateTime.Today.Year - 1).ToString()));
            }
        }

        [Fact]
        public void ServiceChangesAreLoggedFromTheSecondRun()
        {
            // All four services start Running; a, b and e are Auto and d is Manual.
            using (Machine machine = new Machine().Cimv2("Win32_Service",
                "<instance Name='a' Caption='Alpha' State='Running' StartMode='Auto'/>",
                "<instance Name='b' Caption='Beta' State='Running' StartMode='Auto'/>",
                "<instance Name='d' Caption='Delta' State='Running' StartMode='Manual'/>",
                "<instance Name='e' Caption='Epsilon' State='Running' StartMode='Auto'/>"))
            {
                Assert.Empty(ConfHistoryInitServiceBusiness.GetProgramInitServiceData());
                // Expected kinds per service: Alpha, still present but now Manual, counts as
                // Remove; Beta is gone, Remove; Gamma is new, Add; Delta, switched from Manual to
                // Auto, counts as Add; Epsilon stays Auto but is Stopped, Update.
                machine.Cimv2("Win32_Service",
                    "<instance Name='a' Caption='Alpha' State='Stopped' StartMode='Manual'/>",
                    "<instance Name='c' Caption='Gamma' State='Running' StartMode='Auto'/>",
                    "<instance Name='d' Caption='Delta' State='Running' StartMode='Auto'/>",
                    "<instance Name='e' Caption='Epsilon' State='Stopped' StartMode='Auto'/>");
                Assert.Equal(new[] { "Alpha:Remove", "Beta:Remove", "Delta:Add", "Epsilon:Update", "Gamma:Add" }, Changes(ConfHistoryInitServiceBusiness.GetProgramInitServiceData()));
                Assert.Equal(5, ConfHistoryInitServiceBusiness.GetProgramInitServiceDataByMonth(Month, Year).Count);
                // Today's day and month a year back give nothing, so the day query filters on the
                // year as well.
                Assert.Empty(ConfHistoryInitServiceBusiness.GetProgramInitServiceDataByDay(Today, Month, (DateTime.Today.Year - 1).ToString()));
            }
        }

        [Fact]
        public void StartupChangesAreLoggedFromTheSecondRun()
        {
            using (Machine machine = new Machine().Cimv2("Win32_StartupCommand",
                "<instance Name='Sync' Caption='Sync' Command='sync.exe' Description='Sync'/>"))
            {
                Assert.Empty(ConfHistoryStartupBusiness.GetProgramStartupData());
                // Replacing Sync with Tray gives one Remove and one Add; no entry is in both
                // snapshots, so there is no Update.
                machine.Cimv2("Win32_StartupCommand", "<instance Name='Tray' Caption='Tray' Command='tray.exe' Description='Tray'/>");
                Assert.Equal(new[] { "Sync:Remove", "Tray:Add" }, Changes(ConfHistoryStartupBusiness.GetProgramStartupData()));
                Assert.Equal(2, ConfHistoryStartupBusiness.GetProgramStartupDataByDay(Today, Month, Year).Count);
                Assert.Empty(ConfHistoryStartupBusiness.GetProgramStartupDataByMonth(Month, (DateTime.Today.Year - 1).ToString()));
            }
        }

        [Fact]
        public void CriticalEventsKeepApplicationErrorsByTheirDate()
        {
            // Only the first instance should be kept: the second has another SourceName and the
            // third sits in the System log.
            using (Machine machine = new Machine().Cimv2("Win32_NTLogEvent",
                "<instance Logfile='Application' SourceName='Application Error' Message='crash' TimeGenerated='20261205103000.000000-000'/>",
                "<instance Logfile='Application' SourceName='MsiInstaller' Message='installed' TimeGenerated='20261205103000.000000-000'/>",
                "<instance Logfile='System' SourceName='Application Error' Message='other log' TimeGenerated='20261205103000.000000-000'/>"))
            {
                var row = ConfHistoryCriticalEvents.GetCriticalEventsData().Single();
                // Date is written month first from TimeGenerated, and Type is "EventCritical".
                Assert.Equal(new[] { "crash", "12/05/2026", "EventCritical" }, new[] { row["Description"], row["Date"], row["Type"] });
                machine.Cimv2("Win32_NTLogEvent",
                    "<instance Logfile='Application' SourceName='Application Error' Message='crash' TimeGenerated='20261205103000.000000-000'/>",
                    "<instance Logfile='Application' SourceName='Windows Error Reporting' Message='report&#13;&#10;APPCRASH' TimeGenerated='20261209184500.000000-000'/>");
                // Rows come newest first, the CR LF in the report message becomes {BR}, and the
                // crash, present in both snapshots, appears once.
                Assert.Equal(new[] { "report{BR}APPCRASH", "crash" }, ConfHistoryCriticalEvents.GetCriticalEventsData().Select(r => r["Description"]));
                // Day "5" matches only the crash, since the report is dated the 9th.
                Assert.Equal("crash", ConfHistoryCriticalEvents.GetCriticalEventsDataByDay("5", "12", "2026").Single()["Description"]);
                Assert.Equal(2, ConfHistoryCriticalEvents.GetCriticalEventsDataByMonth("12", "2026").Count);
                // The crash has rolled out of the Windows log: the history keeps it once.
                machine.Cimv2("Win32_NTLogEvent",
                    "<instance Logfile='Application' SourceName='Windows Error Reporting' Message='report&#13;&#10;APPCRASH' TimeGenerated='20261209184500.000000-000'/>");
                Assert.Equal(new[] { "report{BR}APPCRASH", "crash" }, ConfHistoryCriticalEvents.GetCriticalEventsData().Select(r => r["Description"]));
            }
            // The log's UTC time is dated in the machine's zone.
            string zone = Environment.GetEnvironmentVariable("TZ");
            // TZ is changed so the conversion of the event time to local time can be checked in a
            // zone behind UTC.
            Environment.SetEnvironmentVariable("TZ", "America/Sao_Paulo");
            // TimeZoneInfo caches the local zone, so the cache is cleared for the new TZ to take
            // effect.
            TimeZoneInfo.ClearCachedData();
            try
            {
                using (new Machine().Cimv2("Win32_NTLogEvent",
                    "<instance Logfile='Application' SourceName='Application Error' Message='crash' TimeGenerated='20261205013000.000000-000'/>"))
                {
                    // 01:30 UTC on the 5th is 22:30 on the 4th at UTC−3, so the row is dated the
                    // 4th and found by the day-4 query.
                    Assert.Equal("12/04/2026", ConfHistoryCriticalEvents.GetCriticalEventsData().Single()["Date"]);
                    Assert.Equal("crash", ConfHistoryCriticalEvents.GetCriticalEventsDataByDay("4", "12", "2026").Single()["Description"]);
                }
            }
            finally
            {
                // Runs even when an assertion fails; restoring a null value removes the variable,
                // and the cache is cleared again so later tests see the original zone.
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void RestorePointsAreListedByCreationTime()
        {
            // Restore points are read from the SystemRestore class of root\DEFAULT rather than
            // root\CIMV2.
            using (Machine machine = new Machine().Wmi(@"root\DEFAULT", "SystemRestore",
                "<instance Description='Update' CreationTime='20261201093000.000000-000'/>"))
            {
                // Unlike the critical events' date, this Date keeps hours and minutes.
                Assert.Equal("12/01/2026 09:30", ConfHistoryRestorePointBusiness.GetRestorePointData().Single()["Date"]);
                machine.Wmi(@"root\DEFAULT", "SystemRestore",
                    "<instance Description='Update' CreationTime='20261201093000.000000-000'/>",
                    "<instance Description='Install' CreationTime='20261110141500.000000-000'/>");
                Assert.Equal(new[] { "Update", "Install" }, ConfHistoryRestorePointBusiness.GetRestorePointData().Select(r => r["Description"]));
                Assert.Equal("Install", ConfHistoryRestorePointBusiness.GetRestorePointDataByMonth("11", "2026").Single()["Description"]);
                // Day 2 holds no point, since Update is on day 1 and Install is in the previous
                // month.
                Assert.Empty(ConfHistoryRestorePointBusiness.GetRestorePointDataByDay("2", "12", "2026"));
            }
        }
    }
}
