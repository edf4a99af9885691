/*
 * Tests BatteryBusiness on a fake Machine with WMI instances, registry values and files. Laptop
 * sets the Windows version and product family and installs the power manager with its informer
 * DLL, and Batteries writes the battery.xml the tests read back. The tests cover the smart-battery
 * path on 6.2 and later, the informer path on 6.1, the Energy Management path with its batterymode
 * flags, and the alerts each path gives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Business.Tests
{
    public class BatteryTests
    {
        /// <summary>
        /// The key's default value holds the power manager folder, C:\PM.
        /// </summary>
        const string PowerManager = @"SOFTWARE\Lenovo\PWRMGRV\Path";
        /// <summary>
        /// A full charge of 42.5 against a design of 50 is 85%, the expected Capacity; with these
        /// dates the expected Warranty is 04/10/2025.
        /// </summary>
        const string Main = "<battery slot='1' barCode='B1' name='N1' health='Green' remainingPercent='85' designCapacity='50' fullChargeCapacity='42.5' manufactureDate='2024-01-10' firstUsedDate='2024-06-15'/>";

        /// <summary>A machine with the given Windows version and family, the power manager installed with its informer.</summary>
        static Machine Laptop(string version, string family = "Notebook")
        {
            // The OS Version picks the battery path and the product Version carries the family,
            // such as "IdeaPad 14".
            Machine machine = new Machine().Cimv2("Win32_OperatingSystem", "<instance Version='" + version + "'/>").Cimv2("Win32_BIOS")
                .Cimv2("Win32_ComputerSystemProduct", "<instance Version='" + family + " 14'/>").Reg(PowerManager, "", @"C:\PM");
            // Copies the informer DLL from the test output folder into the power manager folder.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PWMUICtl.dll"), Path.Combine(machine.Folder, @"C:\PM\PWMUICtl.dll"));
            return machine;
        }

        static Machine Batteries(Machine machine, params string[] batteries)
        {
            return machine.File("battery.xml", "<batteries>" + string.Concat(batteries) + "</batteries>");
        }

        static string[] Alerts()
        {
            return BatteryBusiness.GetAlertsBattery().Select(a => a["Type"] + " " + a["Name"]).ToArray();
        }

        [Fact]
        public void GetBatteryDataOnWin8ReadsSmartBattery()
        {
            using (Batteries(Laptop("10.0.19045"), Main))
            {
                var rows = BatteryBusiness.GetBatteryData("Notebook");
                // Green reads as Good, and remainingPercent gives the "85 %" charge; with only one
                // battery given, the second row is Not installed.
                Assert.Equal(new[] { "Good", "85", "04/10/2025", "85 %" }, new[] { rows[0]["Condition"], rows[0]["Capacity"], rows[0]["Warranty"], rows[0]["AtualCharge"] });
                Assert.Equal("Not installed", rows[1]["Condition"]);
            }
        }

        [Fact]
        public void GetBatteryDataBeforeWin8ReadsTheInformer()
        {
            using (Batteries(Laptop("6.1.7601"), Main, "<battery slot='2' health='Blue' designCapacity='50' fullChargeCapacity='52' manufactureDate='2024-05-01' firstUsedDate='2024-03-01'/>"))
            {
                var rows = BatteryBusiness.GetBatteryData("Notebook");
                Assert.Equal(new[] { "Good", "85", "04/10/2025", "B1N1" }, new[] { rows[0]["Condition"], rows[0]["Capacity"], rows[0]["Warranty"], rows[0]["ID"] });
                // Full charge above design is capped; first use before manufacture gives no warranty.
                Assert.Equal(new[] { "BLUE", "100", "" }, new[] { rows[1]["Condition"], rows[1]["Capacity"], rows[1]["Warranty"] });
                Assert.Equal(new[] { "NONCRITICAL BatteryNotDetermined" }, Alerts());
            }
        }

        [Fact]
        public void WithoutThePowerManagerTheSoftwareIsNotInstalled()
        {
            using (new Machine().Cimv2("Win32_OperatingSystem").Cimv2("Win32_BIOS").Cimv2("Win32_ComputerSystemProduct"))
            {
                // With no power manager key there is a single row, and both GetBatteryData and
                // GetBatteryDataIdea flag the software as missing.
                Assert.Equal("false", BatteryBusiness.GetBatteryData("").Single()["BatterySoftwareInstaled"]);
                Assert.Equal(new[] { "NONCRITICAL BatterySoftwareNotInstaled" }, Alerts());
                Assert.Equal("false", BatteryBusiness.GetBatteryDataIdea().Single()["BatterySoftwareInstaled"]);
            }
        }

        [Fact]
        public void MyGetBatteryDataReadsTheInformer()
        {
            using (Batteries(Laptop("6.1.7601"), Main))
            {
                var rows = BatteryBusiness.myGetBatteryData();
                // DesignCapacity gets a " Wh" suffix and the first battery is numbered "main"; the
                // missing second battery has an empty ID.
                Assert.Equal(new[] { "Good", "50 Wh", "main" }, new[] { rows[0]["BatteryCondition"], rows[0]["DesignCapacity"], rows[0]["BatteryNo"] });
                Assert.Equal(new[] { "Not installed", "" }, new[] { rows[1]["BatteryCondition"], rows[1]["ID"] });
            }
        }

        [Fact]
        public void GetValuePWMapsColoursToConditions()
        {
            Func<string, string> condition = colour => BatteryBusiness.GetValuePW(new { Condition = new { MyCondition = colour } }, "Condition", "MyCondition");
            // Colours match without regard to case, so "yellow" gives Fair; Blue comes back
            // upper-cased, and a missing property gives an empty string at 462.
            Assert.Equal(new[] { "Poor", "Fair", "Good", "Not installed", "BLUE" }, new[] { "Red", "yellow", "Green", "NotInstalled", "Blue" }.Select(condition));
            Assert.Equal("", BatteryBusiness.GetValuePW(new { A = 1 }, "B"));
        }

        [Fact]
        public void WorkarroundPathSoftwareAddsAMissingDriveColon()
        {
            // The first path lacks the colon after its drive letter, while the second, already
            // complete, must stay unchanged.
            var list = new List<Dictionary<string, string>> { new Dictionary<string, string> { { "PowerManagerPath", @"C\PM\PWMUI.EXE" } }, new Dictionary<string, string> { { "PowerManagerPath", @"D:\PWMUI.EXE" } } };
            BatteryBusiness.WorkarroundPathSoftware(list);
            Assert.StartsWith(@"C:\", list[0]["PowerManagerPath"]);
            Assert.Equal(@"D:\PWMUI.EXE", list[1]["PowerManagerPath"]);
        }

        [Fact]
        public void GetBatteryDataIdeaAppliesTheBatteryFlags()
        {
            using (var machine = new Machine().Reg(@"SOFTWARE\Wow6432Node\Lenovo\Energy Management", "ENERGY_INSTALLPATH", @"C:\EM\Energy Management.exe")
                .Cimv2("Win32_Battery", "<instance DeviceID='1' Name='A' EstimatedChargeRemaining='70'/>", "<instance DeviceID='2' Name='B'/>").File("batterymode", "MAIN_BAT_BAD\n"))
            {
                var rows = BatteryBusiness.GetBatteryDataIdea();
                // MAIN_BAT_BAD rates only the first battery Poor, and the charge comes from
                // EstimatedChargeRemaining; the install path is read from the Wow6432Node key.
                Assert.Equal(new[] { "Poor", "Good", "70 %" }, new[] { rows[0]["Condition"], rows[1]["Condition"], rows[0]["AtualCharge"] });
                Assert.Equal(@"C:\EM\Energy Management.exe", rows[0]["PowerManagerPath"]);
                // A battery failure rates every battery Fair, before its own flag.
                machine.File("batterymode", "BAT_FAILURE\nMAIN_BAT_BAD\n");
                Assert.Equal(new[] { "Fair", "Fair" }, BatteryBusiness.GetBatteryDataIdea().Select(r => r["Condition"]));
            }
        }

        [Fact]
        public void GetAlertsBatteryOnIdeaPadRatesEachBattery()
        {
            using (Laptop("10.0", "IdeaPad").Reg(@"SOFTWARE\Lenovo\Energy Management", "ENERGY_INSTALLPATH", @"C:\EM\Energy Management.exe")
                .Cimv2("Win32_Battery", "<instance DeviceID='1'/>", "<instance DeviceID='2'/>").File("batterymode", "SECOND_BAT_BAD\n"))
            {
                // SECOND_BAT_BAD makes the second of the two batteries Poor, which gives one
                // critical alert.
                Assert.Equal(new[] { "CRITICAL BatteryPoor" }, Alerts());
            }
        }

        [Fact]
        public void WithoutABatteryIdeaGivesTwoNotInstalledRowsAndNoAlert()
        {
            using (Laptop("10.0", "IdeaPad").Reg(@"SOFTWARE\Lenovo\Energy Management", "ENERGY_INSTALLPATH", @"C:\EM\Energy Management.exe").Cimv2("Win32_Battery"))
            {
                // With no Win32_Battery instances, rows for main and second are still given, and
                // no alert follows.
                Assert.Equal(new[] { "main Not installed", "second Not installed" }, BatteryBusiness.GetBatteryDataIdea().Select(r => r["BatteryNo"] + " " + r["Condition"]));
                Assert.Empty(Alerts());
            }
        }

        [Fact]
        public void GetAlertsBatteryRatesPoorCriticalAndFairNot()
        {
            using (Batteries(Laptop("6.2.9200"), Main.Replace("Green", "Red"), "<battery slot='2' health='Yellow' designCapacity='50' fullChargeCapacity='40'/>"))
            {
                // Red gives a critical Poor alert and Yellow a noncritical Fair one, in battery
                // order.
                Assert.Equal(new[] { "CRITICAL BatteryPoor", "NONCRITICAL BatteryFair" }, Alerts());
            }
        }

        [Fact]
        public void GetWarrantyExtendBatteryAsksTheService()
        {
            var server = new WarrantyService.WarrantyServer(0);
            server.Start();
            // Points the warranty lookup at the local server: the listed product and serial give
            // the end date, and an unknown serial gives null.
            Environment.SetEnvironmentVariable("WARRANTY_SERVICE_URL", server.Url);
            using (new Machine().File("warranty.xml", "<warranties><warranty product='P1' serial='S1' end='2027-05-31'/></warranties>"))
            {
                Assert.Equal(new DateTime(2027, 5, 31), BatteryBusiness.GetWarrantyExtendBattery("P1", "S1"));
                Assert.Null(BatteryBusiness.GetWarrantyExtendBattery("P1", "S2"));
            }
            Environment.SetEnvironmentVariable("WARRANTY_SERVICE_URL", null);
        }
    }
}
