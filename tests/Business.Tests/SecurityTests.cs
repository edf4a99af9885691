/*
 * Tests the antivirus, firewall and device manager readers against a Machine with SecurityCenter2
 * WMI products, firewall profile registry values and PnP devices. Each product's productState
 * drives its status columns, and the data methods choose one product from the list. The alert
 * methods turn disabled, outdated or missing items into CRITICAL or NONCRITICAL rows.
 */
using System.Linq;
using Xunit;

namespace Business.Tests
{
    public class SecurityTests
    {
        const string SecurityCenter = @"root\SecurityCenter2";

        /// <summary>
        /// Writes EnableFirewall for the standard and public profiles under the shared
        /// FirewallPolicy key, which the firewall checks read from the registry.
        /// </summary>
        static Machine WithFirewallRegistry(Machine machine, int standard, int @public)
        {
            const string policy = @"SYSTEM\CurrentControlSet\services\SharedAccess\Parameters\FirewallPolicy\";
            return machine.Reg(policy + "StandardProfile", "EnableFirewall", standard).Reg(policy + "PublicProfile", "EnableFirewall", @public);
        }

        [Fact]
        public void AntivirusStatesAreDecodedFromKnownValuesAndHexBytes()
        {
            using (new Machine().Wmi(SecurityCenter, "AntivirusProduct",
                "<instance displayName='A' productState='262160'/>", "<instance displayName='B' productState='462848'/>", "<instance displayName='C' productState='332032'/>"))
            {
                var rows = AntiVirusBusiness.GetAntivirusesDataALL();
                // Expected per product, in order: A is disabled and out of date, while B and C are
                // enabled and up to date.
                Assert.Equal(new[] { "disabled", "enabled", "enabled" }, rows.Select(r => r["ScanningStatus"]));
                Assert.Equal(new[] { "false", "true", "true" }, rows.Select(r => r["UpToDateStatus"]));
                Assert.All(rows, r => Assert.Equal("DIV", r["DIV"]));
            }
        }

        [Fact]
        public void AntivirusChoiceAndAlerts()
        {
            using (new Machine().Wmi(SecurityCenter, "AntivirusProduct",
                "<instance displayName='Off' productState='393216'/>", "<instance displayName='Old' productState='266256'/>"))
            {
                // With Off and Old present, both readers choose Old, and its only alert is the
                // NONCRITICAL AVUpToDate.
                Assert.Equal("Old", AntiVirusBusiness.GetAntivirusesData().Single()["ProductName"]);
                Assert.Equal("Old", SystemInfo.Antivirus.GetAntivirus().Single()["ProductName"]);
                var alert = AntiVirusBusiness.GetAlertsAntiviruses().Single();
                Assert.Equal(new[] { "NONCRITICAL", "AVUpToDate" }, new[] { alert["Type"], alert["Name"] });
            }
            using (new Machine().Wmi(SecurityCenter, "AntivirusProduct",
                "<instance displayName='Off' productState='393216'/>", "<instance displayName='On' productState='397312'/>", "<instance displayName='Old' productState='266256'/>"))
            {
                // Once On is added, it is chosen over Old.
                Assert.Equal("On", AntiVirusBusiness.GetAntivirusesData().Single()["ProductName"]);
            }
        }

        [Fact]
        public void NoAntivirusGivesNotInstalledAndCriticalAlert()
        {
            // An empty class means no product at all, giving AntivirusInstalled "false" and the
            // AVNotInstalled alert.
            using (new Machine().Wmi(SecurityCenter, "AntivirusProduct"))
            {
                Assert.Equal("false", AntiVirusBusiness.GetAntivirusesDataALL().Single()["AntivirusInstalled"]);
                Assert.Equal("AVNotInstalled", AntiVirusBusiness.GetAlertsAntiviruses().Single()["Name"]);
            }
        }

        [Fact]
        public void AntivirusWmiFailureGivesErrorRow()
        {
            // Without any wmi.xml the SecurityCenter2 namespace can't be found, and both readers
            // return a single ERRO row with the message.
            using (new Machine())
            {
                Assert.Equal("Invalid namespace", AntiVirusBusiness.GetAntivirusesDataALL().Single()["ERRO"]);
                Assert.Equal("Invalid namespace", AntiVirusBusiness.GetAntivirusesData().Single()["ERRO"]);
            }
        }

        [Fact]
        public void FirewallNeedsBothProfiles()
        {
            // Standard on and public off is not enough; both profiles must be on.
            using (WithFirewallRegistry(new Machine(), 1, 0))
                Assert.False(FireWallBusiness.FireWallEnabled());
            using (WithFirewallRegistry(new Machine(), 1, 1))
                Assert.True(FireWallBusiness.FireWallEnabled());
        }

        [Fact]
        public void FirewallRowsChoiceAndAlerts()
        {
            using (WithFirewallRegistry(new Machine(), 1, 0).Wmi(SecurityCenter, "FirewallProduct",
                "<instance displayName='Fabrikam' productState='397568'/>", "<instance displayName='Contoso' productState='266256'/>"))
            {
                var all = FireWallBusiness.GetFireWallDataALL();
                // The built-in Windows Firewall row, taken from the registry and disabled because
                // the public profile is off, comes first, followed by the WMI products in their
                // order.
                Assert.Equal(new[] { "Windows Firewall:disabled", "Fabrikam:enabled", "Contoso:enabled" }, all.Select(r => r["ProductName"] + ":" + r["FireWallStatus"]));
                Assert.Equal("Contoso", FireWallBusiness.GetFireWallData().Single()["ProductName"]);
                Assert.Equal("Contoso", SystemInfo.Firewall.GetFirewall().Single()["ProductName"]);
                // No alert is raised here, although the Windows Firewall row is disabled, because
                // the other products are enabled.
                Assert.Empty(FireWallBusiness.GetAlertsFireWall());
            }
        }

        [Fact]
        public void DisabledFirewallsGiveOneAlertEach()
        {
            using (WithFirewallRegistry(new Machine(), 0, 0).Wmi(SecurityCenter, "FirewallProduct", "<instance displayName='Contoso' productState='393472'/>"))
            {
                // Both profiles off give exactly one alert, for the Windows Firewall; the WMI
                // product adds none.
                var alert = FireWallBusiness.GetAlertsFireWall().Single();
                Assert.Equal(new[] { "NONCRITICAL", "Windows Firewall", "FWDisabled" }, new[] { alert["Type"], alert["ProductName"], alert["Name"] });
            }
        }

        [Fact]
        public void DeviceManagerListsDevicesInErrorButVpnAndAgn()
        {
            // Device 1 in Error should appear as not installed and device 2 as disabled; devices 3
            // and 4 are left out by the VPN and AGN in their descriptions, and device 5 by its OK
            // status.
            using (new Machine().Cimv2("Win32_PnPEntity",
                "<instance DeviceId='1' Name='Reader' Description='Card reader' Status='Error'/>",
                "<instance DeviceId='2' Name='Pan' Description='Bluetooth PAN' Manufacturer='Microsoft' Status='Error'/>",
                "<instance DeviceId='3' Name='Vpn' Description='Contoso VPN Adapter' Status='Error'/>",
                "<instance DeviceId='4' Name='Wifi' Description='Intel AGN Wireless' Status='Error'/>",
                "<instance DeviceId='5' Name='Ok' Description='Fine' Status='OK'/>"))
            {
                var devices = ManagerDeviceBusiness.GetDeviceManager();
                Assert.Equal(new[] { "1:DeviceManagerNotInstalled", "2:DeviceManagerDisabled" }, devices.Select(d => d["DeviceId"] + ":" + d["Status"]));
                var alerts = ManagerDeviceBusiness.GetAlertDeviceManager();
                // Each listed device gives one alert: not installed is CRITICAL and disabled is
                // NONCRITICAL.
                Assert.Equal(new[] { "CRITICAL:DMNotInstalled", "NONCRITICAL:DMDisabled" }, alerts.Select(a => a["Type"] + ":" + a["Name"]));
            }
        }
    }
}
