/*
 * Lists signed PnP drivers whose DeviceName contains "Finger", found by a WMI query on root\CIMV2.
 * Each match becomes one string dictionary with device and driver fields and a closing DIV marker,
 * and no match gives an empty list.
 */
using System.Collections.Generic;
using System.Management;

namespace Business.SystemInfo
{
    public class FingerPrint
    {
        public static List<Dictionary<string, string>> GetFingerPrint()
        {
            List<Dictionary<string, string>> listFingerPrint = new List<Dictionary<string, string>>();
            // "%" on both sides makes LIKE match "Finger" anywhere in DeviceName.
            string queryFingerPrint = "SELECT * FROM Win32_PnPSignedDriver Where DeviceName like '%Finger%'";
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", queryFingerPrint);
            ManagementObjectCollection collection = searcher.Get();
            foreach (ManagementObject device in collection)
            {
                Dictionary<string, string> properties = new Dictionary<string, string>();

                #region Informações classe Win32_PnPSignedDriver
                // Name is the Caption; the driver fields read their own properties. Version and
                // speed fields are always empty.
                properties["Name"] = Util.GetValue(device["Caption"]);
                properties["Manufacturer"] = Util.GetValue(device["Manufacturer"]);
                properties["DeviceVersion"] = "";
                properties["USBVersion"] = "";
                properties["USBDeviceSpeed"] = "";
                properties["Driver"] = Util.GetValue(device["DriverName"]);
                properties["DriverProvider"] = Util.GetValue(device["DriverProviderName"]);
                properties["DriverVersion"] = Util.GetValue(device["DriverVersion"]);
                #endregion

                #region Observações padrão
                // DIV closes each device entry, the same marker the other collectors add.
                properties["DIV"] = "DIV";

                #endregion

                listFingerPrint.Add(properties);
            }
            return listFingerPrint;
        }
    }
}
