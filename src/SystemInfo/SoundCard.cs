/*
 * Lists sound devices from WMI's Win32_SoundDevice class, one dictionary per device with Name,
 * DriverProvider, DriverVersion and a constant DIV key. DriverVersion comes from
 * GetDriverInformation, which looks up a driver record by the device's ID.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Globalization;

namespace Business.SystemInfo
{
    public class SoundCard
    {
        public static List<Dictionary<string,string>> GetSoundCard()
        {
            List<Dictionary<string, string>> soundCardList = new List<Dictionary<string,string>>();
            string query = "SELECT * FROM Win32_SoundDevice ";

            ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", query);
            ManagementObjectCollection objList = searcher.Get();
           
            foreach (ManagementObject mobj in objList)
            {
                Dictionary<string,string> soundCard = new Dictionary<string,string>();
                    soundCard["Name"] = Util.GetValue(mobj["Caption"]);
                    soundCard["DriverProvider"] = Util.GetValue(mobj["Manufacturer"]);
                    soundCard["DriverVersion"] = GetDriverInformation(Util.GetValue(mobj["DeviceId"]));
                    soundCard["DIV"] = "DIV";
                    soundCardList.Add(soundCard);
            }
            return soundCardList;
        }

        private static string GetDriverInformation(string deviceId)
        {
            ManagementObjectCollection resultList = Util.GetDriverInformationById(deviceId);
            // Only the first driver record is used; when there are none, the version is an empty
            // string.
            foreach (ManagementObject mobj in resultList)
            {
                // WMI gives DriverDate as a CIM datetime that starts with yyyyMMdd. For example,
                // "20190315000000.000000-000" becomes "03-15-2019". Without it the version stands
                // alone.
                string driverDate = Util.GetValue(mobj["DriverDate"]);
                if (driverDate.Length < 8)
                    return Util.GetValue(mobj["DriverVersion"]);
                // ParseExact throws if those eight characters aren't a valid yyyyMMdd date.
                // Nothing here catches it, so the exception leaves GetSoundCard.
                DateTime date = DateTime.ParseExact(driverDate.Substring(0,8), "yyyyMMdd", new CultureInfo("en-US"));
                return Util.GetValue(mobj["DriverVersion"]) + " " + date.ToString("MM-dd-yyyy");
            }
            return String.Empty;
        }
    }
}
