/*
 * Builds one text record per monitor reported by WMI's Win32_DesktopMonitor class, each a
 * dictionary of display fields. GetDisplay fills in the name, the resolution, the serial and some
 * fixed values. It then passes the same dictionary to GetDisplayConfiguration, which appends
 * colour depth and refresh rate from the first Win32_DisplayConfiguration record. That call must
 * come after the Mode and PreferredMode assignments, because it reads both keys back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Management;

namespace Business.SystemInfo
{
    public class Display
    {
        public static List<Dictionary<string, string>> GetDisplay()
        {
            List<Dictionary<string, string>> list = new List<Dictionary<string, string>>();

            //DISPLAY
            String selectQuery = "SELECT * FROM Win32_DesktopMonitor ";

            ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", selectQuery);
            ManagementObjectCollection queryCollection = searcher.Get();
            foreach (ManagementObject mo in queryCollection)
            {
                Dictionary<string, string> properties = new Dictionary<string, string>();
                DisplayDetails monitor = DisplayDetails.GetMonitorDetails();

                properties["Name"] = Util.GetValue(mo["Description"]);
                properties["Mode"] = Util.GetValue(mo["ScreenWidth"]) + " x " + Util.GetValue(mo["ScreenHeight"]);
                properties["PreferredMode"] = Util.GetValue(mo["ScreenWidth"]) + " x " + Util.GetValue(mo["ScreenHeight"]);
                properties["SerialNumber"] = monitor != null ? monitor.SerialNumber : string.Empty;
                properties["ManufactureDate"] = string.Empty;
                properties["SignalType"] = "Analog";
                GetDisplayConfiguration(properties);

                // Every record ends with a fixed DIV entry, written after all other keys.
                properties["DIV"] = "DIV";
                list.Add(properties);
                
            }
            return list;
        }

        /// <summary>
        /// Mode and PreferredMode must already be present, or the indexer throws
        /// KeyNotFoundException. Only the first configuration record is used, and with none both
        /// strings stay unchanged. Example: "1920 x 1080" becomes "1920 x 1080 (32-bit)(60 Hz)" for
        /// Mode and "1920 x 1080 (60Hz)" for PreferredMode.
        /// </summary>
        public static void GetDisplayConfiguration(Dictionary<string, string> properties)
        {
            List<Dictionary<string, string>> list = new List<Dictionary<string, string>>();

            //DISPLAY
            String selectQuery = "SELECT * FROM Win32_DisplayConfiguration ";

            ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", selectQuery);
            ManagementObjectCollection queryCollection = searcher.Get();
            foreach (ManagementObject mo in queryCollection)
            {
                properties["Mode"] = properties["Mode"] + " (" + Util.GetValue(mo["BitsPerPel"]) + "-bit)(" + Util.GetValue(mo["DisplayFrequency"])+ " Hz)";
                properties["PreferredMode"] = properties["PreferredMode"] + " (" + Util.GetValue(mo["DisplayFrequency"]) + "Hz)";
                break;
            }
        }

    }
}
