using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace Business
{
    public static class HardDriveBusiness
    {
        /// <summary>
        /// One row per logical disk that sits on a partition, with the Index and DiskIndex of that
        /// partition, joined through Win32_LogicalDiskToPartition.
        /// </summary>
        public static List<Dictionary<string, string>> GetLogicalDisks()
        {
            List<Dictionary<string, string>> list = new List<Dictionary<string, string>>();
            List<ManagementObject> partitions = new ManagementObjectSearcher("root\\CIMV2", "SELECT DeviceID, Index, DiskIndex FROM Win32_DiskPartition").Get().Cast<ManagementObject>().ToList();
            List<ManagementObject> links = new ManagementObjectSearcher("root\\CIMV2", "SELECT Antecedent, Dependent FROM Win32_LogicalDiskToPartition").Get().Cast<ManagementObject>().ToList();

            foreach (ManagementObject disk in new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_LogicalDisk").Get())
            {
                foreach (ManagementObject link in links.Where(l => GetKey(l["Dependent"]) == Util.GetValue(disk["DeviceID"])))
                {
                    ManagementObject partition = partitions.FirstOrDefault(p => Util.GetValue(p["DeviceID"]) == GetKey(link["Antecedent"]));
                    if (partition == null)
                        continue;
                    Dictionary<string, string> properties = new Dictionary<string, string>();
                    properties["Caption"] = Util.GetValue(disk["Caption"]);
                    properties["VolumeName"] = Util.GetValue(disk["VolumeName"]);
                    properties["VolumeSerialNumber"] = Util.GetValue(disk["VolumeSerialNumber"]);
                    properties["FileSystem"] = Util.GetValue(disk["FileSystem"]);
                    properties["Size"] = Util.GetValue(disk["Size"]);
                    properties["FreeSpace"] = Util.GetValue(disk["FreeSpace"]);
                    properties["Part_Index"] = Util.GetValue(partition["Index"]);
                    properties["Dsk_Index"] = Util.GetValue(partition["DiskIndex"]);
                    list.Add(properties);
                }
            }
            return list;
        }

        /// <summary>
        /// The key value of a WMI object path, e.g. \\PC\root\cimv2:Win32_LogicalDisk.DeviceID="C:" gives C:.
        /// </summary>
        private static string GetKey(object path)
        {
            string text = Util.GetValue(path);
            int start = text.IndexOf('"');
            return start < 0 ? text : text.Substring(start + 1, text.LastIndexOf('"') - start - 1).Replace("\\\\", "\\");
        }
    }
}
