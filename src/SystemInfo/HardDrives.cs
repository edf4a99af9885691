/*
 * Builds one text record per non-boot disk partition found through WMI, combining physical disk
 * data, the logical volume on that partition and SMART health readings. GetHardDrive walks
 * Win32_DiskPartition and fills each partition's dictionary in two steps. First, GetInformationHD
 * adds disk fields for an IDE disk with that disk index. Then GetInformationPartitions adds volume
 * fields by matching partition and disk indexes against HardDriveBusiness.GetLogicalDisks.
 * GetInformationHD in turn calls GetTemperatureInformation, which reads the disk's SMART record
 * from the root\WMI namespace and parses it with SmartData.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Management;
using Business.SystemInfo.SmartAttributeInformation;

namespace Business.SystemInfo
{
    public class HardDrives
    {
        /// <summary>
        /// Returns one dictionary per matching partition, in WMI order. A partition whose disk is
        /// not IDE still yields a record, but without the disk and SMART keys. A partition with no
        /// matching logical disk lacks the volume keys.
        /// </summary>
        public static List<Dictionary<string, string>> GetHardDrive()
        {
            List<Dictionary<string, string>> list = new List<Dictionary<string, string>>();

            long sizeHardDrive = 0;
            // BootPartition = 'False' leaves out partitions that WMI flags as boot partitions, so
            // those never produce a record.
            String selectQuery = "SELECT * FROM Win32_DiskPartition WHERE BootPartition = 'False' ";

            ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", selectQuery);
            ManagementObjectCollection queryCollection = searcher.Get();
            foreach (ManagementObject mo in queryCollection)
            {
                Dictionary<string, string> properties = new Dictionary<string, string>();

                //HARD DRIVES
                string disk_index = Util.GetValue(mo["DiskIndex"]);
                GetInformationHD(sizeHardDrive, properties, disk_index);

                //DRIVE LETTERS OR PARTITIONS
                string index = Util.GetValue(mo["Index"]);
                // Index and DiskIndex are parsed to int here and turned back into text for the
                // comparison inside GetInformationPartitions; text that is not an integer makes
                // int.Parse throw.
                GetInformationPartitions(list, sizeHardDrive, properties, int.Parse(index), int.Parse(disk_index));

                // The DIV entry is written last, after both helpers have filled the record.
                properties["DIV"] = "DIV";
                list.Add(properties);
            }
            return list;
        }

        /// <summary>
        /// Fills the volume keys only when a logical disk's Part_Index and Dsk_Index equal this
        /// partition's indexes as text. If several logical disks match, each overwrites the same
        /// keys and the last one wins. If none match, no volume keys and no FirstDisk key are
        /// added.
        /// </summary>
        private static void GetInformationPartitions(List<Dictionary<string, string>> list, double sizeHardDrive, Dictionary<string, string> properties, int index, int disk_index)
        {

            List<Dictionary<string, string>> ldSys = new List<Dictionary<string, string>>();
            List<Dictionary<string, string>> lp = new List<Dictionary<string, string>>();

            // The logical-disk list is fetched again for every partition, so one GetHardDrive call
            // queries it once per partition.
            ldSys = HardDriveBusiness.GetLogicalDisks();

            foreach (Dictionary<string, string> ld in ldSys)
            {
                if ((ld["Part_Index"] == Convert.ToString(index) && ld["Dsk_Index"] == Convert.ToString(disk_index)))
                {
                    // Size and FreeSpace arrive as text, go through Util.GetValueFloat and are
                    // converted by Util.ConvertBytesToMegabytes. Used space is capacity minus free
                    // space in those same units.
                    double volumeCapacity = Util.ConvertBytesToMegabytes(Util.GetValueFloat(ld["Size"]));
                    double volumeFreeSpace = Util.ConvertBytesToMegabytes(Util.GetValueFloat(ld["FreeSpace"]));
                    double volumeUsedSpace = volumeCapacity - volumeFreeSpace;

                    sizeHardDrive = sizeHardDrive + volumeCapacity;

                    properties["DriveLetter"] = Util.GetValue(ld["Caption"]);
                    properties["VolumeSerialNumber"] = Util.GetValue(ld["VolumeSerialNumber"]);
                    properties["FileSystem"] = Util.GetValue(ld["FileSystem"]);
                    // Each figure is printed with ToString and parsed back as decimal in the
                    // current culture, then passed to Util.ConvertBytesToGigabytes. The result is
                    // formatted with "n2", giving two decimals and group separators, with GB
                    // appended and no space.
                    properties["VolumeCapacity"] = Util.ConvertBytesToGigabytes((decimal.Parse(volumeCapacity.ToString()))).ToString("n2") + "GB";
                    properties["VolumeFreeSpace"] = Util.ConvertBytesToGigabytes((decimal.Parse(volumeFreeSpace.ToString()))).ToString("n2") + "GB";
                    properties["VolumeUsedSpace"] = Util.ConvertBytesToGigabytes((decimal.Parse(volumeUsedSpace.ToString()))).ToString("n2") + "GB";
                    // FirstDisk is set to OK on every match, so any record that found its volume
                    // carries it.
                    properties["FirstDisk"] = "OK";
                }
            }
        }

        private static void GetInformationPartitionsOLD(List<Dictionary<string, string>> list, double sizeHardDrive, Dictionary<string, string> properties, int index)
        {
            //LOGICAL DISK OR DRIVE LETTER
            List<Dictionary<string, string>> listPartitions = new List<Dictionary<string, string>>();
            String selectQuery = "SELECT * FROM Win32_LogicalDisk WHERE DriveType = 3 or DriveType = 2";

            ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", selectQuery);
            ManagementObjectCollection queryCollection = searcher.Get();
            foreach (ManagementObject mo in queryCollection)
            {
                Dictionary<string, string> properties2 = new Dictionary<string, string>();
                double volumeCapacity = Util.ConvertBytesToMegabytes(Util.GetValueFloat(mo["Size"]));
                double volumeFreeSpace = Util.ConvertBytesToMegabytes(Util.GetValueFloat(mo["FreeSpace"]));
                double volumeUsedSpace = volumeCapacity - volumeFreeSpace;

                sizeHardDrive = sizeHardDrive + volumeCapacity;

                properties2["DriveLetter"] = Util.GetValue(mo["Caption"]);
                properties2["VolumeSerialNumber"] = Util.GetValue(mo["VolumeSerialNumber"]);
                properties2["FileSystem"] = Util.GetValue(mo["FileSystem"]);
                properties2["VolumeCapacity"] = Util.ConvertBytesToGigabytes((decimal.Parse(volumeCapacity.ToString()))).ToString("n2") + "GB";
                properties2["VolumeFreeSpace"] = Util.ConvertBytesToGigabytes((decimal.Parse(volumeFreeSpace.ToString()))).ToString("n2") + "GB";
                properties2["VolumeUsedSpace"] = Util.ConvertBytesToGigabytes((decimal.Parse(volumeUsedSpace.ToString()))).ToString("n2") + "GB";
                listPartitions.Add(properties2);
            }
            listPartitions = listPartitions.OrderByDescending(a => a["DriveLetter"]).ToList();
            if (listPartitions.Count == 1) index = 0;
            if (list.Where(a => a["DriveLetter"] == listPartitions[index]["DriveLetter"] && a["FirstDisk"] == "True").Count() == 0)
                properties["FirstDisk"] = "OK";
            else
                properties["FirstDisk"] = "";
            properties["DriveLetter"] = listPartitions[index]["DriveLetter"];
            properties["VolumeSerialNumber"] = listPartitions[index]["VolumeSerialNumber"];
            properties["FileSystem"] = listPartitions[index]["FileSystem"];
            properties["VolumeCapacity"] = listPartitions[index]["VolumeCapacity"];
            properties["VolumeFreeSpace"] = listPartitions[index]["VolumeFreeSpace"];
            properties["VolumeUsedSpace"] = listPartitions[index]["VolumeUsedSpace"];
        }

        /// <summary>
        /// The disk index is joined into the WQL filter as text.
        /// </summary>
        private static void GetInformationHD(long sizeHardDrive, Dictionary<string, string> properties, String diskIndex)
        {
            //DISK
            String selectQuery = "SELECT * FROM Win32_DiskDrive WHERE InterfaceType='IDE' and Index = '" + diskIndex + "'";

            ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", selectQuery);
            ManagementObjectCollection queryCollection = searcher.Get();
            // The filter pairs InterfaceType='IDE' with the disk index, so a disk with another
            // interface returns nothing and the record gets none of these keys.
            foreach (ManagementObject mo in queryCollection)
            {
                properties["Identification"] = Util.GetValue(mo["Caption"]);
                properties["Type"] = Util.GetValue(mo["InterfaceType"]);
                properties["Vendor"] = Util.GetValue(mo["Manufacturer"]);
                properties["ModelNumber"] = Util.GetValue(mo["Model"]);
                properties["SerialNumber"] = Util.GetValue(mo["SerialNumber"]);
                properties["FirmwareRevision"] = Util.GetValue(mo["FirmwareRevision"]);
                // Size is the megabyte figure from Util divided by 1024 and shown with two
                // decimals. MarketedSize below is built a different way from the same byte count.
                properties["Size"] = (Util.ConvertBytesToMegabytes(Util.GetValueFloat(mo["Size"])) / 1024.0).ToString("n2");
                // Only the digit count of the rounded value (no group separators) is used; the next
                // line takes that many leading digits of the raw byte count.
                String value = Util.ConvertKBytesToGigabytes((decimal.Parse(Util.GetValue(mo["Size"])))).ToString("F0");
                value = (Util.GetValue(mo["Size"])).Substring(0, value.Length);
                properties["MarketedSize"] = value + "GB";
                // Keys with no WMI source are still created as empty strings, so every IDE record
                // carries the same key set.
                properties["CacheSize"] = string.Empty;
                properties["PhysicalSectorSize"] = string.Empty;
                properties["LogicalSectorSize"] = string.Empty;
                properties["LogicalSectorCount"] = string.Empty;
                properties["SupportedStandards"] = string.Empty;
                properties["SupportedTransports"] = string.Empty;
                properties["NegotiatedSignalingSpeed"] = string.Empty;
                properties["FormFactor"] = string.Empty;
                properties["RotationRate"] = string.Empty;
                // Health values come from this disk's own SMART record, found by its PNP device id.
                GetTemperatureInformation(properties, Util.GetValue(mo["PNPDeviceID"]));
                properties["Status"] = string.Empty;
                properties["MasterPasswordCapability"] = string.Empty;
                properties["EraseTime"] = string.Empty;
                properties["ExcessivePasswordAttempts"] = string.Empty;
            }
        }

        /// <summary>
        /// Reads SMART data for one disk from MSStorageDriver_ATAPISmartData and writes temperature
        /// and wear counters into properties. Only the first record whose InstanceName starts with
        /// the PNP id plus an underscore is used; with no match nothing is written. Only a
        /// ManagementException is caught: a "NOT SUPPORTED" message blanks every SMART key, and any
        /// other message goes into ERRO. Other exception types reach the caller.
        /// </summary>
        private static void GetTemperatureInformation(Dictionary<string, string> properties, string pnpDeviceId)
        {
            try
            {
                // SMART data lives in the root\WMI namespace, not the root\CIMV2 namespace used by
                // the other queries in this class.
                String selectQuery = " SELECT * FROM MSStorageDriver_ATAPISmartData ";

                ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\WMI", selectQuery);
                ManagementObjectCollection queryCollection = searcher.Get();
                // Appending the underscore keeps ids that only share a prefix apart: for id ...\0
                // the test uses ...\0_, which matches ...\0_0 but not ...\01_0. Matching ignores
                // case.
                foreach (ManagementObject mo in queryCollection)
                {
                    // A disk's SMART InstanceName is its PNP device id followed by "_0".
                    if (!Util.GetValue(mo["InstanceName"]).StartsWith(pnpDeviceId + "_", StringComparison.OrdinalIgnoreCase))
                        continue;
                    byte[] data = (byte[])mo["VendorSpecific"];
                    // VendorSpecific holds the raw SMART table. SmartData turns it into attributes
                    // keyed by id, so each id appears at most once.
                    SmartData smart = new SmartData(data);

                    // Current and maximum temperature are raw bytes 0 and 3 of the Temperature
                    // attribute (0xC2), wherever it sits; VendorData[0] is the worst value.
                    SmartAttribute temperatureAttribute = smart.Attributes.Where(a => a.AttributeType == SmartAttributeType.Temperature).SingleOrDefault();
                    // SingleOrDefault cannot throw for duplicates, because ids are unique keys.
                    // With no Temperature attribute it returns a default struct whose VendorData
                    // is null, so both values become empty strings.
                    string temperature = temperatureAttribute.VendorData == null ? string.Empty : temperatureAttribute.VendorData[1].ToString();
                    string maxTemperature = temperatureAttribute.VendorData == null ? string.Empty : temperatureAttribute.VendorData[4].ToString();



                    properties["Temperature"] = temperature;
                    properties["MaximumTemperaturePowerCycle"] = maxTemperature;
                    properties["MaximumTemperatureLifetime"] = "";
                    properties["MinimumTemperaturePowerCycle"] = "";
                    properties["MinimumTemperatureLifetime"] = "";
                    properties["MaximumRecommended"] = "";
                    properties["MaximumTemperatureLimit"] = "";
                    properties["MinimumRecommended"] = "";
                    properties["MinimumTemperatureLimit"] = "";


                    // Each counter below follows the same pattern: Count() > 0 guards Single(),
                    // which then finds exactly one attribute because ids are unique. The stored
                    // figure is Value, the single byte after the flags, not the raw counter in
                    // VendorData.
                    if (smart.Attributes.Where(a => a.AttributeType == SmartAttributeType.PowerCycleCount).Count() > 0)
                    {
                        properties["PowerCycles"] = smart.Attributes.Where(a => a.AttributeType == SmartAttributeType.PowerCycleCount).Single().Value.ToString();
                    }
                    else
                        properties["PowerCycles"] = string.Empty;

                    if (smart.Attributes.Where(a => a.AttributeType == SmartAttributeType.PowerOnHoursPOH).Count() > 0)
                    {
                        properties["PowerOnHours"] = smart.Attributes.Where(a => a.AttributeType == SmartAttributeType.PowerOnHoursPOH).Single().Value.ToString();
                    }
                    else
                        properties["PowerOnHours"] = string.Empty;

                    if (smart.Attributes.Where(a => a.AttributeType == SmartAttributeType.LoadCycleCount).Count() > 0)
                    {
                        properties["LoadCycleCount"] = smart.Attributes.Where(a => a.AttributeType == SmartAttributeType.LoadCycleCount).Single().Value.ToString();
                    }
                    else
                        properties["LoadCycleCount"] = string.Empty;

                    // ReallocationEventCount has the enum value 196, shared with
                    // OfflineScanUncorrectableErrors, so this reads attribute 196.
                    if (smart.Attributes.Where(a => a.AttributeType == SmartAttributeType.ReallocationEventCount).Count() > 0)
                    {
                        properties["Reallocations"] = smart.Attributes.Where(a => a.AttributeType == SmartAttributeType.ReallocationEventCount).Single().Value.ToString();
                    }
                    else
                        properties["Reallocations"] = string.Empty;

                    // CurrentPendingSectorCount is 197, so this key and UltraDMACRCErrors below
                    // are filled from the same attribute and hold the same figure.
                    if (smart.Attributes.Where(a => a.AttributeType == SmartAttributeType.CurrentPendingSectorCount).Count() > 0)
                    {
                        properties["PendingReallocationCount"] = smart.Attributes.Where(a => a.AttributeType == SmartAttributeType.CurrentPendingSectorCount).Single().Value.ToString();
                    }
                    else
                        properties["PendingReallocationCount"] = string.Empty;

                    if (smart.Attributes.Where(a => a.AttributeType == SmartAttributeType.UncorrectableSectorCount).Count() > 0)
                    {

                        properties["OfflineScanUncorrectableErrors"] = smart.Attributes.Where(a => a.AttributeType == SmartAttributeType.UncorrectableSectorCount).Single().Value.ToString();
                    }
                    else
                        properties["OfflineScanUncorrectableErrors"] = string.Empty;



                    if (smart.Attributes.Where(a => a.AttributeType == SmartAttributeType.UltraDMACRCErrorCount).Count() > 0)
                    {

                        properties["UltraDMACRCErrors"] = smart.Attributes.Where(a => a.AttributeType == SmartAttributeType.UltraDMACRCErrorCount).Single().Value.ToString();
                    }
                    else
                        properties["UltraDMACRCErrors"] = string.Empty;

                    // Lifetime maximum and minimum are raw bytes 3 and 2 of the airflow temperature
                    // attribute (0xBE); VendorData[0] is the worst value.
                    if (smart.Attributes.Where(a => a.AttributeType == SmartAttributeType.AirflowTemperatureWDC).Count() > 0)
                    {

                        properties["SMARTMaximumTemperatureLifetime"] = smart.Attributes.Where(a => a.AttributeType == SmartAttributeType.AirflowTemperatureWDC).Single().VendorData[4].ToString();
                    }
                    else
                        properties["SMARTMaximumTemperatureLifetime"] = string.Empty;

                    if (smart.Attributes.Where(a => a.AttributeType == SmartAttributeType.AirflowTemperatureWDC).Count() > 0)
                    {

                        properties["SMARTMinimumTemperatureLifetime"] = smart.Attributes.Where(a => a.AttributeType == SmartAttributeType.AirflowTemperatureWDC).Single().VendorData[3].ToString();
                    }
                    else
                        properties["SMARTMinimumTemperatureLifetime"] = string.Empty;

                    if (smart.Attributes.Where(a => a.AttributeType == SmartAttributeType.StartStopCount).Count() > 0)
                    {

                        properties["StartStopCount"] = smart.Attributes.Where(a => a.AttributeType == SmartAttributeType.StartStopCount).Single().Value.ToString();
                    }
                    else
                        properties["StartStopCount"] = string.Empty;

                    // Only this disk's SMART record is read.
                    break;
                }
            }
            catch (ManagementException ex)
            {
                // The message is upper-cased and trimmed before the comparison, so case and
                // surrounding spaces do not matter.
                if (ex.Message.ToUpper().Trim() == "NOT SUPPORTED")
                {
                    // The blank set covers the same keys the success path writes, so records keep
                    // one key set whether or not SMART is supported.
                    properties["Temperature"] = "";
                    properties["MaximumTemperaturePowerCycle"] = "";
                    properties["MaximumTemperatureLifetime"] = "";
                    properties["MinimumTemperaturePowerCycle"] = "";
                    properties["MinimumTemperatureLifetime"] = "";
                    properties["MaximumRecommended"] = "";
                    properties["MaximumTemperatureLimit"] = "";
                    properties["MinimumRecommended"] = "";
                    properties["MinimumTemperatureLimit"] = "";
                    properties["PowerCycles"] = "";
                    properties["PowerOnHours"] = "";
                    properties["LoadCycleCount"] = "";
                    properties["Reallocations"] = "";
                    properties["PendingReallocationCount"] = "";
                    properties["OfflineScanUncorrectableErrors"] = "";
                    properties["UltraDMACRCErrors"] = "";
                    properties["SMARTMaximumTemperatureLifetime"] = "";
                    properties["SMARTMinimumTemperatureLifetime"] = "";
                    properties["StartStopCount"] = "";

                }
                else
                {
                    // Any other WMI failure leaves the SMART keys unset and stores the message and
                    // stack trace under ERRO instead.
                    properties["ERRO"] = ex.Message + " - " + ex.StackTrace;
                }

            }
        }
    }

}
