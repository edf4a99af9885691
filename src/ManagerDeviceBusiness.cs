/*
 * Queries WMI's Win32_PnPEntity in root\CIMV2 for Plug and Play devices whose status is Error,
 * skipping those whose description contains VPN or AGN, and turns each device into a string
 * dictionary. Both methods run the same query and classify a device by its manufacturer: a
 * non-empty manufacturer counts as disabled, none counts as not installed. GetDeviceManager
 * reports the device details with a status key, while GetAlertDeviceManager reports alert entries
 * with a severity type. Every dictionary also carries a DIV key whose value is DIV.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text;

namespace Business
{
    public static class ManagerDeviceBusiness
    {
        public static List<Dictionary<String, String>> GetDeviceManager()
        {
            List<Dictionary<String, String>> deviceManager = new List<Dictionary<String, String>>();
            Dictionary<String, String> attr = new Dictionary<String, String>();
            
            StringBuilder query = new StringBuilder();
            query.Append("SELECT Manufacturer, DeviceId, Status, Description, Name FROM Win32_PnPEntity WHERE Status = 'Error' AND NOT Description LIKE '%VPN%' AND NOT Description LIKE '%AGN%' ");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", query.ToString());
            foreach (ManagementObject queryObj in searcher.Get())
            {
				string name=Util.GetValue(queryObj["Name"]);
				string manufacturer=Util.GetValue(queryObj["Manufacturer"]);
				
				// Starts as not installed and switches to disabled only when a manufacturer is
				// reported, so a failing device that has a manufacturer is listed as installed but
				// disabled.
				string status="DeviceManagerNotInstalled";
                if (manufacturer!=String.Empty) status="DeviceManagerDisabled";
                attr.Add("DeviceId", Util.GetValue(queryObj["DeviceId"]));
                attr.Add("Name", name);
                attr.Add("Description", Util.GetValue(queryObj["Description"]));
                attr.Add("Status", status);
                attr.Add("DIV", "DIV");
                deviceManager.Add(attr);
                // A new dictionary is needed for each device, because reusing the filled one would
                // make the next Add of DeviceId throw on a duplicate key.
                attr = new Dictionary<String, String>();
            }

            return deviceManager;
        }

        public static List<Dictionary<String, String>> GetAlertDeviceManager()
        {
            List<Dictionary<String, String>> errorDevice = new List<Dictionary<String, String>>();
            Dictionary<String, String> attr = new Dictionary<String, String>();

            var query = new StringBuilder();
            query.Append("SELECT Manufacturer, DeviceId, Status, Description, Name FROM Win32_PnPEntity WHERE Status = 'Error' AND NOT Description LIKE '%VPN%' AND NOT Description LIKE '%AGN%' ");

            var searcher = new ManagementObjectSearcher("root\\CIMV2", query.ToString());

            var collection = searcher.Get();

            // When nothing matches, the empty list is returned.
            if (collection.Count > 0)
            {
                foreach (ManagementObject queryObj in collection)
                {
                    string manufacturer=Util.GetValue(queryObj["Manufacturer"]);
                    if (manufacturer!=String.Empty) {
                        // Devices with a manufacturer become NONCRITICAL DMDisabled alerts, and
                        // devices without one become CRITICAL DMNotInstalled alerts.
                        attr.Add("Type", "NONCRITICAL");
                        attr.Add("DeviceName", Util.GetValue(queryObj["Name"]));
                        attr.Add("Name","DMDisabled");
                        attr.Add("DIV", "DIV");
                        errorDevice.Add(attr);
                        attr = new Dictionary<String, String>();
                    }
                    else
                    {
                        attr.Add("Type", "CRITICAL");
                        attr.Add("DeviceName", Util.GetValue(queryObj["Name"]));
                        attr.Add("Name","DMNotInstalled");
                        attr.Add("DIV", "DIV");
                        errorDevice.Add(attr);
                        attr = new Dictionary<String, String>();
                    }
                }
            }
            
            return errorDevice;
        }

    }
}
