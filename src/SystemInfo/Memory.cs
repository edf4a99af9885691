/*
 * Builds one dictionary for each installed memory module from WMI Win32_PhysicalMemory. Every
 * entry carries that module's own details along with system-wide figures: total capacity, maximum
 * supported memory and page-file sizes. GetMemory runs the same query twice, first to sum all
 * capacities and then to build the entries, so each entry can show the total. The enums turn the
 * numeric FormFactor and MemoryType codes into readable names, and GetPageFile writes the
 * page-file keys into each dictionary.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace Business.SystemInfo
{
    /// <summary>
    /// Member of physical memory 
    /// </summary>
    public class Memory
    {
        /// <summary>
        /// Casting a code that is not listed here still works, and ToString then gives the bare
        /// number instead of a name.
        /// </summary>
        private enum FormFactor
        {
            Unknown = 0,
            Other = 1,
            SIP = 2,
            DIP = 3,
            ZIP = 4,
            SOJ = 5,
            Proprietary = 6,
            SIMM = 7,
            DIMM = 8,
            TSOP = 9,
            PGA = 10,
            RIMM = 11,
            SODIMM = 12,
            SRIMM = 13,
            SMD = 14,
            SSMP = 15,
            QFP = 16,
            TQFP = 17,
            SOIC = 18,
            LCC = 19,
            PLCC = 20,
            BGA = 21,
            FPBGA = 22,
            LGA = 23
        }

        /// <summary>
        /// Underscores become spaces when shown, so DDR_2 displays as "DDR 2" and _3DRAM as "
        /// 3DRAM" with a leading space, since an identifier cannot start with a digit.
        /// </summary>
        private enum TypeMemory
        {
            Unknown = 0,
            Other = 1,
            DRAM = 2,
            Synchronous_DRAM = 3,
            Cache_DRAM = 4,
            EDO = 5,
            EDRAM = 6,
            VRAM = 7,
            SRAM = 8,
            RAM = 9,
            ROM = 10,
            Flash = 11,
            EEPROM = 12,
            FEPROM = 13,
            EPROM = 14,
            CDRAM = 15,
            _3DRAM = 16,
            SDRAM = 17,
            SGRAM = 18,
            RDRAM = 19,
            DDR = 20,
            DDR_2 = 21
        }

        /// <summary>
        /// Retry the informations of physical memory
        /// </summary>
        /// <returns>Memory specifications</returns>
        public static List<Dictionary<string, string>> GetMemory()
        {
            List<Dictionary<string, string>> memoryProperties = new List<Dictionary<string, string>>();

            // GetMaxMemory gives MaxCapacity in bytes; dividing by 1024 here gives KB, and
            // ConvertBytesToMegabytes later gives GB. For example, 17179869184 becomes 16777216,
            // which becomes 16.00 GB.
            long maxMemory = long.Parse(MemoryPerformanceBusiness.GetMaxMemory()[0]["MaxCapacity"]);
            maxMemory /= 1024;

            // 32bits suporta 4194304 = 4gb
            if (!InitialValuesBusiness.Is64BitOperatingSystem)
                maxMemory = 4194304L;

            string wmiClass = "SELECT * FROM Win32_PhysicalMemory ";
            var managementObjectSearcher = new ManagementObjectSearcher("root\\CIMV2", wmiClass);
            
            // Holds the sum in megabytes, so dividing by 1024 later gives GB. For example, two
            // modules of 8589934592 bytes each add 8192 + 8192 = 16384, which is shown as 16.00
            // GB.
            double capacity = 0;
            foreach (ManagementObject physicalMemory in managementObjectSearcher.Get())
            {
                capacity += Util.ConvertBytesToMegabytes(Util.GetValueFloat(physicalMemory["Capacity"]));
            }

            // Get() runs the query again, so this loop walks a fresh result set and builds one
            // dictionary per module.
            foreach (ManagementObject physicalMemory in managementObjectSearcher.Get())
            {
                Dictionary<string, string> properties = new Dictionary<string, string>();

                // int.Parse throws FormatException if the text for either code is not an integer.
                string strFormFactorType =              ((FormFactor)int.Parse(Util.GetValue(physicalMemory["FormFactor"]))).ToString() +
                                                        " - " +
                                                        ((TypeMemory)int.Parse(Util.GetValue(physicalMemory["MemoryType"]))).ToString().Replace("_", " ");

                // Bytes are divided by 1048576 with no formatting, so 8589934592 bytes gives "8192
                // MB " followed by the form factor and type.
                properties["Name"] =                    Util.GetValueFloat(physicalMemory["Capacity"]) / 1048576 + " MB " + strFormFactorType;
                properties["TotalPhysicalMemory"] =     (capacity / 1024).ToString("n2") + " GB";
                properties["MaximumSupportedMemory"] =  Util.ConvertBytesToMegabytes(maxMemory).ToString("n2") + " GB";
                // Runs once per module, repeating the page-file query and writing the same values
                // into every dictionary.
                GetPageFile(properties);
                properties["Source"] =                  Util.GetValue(physicalMemory["DeviceLocator"]);
                properties["MemorySize"] =              Util.GetValue(physicalMemory["Capacity"]);
                properties["MemoryType"] =              strFormFactorType;
                properties["MemoryManufacturer"] =      Util.GetValue(physicalMemory["Manufacturer"]);
                properties["MemoryManufacturerDate"] =  Util.GetValue(physicalMemory["InstallDate"]);
                properties["MemoryPartNumber"] =        Util.GetValue(physicalMemory["PartNumber"]);
                properties["MemorySerialNumber"] =      Util.GetValue(physicalMemory["SerialNumber"]);
                properties["DIV"] =                     "DIV";
                memoryProperties.Add(properties);
            }

            return memoryProperties;
        }

        /// <summary>
        /// Retry the informations of page file
        /// </summary>
        /// <param name="properties">page file specifications are written here</param>
        private static void GetPageFile(Dictionary<string, string> properties)
        {
            string wmiClass = "SELECT * FROM Win32_PageFileUsage ";
            var managementObjectSearcher = new ManagementObjectSearcher("root\\CIMV2", wmiClass);
            var collectionResult = managementObjectSearcher.Get();

            // The break keeps only the first page file. With no page file, none of these keys is
            // set.
            foreach (var item in collectionResult)
            {
                //AllocatedBaseSize e PeakUsage Em Megabytes
                decimal totalSize = Util.GetValueDecimal(item["AllocatedBaseSize"]) / 1024;
                properties["TotalSize"] = totalSize.ToString("n2") + " GB";

                // RecommendedTotalSize is the allocated size plus the peak usage, so 2048 MB
                // allocated and 512 MB peak give 2.00 + 0.50 = 2.50 GB.
                decimal RecommendedMemory = Util.GetValueDecimal(item["PeakUsage"]) / 1024;
                decimal TotalMemory = totalSize + RecommendedMemory;
                properties["RecommendedTotalSize"] = TotalMemory.ToString("n2") + " GB";  
                properties["PageFile"] = Util.GetValue(item["Caption"]);
                properties["Location"] = Util.GetValue(item["Caption"]);
                properties["SizePageFiles"] = totalSize.ToString("n2") + " GB";
                break;
            }
        }

        /// <summary>
        /// Returns the same limits as text, in the kilobyte units that GetMemory uses for
        /// maxMemory.
        /// </summary>
        private static string GetMaximumSupportedMemory()
        {
            
            if (InitialValuesBusiness.Is64BitOperatingSystem)
                return 16777216.ToString();
            else
                return 4194304.ToString();
        }
    }
}
