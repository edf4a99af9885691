/*
 * Collects a description of each enabled, non-VPN network adapter from WMI, WinINet, the WLAN
 * client and the registry, and returns one string dictionary per adapter.
 * GetDataInternetConnection drives the work: for each adapter it fills a fresh dictionary by
 * calling the Set helpers in a fixed order, because SetIP looks up the MAC address that
 * SetPropertiesWMI stored. Helpers that use Add throw if run twice on the same dictionary, while
 * those using the indexer overwrite. Each dictionary ends with a "DIV" entry, and when no adapter
 * matches, one placeholder dictionary with empty values is returned instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using WindowsRegistry;
using System.IO;

namespace Business
{
    public class InternetConnectionBusiness
    {
        /// <summary>
        /// Declaration order gives the values 0 to 12, matching the numeric NetConnectionStatus
        /// codes of Win32_NetworkAdapter so that SetPropertiesWMI can cast the WMI number directly.
        /// </summary>
        public enum NetConnectionStatus
        {
            Disconnected,
            Connecting,
            Connected,
            Disconnecting,
            HardwareNotPresent,
            HardwareDisabled,
            HardwareMalfunction,
            MediaDisconnected,
            Authenticating,
            AuthenticationSucceeded,
            AuthenticationFailed,
            InvalidAddress,
            CredentialsRequired,
        }

        /// <summary>
        /// Registry key path that PathSoftwareAccessConn opens to find the install folder of Access
        /// Connections.exe.
        /// </summary>
        public static string KeyWindowsRegistry = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\Access Connections.exe";

        public static List<Dictionary<string, string>> GetDataInternetConnection()
        {
            List<Dictionary<string, string>> listResult = new List<Dictionary<string, string>>();
            Dictionary<string, string> properties = new Dictionary<string, string>();

            // Only adapters that have a connection name and are enabled are returned, and any
            // whose description contains "VPN" is left out.
            ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapter WHERE NetConnectionID IS NOT NULL AND NetEnabled = True AND NOT Description LIKE '%VPN%'");
            ManagementObjectCollection moc = mos.Get();

            if (moc.Count > 0)
            {
                foreach (ManagementObject mo in moc)
                {
                    //Get properties WMI
                    SetPropertiesWMI(properties, mo);

                    //Get Type Access
                    SetTypeAccess(InternetConn.IsConnectedToInternet(), properties);

                    //Get ip
                    SetIP(properties);

                    //Get type network (WIRELESS - WIRED)
                    string guidDevice = Util.GetValue(mo["GUID"]).Replace("{", "").Replace("}", "");
                    // WMI returns the GUID in braces, while the WLAN interface GUID string has
                    // none, so the braces are stripped before SetNetworkType compares them; for
                    // example "{1A2B-...}" becomes "1A2B-...".
                    string deviceId = Util.GetValue(mo["PNPDeviceID"]);
                    SetNetworkType(guidDevice, properties);
                    SetNetworkDriveInformation(deviceId, properties);

                    //Get path software my preconfigured internet connection
                    PathSoftwareAccessConn(properties);

                    //Ordenado igual como fue extraía la información
                    properties.Add("DIV", "DIV");

                    // A new dictionary is created after each add so that list entries never share
                    // one instance; reusing it would make Add throw on the second adapter's
                    // duplicate keys.
                    listResult.Add(properties);
                    properties = new Dictionary<string, string>();
                }
            }
            else
            {
                // Placeholder entry with the same keys as a real adapter, so callers can read one
                // shape whether or not any adapter was found.
                properties.Add("DeviceName", string.Empty);
                properties.Add("AdapterType", string.Empty);
                properties.Add("MacAddress", string.Empty);
                properties.Add("ConnectionID", string.Empty);
                properties.Add("Status", NetConnectionStatus.Disconnected.ToString());
                // Internet reachability is still queried here, because WinINet can report a
                // connection even when no adapter passes the WMI filter.
                properties.Add("IsConnectedToInternet", InternetConn.IsConnectedToInternet().ToString());
                properties.Add("TypeAccess", string.Empty);
                properties.Add("IP", string.Empty);
                properties.Add("Mask", string.Empty);
                properties.Add("DefaultGateway", string.Empty);
                properties.Add("DNSDomain", string.Empty);
                properties.Add("NetworkType", string.Empty);
                properties.Add("WirelessSecurity", string.Empty);
                properties.Add("WirelessName", string.Empty);
                // Called at this position so the AccessConnectionPath key keeps the same order as
                // in the per-adapter path.
                PathSoftwareAccessConn(properties);
                properties.Add("Speed", string.Empty);
                properties.Add("DHCPServer", string.Empty);
                properties.Add("DHCPEnabled", string.Empty);
                properties.Add("DriverProvider", string.Empty);
                properties.Add("DriverVersion", string.Empty);
                //Ordenado igual como fue extraía la información
                properties.Add("DIV", "DIV");

                listResult.Add(properties);
            }

            return listResult;
        }

        /// <summary>
        /// Retrive driver network information
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="properties"></param>
        public static void SetNetworkDriveInformation(string deviceId, Dictionary<string, string> properties)
        {
            // Backslashes and single quotes are escaped for the WQL string literal; a device id
            // such as PCI\VEN_8086 becomes PCI\\VEN_8086 in the query.
            string query = @"SELECT * FROM Win32_PnPSignedDriver WHERE DeviceId = '" + deviceId.Replace(@"\", @"\\").Replace("'", @"\'") + "'";

            ManagementObjectSearcher mos = new ManagementObjectSearcher(@"root\CIMV2", query);
            ManagementObjectCollection moc = mos.Get();
            try
            {
                foreach (ManagementObject mo in moc)
                {
                    properties["DriverProvider"] = Util.GetValue(mo["DriverProviderName"]);
                    properties["DriverVersion"] = Util.GetValue(mo["DriverVersion"]);
                    // Only the first matching driver row is used; if there is none, neither driver
                    // key is added.
                    break;
                }
            }
            catch
            {
                // On a query failure both keys are still set, to empty strings, so the entry has
                // them.
                properties["DriverProvider"] = string.Empty;
                properties["DriverVersion"] = string.Empty;
            }
        }

        /// <summary>
        /// Get all properties WMI
        /// </summary>
        /// <param name="properties"></param>
        /// <param name="mo"></param>
        public static void SetPropertiesWMI(Dictionary<string, string> properties, ManagementObject mo)
        {
            properties.Add("DeviceName", Util.GetValue(mo["Description"]));
            properties.Add("AdapterType", Util.GetValue(mo["AdapterType"]));
            properties.Add("MacAddress", Util.GetValue(mo["MACAddress"]));
            properties.Add("ConnectionID", Util.GetValue(mo["NetConnectionID"]));
            // Convert.ToInt32 returns 0 for a null value, which maps to Disconnected; a number
            // outside 0 to 12 prints as the number itself, since it has no enum name.
            properties.Add("Status", ((NetConnectionStatus)Convert.ToInt32(mo["NetConnectionStatus"])).ToString());
            properties.Add("IsConnectedToInternet", InternetConn.IsConnectedToInternet().ToString());
            properties.Add("Speed", Util.GetValue(mo["Speed"]));
        }

        /// <summary>
        /// Set network type (WIRED - WIRELESS)
        /// </summary>
        /// <param name="guidDevice"></param>
        /// <param name="properties"></param>
        public static void SetNetworkType(string guidDevice, Dictionary<string, string> properties)
        {
            // Defaults are added before the WLAN call so all three keys exist even when the WLAN
            // client throws and the empty catch swallows the error.
            properties.Add("NetworkType", "WIRED");//Default value
            properties.Add("WirelessSecurity", string.Empty);
            properties.Add("WirelessName", string.Empty);
            try
            {
                WlanClient wlan = new WlanClient();
                if (wlan.Interfaces.Length > 0)
                {
                    // An adapter counts as wireless only when a WLAN interface has the same GUID,
                    // compared case-insensitively through ToUpper.
                    WlanClient.WlanInterface wif = wlan.Interfaces.FirstOrDefault(i => i.InterfaceGuid.ToString().ToUpper() == guidDevice.ToUpper());
                    if (wif != null)
                    {
                        properties["NetworkType"] = "WIRELESS";

                        // The security flag and profile name come from the interface's current
                        // connection and are stored as the strings "True" or "False" and the
                        // profile name.
                        if (wif.CurrentConnection.wlanSecurityAttributes.securityEnabled)
                            properties["WirelessSecurity"] = "True";
                        else
                            properties["WirelessSecurity"] = "False";

                        properties["WirelessName"] = wif.CurrentConnection.profileName;
                    }
                }
            }
            catch 
            { 
               
            }
        }

        /// <summary>
        /// Retrieve type access (INTERNET - LOCAL)
        /// </summary>
        /// <param name="internetConnection"></param>
        /// <param name="properties"></param>
        public static void SetTypeAccess(bool internetConnection, Dictionary<string, string> properties)
        {
            // Uses Add, so calling this twice on one dictionary throws; the value is "Internet"
            // only when WinINet reports a connection.
            properties.Add("TypeAccess", "Local");//Default value
            if (internetConnection)
                properties["TypeAccess"] = "Internet";
        }

        /// <summary>
        /// Get local ip
        /// </summary>
        /// <param name="info"></param>
        public static void SetIP(Dictionary<string, string> info)
        {
            // Each adapter configuration is scanned and matched to the current adapter by MAC
            // address, since the configuration class holds the IP settings that
            // Win32_NetworkAdapter lacks.
            ManagementClass manager = new ManagementClass("Win32_NetworkAdapterConfiguration");

            foreach (ManagementObject queryObj in manager.GetInstances())
            {
                try
                {
                    // Configurations that are not IP-enabled are skipped before the MAC
                    // comparison.
                    if (!(bool)queryObj["ipEnabled"])
                    {
                        continue;//cuando esta desconectado
                    }

                    if (queryObj["MACAddress"].ToString().Equals(info["MacAddress"]))
                    {
                        string[] addresses = (string[])queryObj["IPAddress"];
                        // Only the first entry of each address, subnet and gateway array is kept.
                        info.Add("IP", addresses[0]);

                        string[] mask = (string[])queryObj["IPSubnet"];
                        info.Add("Mask", mask[0]);

                        string[] gateway = (string[])queryObj["DefaultIPGateway"];
                        info.Add("DefaultGateway", gateway[0]);

                        info.Add("DNSDomain", Util.GetValue(queryObj["DNSDomain"]));
                        info.Add("DHCPServer", Util.GetValue(queryObj["DHCPServer"]));
                        info.Add("DHCPEnabled", Util.GetValue(queryObj["DHCPEnabled"]));

                        // Stops at the first matching configuration; if none matches, no IP keys
                        // are added.
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // The exception message is stored in the dictionary under the key "[SetIP]"
                    // instead of being rethrown.
                    info.Add("[SetIP]", ex.Message);
                }
            }
        }

        /// <summary>
        /// Retrieve Access Connections software installed path
        /// </summary>
        /// <param name="properties"></param>
        public static void PathSoftwareAccessConn(Dictionary<string, string> properties)
        {
            // Uses the indexer rather than Add, so this is safe to call on the placeholder and on
            // per-adapter dictionaries alike.
            Microsoft.Win32.RegistryKey key = RegistryClass.GetRegistry(KeyWindowsRegistry);
            if (key != null && key.GetValue("Path") != null)
            {
                string temp = key.GetValue("Path").ToString();
                key.Close();
                // The registry Path value names a folder; the executable name is joined to it to
                // form the full program path.
                properties["AccessConnectionPath"] = Path.Combine(temp, "Access Connections.exe");
            }
            else
                properties["AccessConnectionPath"] = string.Empty;
        }

        /// <summary>
        /// Wraps the WinINet result in the same list-of-dictionaries shape, ending with "DIV", as
        /// GetDataInternetConnection returns.
        /// </summary>
        public static List<Dictionary<string, string>> IsConnectedToInternet()
        {
            List<Dictionary<string, string>> listResult = new List<Dictionary<string, string>>();
            Dictionary<string, string> properties = new Dictionary<string, string>();

            bool result = false;
            result = InternetConn.IsConnectedToInternet();

            properties.Add("IsConnectedToInternet", result.ToString());
            properties.Add("DIV", "DIV");
            listResult.Add(properties);

            return listResult;
        }
    }
}
