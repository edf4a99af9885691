using System.Text;
using Microsoft.Win32;

namespace Business.SystemInfo
{
    /// <summary>
    /// Details of a monitor read from its EDID in the registry.
    /// </summary>
    public class DisplayDetails
    {
        private const string DisplayKey = @"SYSTEM\CurrentControlSet\Enum\DISPLAY";

        public string SerialNumber { get; private set; }

        /// <summary>
        /// The first monitor's details, or null when no monitor has an EDID.
        /// </summary>
        public static DisplayDetails GetMonitorDetails()
        {
            RegistryKey display = WindowsRegistry.RegistryClass.GetRegistry(DisplayKey);
            if (display == null)
                return null;
            foreach (string model in display.GetSubKeyNames())
            {
                foreach (string instance in display.OpenSubKey(model).GetSubKeyNames())
                {
                    RegistryKey parameters = display.OpenSubKey(model + @"\" + instance + @"\Device Parameters");
                    byte[] edid = parameters == null ? null : parameters.GetValue("EDID") as byte[];
                    if (edid != null)
                        return new DisplayDetails { SerialNumber = GetSerialNumber(edid) };
                }
            }
            return null;
        }

        /// <summary>
        /// The text of the 18-byte descriptor tagged 0xFF (at 54, 72, 90 or 108); "" when there is none.
        /// </summary>
        private static string GetSerialNumber(byte[] edid)
        {
            for (int offset = 54; offset + 18 <= edid.Length && offset <= 108; offset += 18)
            {
                if (edid[offset] == 0 && edid[offset + 1] == 0 && edid[offset + 3] == 0xFF)
                    return Encoding.ASCII.GetString(edid, offset + 5, 13).Split('\n')[0].Trim();
            }
            return string.Empty;
        }
    }
}
