/*
 * Collects one text record per Win32_BaseBoard instance, holding the board maker and product plus
 * BIOS fields from Win32_BIOS. GetMotherboard creates each dictionary and passes it to
 * GetInformationBIOS. That method writes its keys into the same dictionary before the record gets
 * its closing DIV entry and is added to the list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Management;

namespace Business.SystemInfo
{
    public class Motherboard
    {
        public static List<Dictionary<string, string>> GetMotherboard()
        {
            List<Dictionary<string, string>> list = new List<Dictionary<string, string>>();

            String selectQuery = "SELECT * FROM Win32_BaseBoard ";

            ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", selectQuery);
            ManagementObjectCollection queryCollection = searcher.Get();
            foreach (ManagementObject mo in queryCollection)
            {
                Dictionary<string, string> properties = new Dictionary<string, string>();
                properties["Manufacturer"] = Util.GetValue(mo["Manufacturer"]);
                properties["Product"] = Util.GetValue(mo["Product"]);
                properties["Chipset"] = string.Empty;
                properties["Southbridge"] = string.Empty;
                //BIOS
                GetInformationBIOS(properties);

                properties["DIV"] = "DIV";
                list.Add(properties);
            }
            return list;
        }

        private static void GetInformationBIOS(Dictionary<string, string> properties)
        {
            //BIOS
            List<Dictionary<string, string>> list = new List<Dictionary<string, string>>();

            String selectQuery = "SELECT * FROM Win32_BIOS ";

            ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", selectQuery);
            ManagementObjectCollection queryCollection = searcher.Get();
            // With several BIOS records, each overwrites the same keys, so the last one wins.
            foreach (ManagementObject mo in queryCollection)
            {
                properties["Vendor"] = Util.GetValue(mo["Manufacturer"]);
                // ReleaseDate is a WMI datetime string whose first eight characters are yyyyMMdd.
                // They are parsed with a fixed en-US culture and rewritten as MM-dd-yyyy. A value
                // shorter than eight characters makes Substring throw.
                DateTime dt = DateTime.ParseExact(Util.GetValue(mo["ReleaseDate"]).Substring(0, 8), "yyyyMMdd", new System.Globalization.CultureInfo("en-US"));
                properties["ReleaseDate"] = dt.ToString("MM-dd-yyyy");
                properties["BIOSVersion"] = Util.GetValue(mo["SMBIOSBIOSVersion"]);
                properties["ROMSize"] = string.Empty;
                properties["SMVersion"] = Util.GetValue(mo["Version"]);
            }
        }
    }

}
