/*
 * Reports firewall status as lists of string dictionaries, each row closed by a "DIV" entry.
 * GetFireWallDataALL reads the built-in firewall's enabled flags from the registry and adds one
 * row per product that the SecurityCenter2 WMI namespace lists. GetFireWallData narrows those rows
 * to a single preferred row, and GetAlertsFireWall turns that row into alert rows. A WMI failure
 * comes back as a row carrying an "ERRO" key instead of being thrown.
 */
using NetFwTypeLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using WindowsRegistry;

namespace Business
{
    public static class FireWallBusiness
    {
        /// <summary>
        /// GUID handed to GetFirewallManager, which creates the COM type registered under it and
        /// casts it to INetFwMgr; the "as" cast yields null if the object lacks that interface.
        /// </summary>
        private const string CLSID_FIREWALL_MANAGER = "{304CE942-6E39-40D8-943A-B913C40C9CD4}";
        //Check if windows firewall is on/off
        private const string WINDOWS_FIREWALL_ENABLE_KEY = "EnableFirewall";
        private const string WINDOWS_FIREWALL_PUBLIC_PROFILE = @"SYSTEM\CurrentControlSet\services\SharedAccess\Parameters\FirewallPolicy\StandardProfile";
        private const string WINDOWS_FIREWALL_PRIVATE_PROFILE = @"SYSTEM\CurrentControlSet\services\SharedAccess\Parameters\FirewallPolicy\PublicProfile";

        /// <summary>
        /// Returns true only when the EnableFirewall value under both profile keys reads as "1"; a
        /// 0 in either, or any other text, gives false. Any exception from the registry reads is
        /// passed on to the caller.
        /// </summary>
        public static bool FireWallEnabled()
        {
            try
            {
                bool firewallPublicEnabled = GetRegistry(WINDOWS_FIREWALL_PUBLIC_PROFILE, WINDOWS_FIREWALL_ENABLE_KEY) == "1";
                bool firewallPrivateEnabled = GetRegistry(WINDOWS_FIREWALL_PRIVATE_PROFILE, WINDOWS_FIREWALL_ENABLE_KEY) == "1";
                return firewallPrivateEnabled && firewallPublicEnabled;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static List<Dictionary<string, string>> GetFireWallDataALL()
        {
            List<Dictionary<string, string>> listFireWall = new List<Dictionary<string, string>>();
            Dictionary<string, string> fireWall = new Dictionary<string, string>();
            try
            {
                // The built-in firewall row is always added with FireWallInstalled set to true;
                // only its status depends on the registry check. Registry errors from that check
                // are not caught here, since only ManagementException is handled.
                bool firewallEnabled = FireWallEnabled();
                fireWall.Add("FireWallInstalled", "true");
                fireWall.Add("ProductName", "Windows Firewall");
                fireWall.Add("FireWallStatus", firewallEnabled ? "enabled" : "disabled");
                fireWall.Add("DIV", "DIV");

                if (fireWall != null)
                    listFireWall.Add(fireWall);

                // Each FirewallProduct instance registered with Windows Security Center becomes
                // one more row, named from its displayName property.
                var searcher = new ManagementObjectSearcher("root\\SecurityCenter2", "SELECT * FROM FirewallProduct");
                
                foreach (var fireWallProduct in searcher.Get())
                {
                    fireWall = new Dictionary<string, string>();
                    fireWall.Add("FireWallInstalled", "true");
                    fireWall.Add("ProductName", Util.GetValue(fireWallProduct["displayName"]));

                    // ProductState is read as a hex string left-padded to six digits. Characters 2
                    // and 3 hold the state byte, and "10" or "11" means enabled. For example 397568
                    // is 0x61100, padded to "061100", giving "11", which reads as enabled.
                    Int32 productStateInt = Convert.ToInt32(Util.GetValue(fireWallProduct["ProductState"]));
                    string productStateHex = string.Format("{0:X}", productStateInt);

                    // Prefixing zeros and keeping the last six characters pads short values and
                    // drops any digits above the lowest six. For example 266240 is 0x41000, padded
                    // to "041000"; its characters 2 and 3 are "10", so it also reads as enabled.
                    productStateHex = "000000" + productStateHex;
                    productStateHex = productStateHex.Substring(productStateHex.Length - 6);
                    fireWall.Add("FireWallStatus", productStateHex.Substring(2, 2) == "10" || productStateHex.Substring(2, 2) == "11" ? "enabled" : "disabled");
                    fireWall.Add("DIV", "DIV");

                    if (fireWall != null)
                        listFireWall.Add(fireWall);
                }

                if (listFireWall.Count() == 0)
                {
                    fireWall.Add("FireWallInstalled", "false");
                    fireWall.Add("DIV", "DIV");
                    listFireWall.Add(fireWall);
                }

                return listFireWall;
            }
            catch (ManagementException ex)
            {
                // On a WMI failure the error is added to the dictionary being built and returned
                // as a row with the key "ERRO"; a row that is already listed is not listed twice.
                fireWall.Add("ERRO", ex.Message);
                if (!listFireWall.Contains(fireWall))
                    listFireWall.Add(fireWall);
                return listFireWall;
            }
        }

        private static INetFwMgr GetFirewallManager(String CLSID)
        {
            var firewallManagerType = Type.GetTypeFromCLSID(new Guid(CLSID));
            return Activator.CreateInstance(firewallManagerType) as INetFwMgr;
        }

        /// <summary>
        /// Reduces GetFireWallDataALL's output to one row. Installed rows are copied with only
        /// ProductName, FireWallStatus and DIV. An enabled row replaces the list, and a disabled
        /// row is kept only while the list is empty. With the built-in firewall disabled, A enabled
        /// and B enabled, the list goes [built-in], [A], [B], so the last enabled row wins; when
        /// none is enabled, the first row stays. A row not marked installed replaces the result
        /// with the whole source list.
        /// </summary>
        public static List<Dictionary<string, string>> GetFireWallData()
        {
            List<Dictionary<string, string>> listFireWall = new List<Dictionary<string, string>>();
            Dictionary<string, string> fireWall = new Dictionary<string, string>();
            
            try
            {
                List<Dictionary<string, string>> allFireWall = FireWallBusiness.GetFireWallDataALL();
                foreach (var valueFW in allFireWall)
                {
                    if (valueFW["FireWallInstalled"] == "true")
                    {
                        fireWall.Add("ProductName", valueFW["ProductName"]);
                        fireWall.Add("FireWallStatus", valueFW["FireWallStatus"]);
                        fireWall.Add("DIV", valueFW["DIV"]);

                        if (fireWall["FireWallStatus"] == "enabled")
                        {
                            listFireWall.Clear();
                            listFireWall.Add(fireWall);
                        }

                        if (listFireWall.Count() == 0)
                        {
                            listFireWall.Add(fireWall);
                        }
                        // A fresh dictionary per row keeps the one already placed in the list from
                        // receiving the next row's keys, where a repeated Add would throw.
                        fireWall = new Dictionary<string, string>();
                    }
                    else
                    {
                        listFireWall = allFireWall;
                    }
                }
                return listFireWall;
            }
            catch (ManagementException ex)
            {
                fireWall.Add("ERRO", ex.Message);
                listFireWall.Add(fireWall);
                return listFireWall;
            }
        }

        /// <summary>
        /// Builds alert rows from GetFireWallData. An empty result yields a single CRITICAL
        /// FWNotInstaled alert with an empty ProductName. Otherwise each row whose status is
        /// "disabled" yields a NONCRITICAL FWDisabled alert naming the product. Enabled rows yield
        /// nothing, so the result can be empty.
        /// </summary>
        public static List<Dictionary<string, string>> GetAlertsFireWall()
        {
            List<Dictionary<string, string>> listAlertsFW = new List<Dictionary<string, string>>();
            List<Dictionary<string, string>> listFirewallItem = new List<Dictionary<string, string>>();
            Dictionary<string, string> alertFW = new Dictionary<string, string>();

            try
            {
                listFirewallItem = FireWallBusiness.GetFireWallData();

                if (listFirewallItem.Count() == 0)
                {
                    alertFW.Add("Type", "CRITICAL");
                    alertFW.Add("ProductName", "");
                    alertFW.Add("Name", "FWNotInstaled");
                    alertFW.Add("DIV", "DIV");
                    listAlertsFW.Add(alertFW);
                    alertFW = new Dictionary<string, string>();
                }
                else
                {
                    foreach (Dictionary<string, string> fw in listFirewallItem)
                    {
                        if (Util.GetValue(fw["FireWallStatus"]) == "disabled")
                        {
                            alertFW.Add("Type", "NONCRITICAL");
                            alertFW.Add("ProductName", Util.GetValue(fw["ProductName"]));
                            alertFW.Add("Name", "FWDisabled");
                            alertFW.Add("DIV", "DIV");
                            listAlertsFW.Add(alertFW);
                            alertFW = new Dictionary<string, string>();
                        }
                    }
                }


                return listAlertsFW;
            }
            catch (Exception ex)
            {
                // Any exception, including one from a row without a FireWallStatus key, ends the
                // loop. The method then returns the alerts built so far plus a row holding the
                // message and stack trace.
                alertFW.Add("ERRO", ex.Message + " - " + ex.StackTrace);
                listAlertsFW.Add(alertFW);
                return listAlertsFW;
            }
        }

        /// <summary>
        /// Opens the key read-only under HKEY_LOCAL_MACHINE and returns the value as text, so a
        /// DWORD 1 becomes "1"; the key handle is disposed on return.
        /// </summary>
        private static string GetRegistry(string path, string key)
        {
            using (var reg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path, false))
                return reg.GetValue(key).ToString();
        }
    }
}
