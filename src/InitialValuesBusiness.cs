using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Text;

namespace Business
{
    /// <summary>
    /// The machine facts the other business classes start from: operating system, serial number,
    /// product and machine family.
    /// </summary>
    public static class InitialValuesBusiness
    {
        public static bool Is64BitOperatingSystem
        {
            get { return Environment.Is64BitOperatingSystem; }
        }

        /// <summary>
        /// One row: OS, SerialNumber, Product, MachineTypeExtension, MachineType and CurrentUICulture.
        /// </summary>
        public static List<Dictionary<string, string>> InitValues()
        {
            Dictionary<string, string> properties = new Dictionary<string, string>();
            properties["OS"] = Util.GetValue(GetFirst("Win32_OperatingSystem")["Caption"]);
            properties["SerialNumber"] = Util.GetValue(GetFirst("Win32_BIOS")["SerialNumber"]);
            ManagementObject product = GetFirst("Win32_ComputerSystemProduct");
            properties["Product"] = Util.GetValue(product["Name"]);
            // The family is the first word of the product version, e.g. "IdeaPad Y510p" gives IdeaPad.
            string extension = Util.GetValue(product["Version"]).Split(' ')[0];
            properties["MachineTypeExtension"] = extension;
            if (extension.StartsWith("Think", StringComparison.OrdinalIgnoreCase))
                properties["MachineType"] = "Think";
            else if (extension.StartsWith("Idea", StringComparison.OrdinalIgnoreCase))
                properties["MachineType"] = "Idea";
            else
                properties["MachineType"] = extension;
            properties["CurrentUICulture"] = CultureInfo.CurrentUICulture.Name.Replace("-", "_");
            return new List<Dictionary<string, string>> { properties };
        }

        /// <summary>
        /// Windows 8 is version 6.2; later versions count too.
        /// </summary>
        public static bool IsWin8()
        {
            Version version;
            return Version.TryParse(Util.GetValue(GetFirst("Win32_OperatingSystem")["Version"]), out version) && version >= new Version(6, 2);
        }

        /// <summary>
        /// One line "MaxMemoryCapacity:&lt;kB&gt;" per physical memory array.
        /// </summary>
        public static string RunCmd3()
        {
            StringBuilder result = new StringBuilder();
            foreach (ManagementObject mo in new ManagementObjectSearcher("root\\CIMV2", "SELECT MaxCapacity FROM Win32_PhysicalMemoryArray").Get())
                result.AppendLine("MaxMemoryCapacity:" + Util.GetValue(mo["MaxCapacity"]));
            return result.ToString();
        }

        /// <summary>
        /// The first instance of the class; an empty object, whose properties read as null, when there is none.
        /// </summary>
        private static ManagementObject GetFirst(string wmiClass)
        {
            foreach (ManagementObject mo in new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM " + wmiClass).Get())
                return mo;
            return new ManagementObject();
        }
    }
}
