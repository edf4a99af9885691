/*
 * Lists network adapters that have a connection name, one DIV-terminated row each. Each row is
 * filled by a fixed sequence of InternetConnectionBusiness helpers writing into the same
 * dictionary.
 */
using Business;
using System;
using System.Collections.Generic;
using System.Management;

namespace Business.SystemInfo
{
    public class NetworkCard
    {
        public static List<Dictionary<string, string>> GetNetworkCard()
        {
            return GetDataInternetConnection();
        }

        // Wi-Fi e LAN
        public static List<Dictionary<string, string>> GetDataInternetConnection()
        {
            List<Dictionary<string, string>> data = new List<Dictionary<string, string>>();
            Dictionary<string, string> properties = new Dictionary<string, string>();
            var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapter WHERE NetConnectionID IS NOT NULL");
            var collection = searcher.Get();
            if (collection.Count > 0)
            {
                string guid, pnpDeviceId;
                foreach (ManagementObject info in collection)
                {
                    // Each helper adds its keys to properties in turn, and the internet-connection
                    // check runs again for every adapter.
                    InternetConnectionBusiness.SetPropertiesWMI(properties, info);
                    InternetConnectionBusiness.SetTypeAccess(InternetConn.IsConnectedToInternet(), properties);
                    InternetConnectionBusiness.SetIP(properties);
                    // Braces are stripped from the adapter GUID before it is passed to
                    // SetNetworkType.
                    guid = Util.GetValue(info["GUID"]).Replace("{", "").Replace("}", "");
                    pnpDeviceId = Util.GetValue(info["PNPDeviceID"]);
                    InternetConnectionBusiness.SetNetworkType(guid, properties);
                    InternetConnectionBusiness.SetNetworkDriveInformation(pnpDeviceId, properties);
                    InternetConnectionBusiness.PathSoftwareAccessConn(properties);
                    properties.Add("DIV", "DIV");
                    data.Add(properties);
                    // A new dictionary per adapter, because the one just added stays referenced in
                    // data.
                    properties = new Dictionary<string, string>();
                }
            }
            return data;
        }
    }


}
