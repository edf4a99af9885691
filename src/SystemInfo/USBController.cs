/*
 * Reads every Win32_USBController instance from WMI root\CIMV2 and returns one dictionary per
 * controller with its name, its manufacturer, an empty DeviceVersion and a closing DIV marker; an
 * empty collection gives an empty list.
 */
using System.Collections.Generic;
using System.Management;

namespace Business.SystemInfo
{
    public class USBController
    {
        public static List<Dictionary<string, string>> GetUSB()
        {
            List<Dictionary<string, string>> listController = new List<Dictionary<string, string>>();
            string queryUSB = "SELECT * FROM Win32_USBController";
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", queryUSB);
            ManagementObjectCollection collection = searcher.Get();
            foreach (ManagementObject controller in collection)
            {
                Dictionary<string, string> properties = new Dictionary<string, string>();

                #region Informações classe Win32_USBController
                string deviceId = Util.GetValue(controller["DeviceId"]);

                // WMI properties can be null when unset, so the stored string depends on what
                // Util.GetValue makes of that.
                properties["Name"] = Util.GetValue(controller["Name"]);
                properties["Manufacturer"] = Util.GetValue(controller["Manufacturer"]);
                properties["DeviceVersion"] = string.Empty;
                #endregion

                #region Observações padrão
                properties["DIV"] = "DIV";

                #endregion

                listController.Add(properties);
            }
            return listController;
        }
    }
}
