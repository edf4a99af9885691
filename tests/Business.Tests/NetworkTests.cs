/*
 * Tests the internet connection and network card readers against a Machine holding WMI adapter
 * data, a signed driver, a registry path and two plain files, "internet" and "wlan". Adapters
 * builds one wired, one wireless and one VPN adapter, linked to their configurations by
 * MACAddress. The VPN adapter has no MAC or configuration, so the connection reader leaves it out
 * while the network card list keeps it.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Business.Tests
{
    public class NetworkTests
    {
        /// <summary>
        /// The wireless adapter's GUID is also the first field of the "wlan" file, which ties that
        /// file's entry to this adapter.
        /// </summary>
        const string Wifi = "8F2B6C1E-5D47-4A9B-B3E0-7C1D2E3F4A5B";
        const string On = "<property name='NetEnabled' type='boolean'>true</property>";
        const string IpOn = "<property name='IPEnabled' type='boolean'>true</property>";

        /// <summary>
        /// Builds a string[] property with a single item, the form used for the address, mask and
        /// gateway lists.
        /// </summary>
        static string Items(string name, string value)
        {
            return "<property name='" + name + "' type='string[]'><item>" + value + "</item></property>";
        }

        /// <summary>
        /// The wired adapter's PNPDeviceID matches the signed driver's DeviceID, which supplies its
        /// driver provider and version; the wireless configuration has no DefaultIPGateway.
        /// </summary>
        static Machine Adapters()
        {
            return new Machine()
                .Cimv2("Win32_NetworkAdapter",
                    "<instance Description='LAN' MACAddress='AA' NetConnectionID='Ethernet' GUID='{00000000-0000-0000-0000-000000000001}' PNPDeviceID='PCI\\VEN_1'>" + On
                        + "<property name='NetConnectionStatus' type='uint16'>2</property></instance>",
                    "<instance Description='WLAN' MACAddress='BB' NetConnectionID='Wi-Fi' GUID='{" + Wifi + "}'>" + On + "</instance>",
                    "<instance Description='Office VPN' NetConnectionID='VPN'>" + On + "</instance>")
                .Cimv2("Win32_NetworkAdapterConfiguration",
                    "<instance MACAddress='AA' DHCPServer='10.0.0.1'>" + IpOn + "<property name='DHCPEnabled' type='boolean'>true</property>"
                        + Items("IPAddress", "10.0.0.5") + Items("IPSubnet", "255.0.0.0") + Items("DefaultIPGateway", "10.0.0.1") + "</instance>",
                    "<instance MACAddress='BB'>" + IpOn + Items("IPAddress", "10.1.0.7") + Items("IPSubnet", "255.255.0.0") + "</instance>")
                .Cimv2("Win32_PnPSignedDriver", "<instance DeviceID='PCI\\VEN_1' DriverProviderName='Intel' DriverVersion='1.2'/>")
                .Reg(InternetConnectionBusiness.KeyWindowsRegistry, "Path", "ac")
                .File("internet", "2")
                .File("wlan", Wifi + " 1 Home Net");
        }

        [Fact]
        public void IsConnectedToInternetFollowsWinINet()
        {
            // An "internet" file holding 2 should read as connected; with no file, both the
            // low-level check and the business row should say False.
            using (new Machine().File("internet", "2"))
            {
                Assert.True(InternetConn.IsConnectedToInternet());
                Assert.Equal("True", InternetConnectionBusiness.IsConnectedToInternet()[0]["IsConnectedToInternet"]);
            }
            using (new Machine())
            {
                Assert.False(InternetConn.IsConnectedToInternet());
                Assert.Equal("False", InternetConnectionBusiness.IsConnectedToInternet()[0]["IsConnectedToInternet"]);
            }
        }

        [Fact]
        public void GetDataInternetConnectionReadsWiredAndWirelessAdapters()
        {
            using (Adapters())
            {
                var rows = InternetConnectionBusiness.GetDataInternetConnection();
                Assert.Equal(2, rows.Count);
                var wired = rows[0];
                // Status "Connected" is expected from NetConnectionStatus 2, and DHCPServer and
                // the gateway from the configuration whose MACAddress is AA.
                Assert.Equal(new[] { "Connected", "Internet", "10.0.0.5", "255.0.0.0", "10.0.0.1", "10.0.0.1", "True", "WIRED", "Intel", "1.2" },
                    new[] { "Status", "TypeAccess", "IP", "Mask", "DefaultGateway", "DHCPServer", "DHCPEnabled", "NetworkType", "DriverProvider", "DriverVersion" }.Select(k => wired[k]));
                // The path is the registry Path value joined with the executable name by
                // Path.Combine, so the separator follows the platform.
                Assert.Equal(Path.Combine("ac", "Access Connections.exe"), wired["AccessConnectionPath"]);
                var wireless = rows[1];
                Assert.Equal(new[] { "WIRELESS", "True", "Home Net" }, new[] { "NetworkType", "WirelessSecurity", "WirelessName" }.Select(k => wireless[k]));
                // No gateway: the failure is recorded and the address read before it is kept.
                Assert.Equal("10.1.0.7", wireless["IP"]);
                Assert.True(wireless.ContainsKey("[SetIP]"));
            }
        }

        [Fact]
        public void GetDataInternetConnectionWithoutAdapterGivesPlaceholder()
        {
            // The network adapter class exists but is empty, which should give one placeholder row
            // instead of an empty list.
            using (new Machine().Cimv2("Win32_NetworkAdapter"))
            {
                var row = InternetConnectionBusiness.GetDataInternetConnection().Single();
                Assert.Equal("Disconnected", row["Status"]);
                Assert.Equal("False", row["IsConnectedToInternet"]);
                Assert.Equal("", row["AccessConnectionPath"]);
            }
        }

        [Fact]
        public void GetNetworkCardKeepsTheVpnAdapter()
        {
            using (Adapters())
            {
                var rows = SystemInfo.NetworkCard.GetNetworkCard();
                Assert.Equal(new[] { "Ethernet", "Wi-Fi", "VPN" }, rows.Select(r => r["ConnectionID"]));
                Assert.Equal("WIRELESS", rows[1]["NetworkType"]);
            }
        }
    }
}
