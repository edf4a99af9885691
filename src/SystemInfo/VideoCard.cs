/*
 * Lists video controllers from WMI, one DIV-terminated row each. Each row has the name, memory,
 * driver provider and dated driver version, plus chip type and BIOS text from the first video
 * configuration instance.
 */
using Business;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
namespace Business.SystemInfo
{
    public class VideoCard
    {

        public static List<Dictionary<string, string>> GetVideoCard()
        {
            List<Dictionary<string, string>> data = new List<Dictionary<string, string>>();
            string query = "SELECT * FROM Win32_VideoController ";
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", query);
            ManagementObjectCollection collection = searcher.Get();
            Dictionary<string, string> properties;

            foreach (ManagementObject info in collection)
            {
                properties = new Dictionary<string, string>();
                properties["Name"] = Util.GetValue(info["Caption"]);
                // AdapterRAM is converted to megabytes and formatted with "n2", which gives two
                // decimals with the current culture's separators.
                properties["VideoCardMemory"] = Util.ConvertBytesToMegabytes(Util.GetValueFloat(info["AdapterRAM"])).ToString("n2") + " MB";
                properties["DriverProvider"] = Util.GetValue(info["AdapterCompatibility"]);
                // DriverDate must hold at least eight characters that start with yyyyMMdd.
                // Otherwise Substring or ParseExact throws, and nothing in this method catches it.
                DateTime driverDate = DateTime.ParseExact(Util.GetValue(info["DriverDate"]).Substring(0, 8), "yyyyMMdd", new CultureInfo("en-US"));
                properties["DriverVersion"] = Util.GetValue(info["DriverVersion"]) + " " + driverDate.ToString("MM-dd-yyyy");
                GetVideoConfiguration(properties);
                properties["DIV"] = "DIV";
                data.Add(properties);
            }
            return data;
        }
        /// <summary>
        /// Only the first Win32_VideoConfiguration instance is read, so every controller gets the
        /// same chip type and BIOS text. No instances, or any failure, give empty strings for both
        /// keys.
        /// </summary>
        private static void GetVideoConfiguration(Dictionary<string, string> properties)
        {
            try
            {
                string query = "SELECT * FROM Win32_VideoConfiguration ";
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", query);
                ManagementObjectCollection collection = searcher.Get();
                if (collection.Count == 0) throw new Exception("Zero");
                foreach (ManagementObject info in collection)
                {
                    properties["VideoCardChipType"] = Util.GetValue(info["AdapterChipType"]);
                    properties["VideoCardBIOS"] = Util.GetValue(info["AdapterCompatibility"]);
                    break;
                }
            }
            catch 
            {
                properties["VideoCardChipType"] = String.Empty;
                properties["VideoCardBIOS"] = String.Empty;
            }
        }
    }
}
