// Stand-in for the power manager's interface assembly (PwrMgrIF.dll) on Linux: SmartBattery reads
// the batteries of the machine named by WINDOWS_MACHINE from its battery.xml, and the power
// manager's install path from its registry. Only the members that Business calls are here.
using System;
using System.Globalization;
using System.IO;
using System.Xml;
using Microsoft.Win32;

namespace PowerManagerInterface
{
    /// <summary>
    /// One battery at a time: LoadBatteryInfo reads a slot, the getters give what it read.
    /// </summary>
    public class SmartBattery
    {
        XmlElement battery;

        public string GetPwrMgrInstallPath()
        {
            return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Lenovo\PWRMGRV\Path", null, null) as string;
        }

        /// <summary>
        /// Reads slot 1 (main) or 2 (second): 0 when a battery sits there, 1 when none does.
        /// </summary>
        public int LoadBatteryInfo(uint batteryNumber)
        {
            battery = null;
            string file = Path.Combine(Environment.GetEnvironmentVariable("WINDOWS_MACHINE") ?? "", "battery.xml");
            if (File.Exists(file))
            {
                XmlDocument document = new XmlDocument();
                document.Load(file);
                battery = document.SelectSingleNode("/batteries/battery[@slot='" + batteryNumber + "']") as XmlElement;
            }
            return battery == null ? 1 : 0;
        }

        public string GetBarCode()
        {
            return battery.GetAttribute("barCode");
        }

        /// <summary>
        /// The health colour: Green, Yellow or Red.
        /// </summary>
        public string GetHealth()
        {
            return battery.GetAttribute("health");
        }

        public string GetName()
        {
            return battery.GetAttribute("name");
        }

        public uint GetRemainingPercent()
        {
            return (uint)Number("remainingPercent");
        }

        /// <summary>
        /// In mWh (battery.xml gives Wh).
        /// </summary>
        public uint GetDesignCapacity()
        {
            return (uint)Math.Round(Number("designCapacity") * 1000);
        }

        /// <summary>
        /// In mWh (battery.xml gives Wh).
        /// </summary>
        public uint GetFullChargeCapacity()
        {
            return (uint)Math.Round(Number("fullChargeCapacity") * 1000);
        }

        /// <summary>
        /// DateTime.MinValue when the battery does not know it.
        /// </summary>
        public DateTime GetManufactureDate()
        {
            return Date("manufactureDate");
        }

        /// <summary>
        /// DateTime.MinValue when the battery does not know it.
        /// </summary>
        public DateTime GetFirstUsedDate()
        {
            return Date("firstUsedDate");
        }

        decimal Number(string name)
        {
            string text = battery.GetAttribute(name);
            return text == "" ? 0 : decimal.Parse(text, CultureInfo.InvariantCulture);
        }

        DateTime Date(string name)
        {
            string text = battery.GetAttribute(name);
            return text == "" ? DateTime.MinValue : DateTime.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
