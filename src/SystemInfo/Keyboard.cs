/*
 * Lists the keyboards known to WMI, one DIV-terminated row each. Each row has the description as
 * Name, an empty DriverPath, and the manufacturer and driver version from the first driver record
 * matching the keyboard's DeviceId.
 */
using Business;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;

namespace Business.SystemInfo
{
    public class Keyboard
    {

        public static List<Dictionary<string, string>> GetKeyboard()
        {
            List<Dictionary<string, string>> data = new List<Dictionary<string, string>>();
            string query = "SELECT * FROM Win32_Keyboard ";
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", query);
            ManagementObjectCollection collection = searcher.Get();
            Dictionary<string, string> properties;
            string deviceId;

            foreach (ManagementObject info in collection)
            {
                properties = new Dictionary<string, string>();
                deviceId = Util.GetValue(info["DeviceId"]);
                properties["Name"] = Util.GetValue(info["Description"]);

                properties["DriverPath"] = string.Empty;

                // Fills Manufacturer and DriverVersion in place; if no driver record matches,
                // neither key is set.
                GetDriverInformation(deviceId, properties);
                properties["DIV"] = "DIV";
                data.Add(properties);
            }
            return data;
        }
        private static void GetDriverInformation(string deviceId, Dictionary<string, string> properties)
        {
            ManagementObjectCollection collection = Util.GetDriverInformationById(deviceId);
            foreach (ManagementObject info in collection)
            {
                properties["Manufacturer"] = Util.GetValue(info["Manufacturer"]);
                // A DriverDate shorter than eight characters (or none) leaves the version alone.
                string date = Util.GetValue(info["DriverDate"]);
                if (date.Length < 8)
                {
                    properties["DriverVersion"] = Util.GetValue(info["DriverVersion"]);
                    break;
                }
                // The first eight characters of the WMI datetime are read as yyyyMMdd and appended
                // to the version as MM-dd-yyyy. A prefix that is not a date makes ParseExact
                // throw, and nothing in this class catches it.
                DateTime driverDate = DateTime.ParseExact(date.Substring(0, 8), "yyyyMMdd", new CultureInfo("en-US"));
                properties["DriverVersion"] = Util.GetValue(info["DriverVersion"]) + " " + driverDate.ToString("MM-dd-yyyy");
                break;
            }
        }
    }
}
