/*
 * Tests the software-update business against a fake Machine built fresh in each using block from
 * chained registry values, files and WMI instances, which is disposed when the block ends. Pc
 * supplies OS and product data, LastUpdate supplies the PowerShell output that carries the Windows
 * Update date, and Names flattens alert lists into one string to compare.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Business.Tests
{
    public class SoftwareUpdateTests
    {
        /// <summary>
        /// Registry keys the business reads: the automatic-update policy holding AUOptions, the App
        /// Paths entry whose Path names the tool's folder, and the key holding the tool's last
        /// check time.
        /// </summary>
        const string AutoUpdate = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update";
        const string AppPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\tvsu.exe";
        const string History = @"SOFTWARE\Lenovo\System Update";

        /// <summary>A machine of the given OS version and product version (e.g. "ThinkPad T14").</summary>
        internal static Machine Pc(string osVersion, string product)
        {
            // Win32_BIOS is registered with no instances; the product string sits in the Version
            // attribute of Win32_ComputerSystemProduct, and it alone decides the tool alerts
            // below.
            return new Machine().Cimv2("Win32_OperatingSystem", "<instance Caption='Microsoft Windows' Version='" + osVersion + "'/>")
                .Cimv2("Win32_BIOS").Cimv2("Win32_ComputerSystemProduct", "<instance Version='" + product + "'/>");
        }

        static string LastUpdate(DateTime date)
        {
            // The "s" format writes the date as sortable yyyy-MM-ddTHH:mm:ss inside a QueryHistory
            // output, as a typed datetime property.
            return "<powershell><output match='QueryHistory'><object><property name='Date' type='datetime'>" + date.ToString("s") + "</property></object></output></powershell>";
        }

        static string Names(List<Dictionary<string, string>> alerts)
        {
            return string.Join(" ", alerts.Select(a => a["Name"]));
        }

        [Fact]
        public void WindowsUpdateInformationReadsAUOptionsAndTheLastUpdate()
        {
            using (new Machine().Reg(AutoUpdate, "AUOptions", 4).File("powershell.xml", LastUpdate(new DateTime(2026, 11, 20, 8, 0, 0))))
            {
                // The directory is created before the call, and PreLoad is then expected to read
                // True.
                System.IO.Directory.CreateDirectory(SoftwareUpdateBusiness.PathPreLoadTVSU);
                Dictionary<string, string> info = SoftwareUpdateBusiness.GetWindowsUpdateInformation();
                // AUOptions 4 gives status "4" and auto-download "true"; the stored date comes
                // back as month/day/year with a 24-hour time.
                Assert.Equal("4 true True 11/20/2026 08:00:00", string.Join(" ", info["winIDStatus"], info["winAutoDownloadUpdates"], info["PreLoad"], info["winDtLastUpdate"]));
            }
            // With nothing configured, the status falls to 0, auto-download to false and the
            // last-update date to an empty string.
            using (new Machine())
                Assert.Equal("0 false ", string.Join(" ", SoftwareUpdateBusiness.GetWindowsUpdateInformation().Values));
        }

        [Fact]
        public void PathTVSUFallsBackToWow6432Node()
        {
            using (Machine machine = new Machine())
            {
                Assert.Equal("", SoftwareUpdateBusiness.PathTVSU());
                // Only the Wow6432Node copy of the key is set, so the result shows PathTVSU
                // falling back to it when the native key is absent.
                machine.Reg(AppPath.Replace("SOFTWARE", @"SOFTWARE\Wow6432Node"), "Path", @"C:\SU\");
                Assert.Equal(@"C:\SU\", SoftwareUpdateBusiness.PathTVSU());
            }
        }

        [Fact]
        public void TVSUIsInstalledOnlyWithItsPathAndHistory()
        {
            using (Machine machine = new Machine().Reg(AppPath, "Path", @"C:\SU\"))
            {
                // A Path alone is not enough: installed stays false, and the date and app folder
                // stay empty until the last-check value exists.
                Assert.Equal("false  ", string.Join(" ", SoftwareUpdateBusiness.GetTVSUInformation().Values));
                machine.Reg(History, "LastCheckForUpdatesDateTime", "2026-10-05 09:15:00");
                Assert.Equal(@"true 10/05/2026 09:15:00 C:\SU\", string.Join(" ", SoftwareUpdateBusiness.GetTVSUInformation().Values));
            }
        }

        [Fact]
        public void SUDataJoinsBothInOneRow()
        {
            // The last-check value is empty, yet the tool is still reported installed, so the
            // value's presence counts rather than its content.
            using (new Machine().Reg(AppPath, "Path", @"C:\SU\").Reg(History, "LastCheckForUpdatesDateTime", ""))
            {
                Dictionary<string, string> row = SoftwareUpdateBusiness.GetSUData().Single();
                // The row keeps this key order: three Windows Update keys, three tool keys, then
                // DIV.
                Assert.Equal("winIDStatus winAutoDownloadUpdates winDtLastUpdate tvsuInstalled tvsuDtLastUpdate tvsuApp DIV", string.Join(" ", row.Keys));
                Assert.Equal("true", row["tvsuInstalled"]);
            }
        }

        [Fact]
        public void WindowsUpdateAlertsFollowAgeAndAUOptions()
        {
            using (new Machine())
                Assert.Equal("NeverUpdateWU NoAutomaticUpdateWU", Names(SoftwareUpdateBusiness.GetAlertsWU()));
            // AUOptions 3 still raises NoAutomaticUpdateWU; 45 days back passes the 30-day mark
            // but not the 60-day one.
            using (new Machine().Reg(AutoUpdate, "AUOptions", 3).File("powershell.xml", LastUpdate(DateTime.Now.AddDays(-45))))
                Assert.Equal("30daysWU NoAutomaticUpdateWU", Names(SoftwareUpdateBusiness.GetAlertsWU()));
            using (new Machine().Reg(AutoUpdate, "AUOptions", 4).File("powershell.xml", LastUpdate(DateTime.Now.AddDays(-90))))
                Assert.Equal("60daysWU", Names(SoftwareUpdateBusiness.GetAlertsWU()));
        }

        [Fact]
        public void TVSUAlertsSkipIdeaPadAndFollowAge()
        {
            // This product string gets no tool alerts at all, even with nothing installed; the
            // next one reports the tool as not installed.
            using (Pc("6.1", "IdeaPad 5"))
                Assert.Empty(SoftwareUpdateBusiness.GetAlertsTVSU());
            using (Pc("6.1", "ThinkPad T14"))
                Assert.Equal("NotInstaledTVSU", Names(SoftwareUpdateBusiness.GetAlertsTVSU()));
            using (Pc("6.1", "ThinkPad T14").Reg(AppPath, "Path", @"C:\SU\").Reg(History, "LastCheckForUpdatesDateTime", ""))
                Assert.Equal("NeverUpdateTVSU", Names(SoftwareUpdateBusiness.GetAlertsTVSU()));
            using (Pc("6.1", "ThinkPad T14").Reg(AppPath, "Path", @"C:\SU\").Reg(History, "LastCheckForUpdatesDateTime", DateTime.Now.AddDays(-45).ToString("s")))
                Assert.Equal("30daysTVSU", Names(SoftwareUpdateBusiness.GetAlertsTVSU()));
            using (Pc("6.1", "ThinkPad T14").Reg(AppPath, "Path", @"C:\SU\").Reg(History, "LastCheckForUpdatesDateTime", DateTime.Now.AddDays(-90).ToString("s")))
                Assert.Equal("60daysTVSU", Names(SoftwareUpdateBusiness.GetAlertsTVSU()));
        }
    }
}
