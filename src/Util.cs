using System;
using System.Globalization;
using System.Management;

namespace Business
{
    /// <summary>
    /// Conversions shared by the business classes: WMI values to text and numbers, sizes and dates.
    /// </summary>
    public static class Util
    {
        static readonly CultureInfo cultureEN = new CultureInfo("en-US");

        public static string GetValue(object value)
        {
            return value == null ? "" : value.ToString();
        }

        public static float GetValueFloat(object value)
        {
            return GetValue(value) == "" ? 0 : Convert.ToSingle(value);
        }

        public static decimal GetValueDecimal(object value)
        {
            return GetValue(value) == "" ? 0 : Convert.ToDecimal(value);
        }

        public static int GetValueInt(object value)
        {
            return GetValue(value) == "" ? 0 : Convert.ToInt32(value);
        }

        public static double ConvertBytesToMegabytes(double bytes)
        {
            return bytes / 1024 / 1024;
        }

        /// <summary>
        /// Takes a byte count to gigabytes.
        /// </summary>
        public static decimal ConvertKBytesToGigabytes(decimal bytes)
        {
            return bytes / 1024 / 1024 / 1024;
        }

        /// <summary>
        /// Takes a megabyte count to gigabytes.
        /// </summary>
        public static decimal ConvertBytesToGigabytes(decimal megabytes)
        {
            return megabytes / 1024;
        }

        /// <summary>
        /// MM/dd/yyyy HH:mm:ss in en-US; "" for DateTime.MinValue.
        /// </summary>
        public static string GetFormattedDate(DateTime date)
        {
            return date == DateTime.MinValue ? "" : date.ToString("MM/dd/yyyy HH:mm:ss", cultureEN);
        }

        /// <summary>
        /// The same form for a date given as text; "" when it is empty or not a date.
        /// </summary>
        public static string GetFormattedDate(string date)
        {
            DateTime parsed;
            return DateTime.TryParse(date, cultureEN, DateTimeStyles.None, out parsed) ? GetFormattedDate(parsed) : "";
        }

        public static ManagementObjectCollection GetDriverInformationById(string deviceId)
        {
            string query = "SELECT * FROM Win32_PnPSignedDriver WHERE DeviceID = '" + deviceId.Replace(@"\", @"\\").Replace("'", @"\'") + "'";
            return new ManagementObjectSearcher(@"root\CIMV2", query).Get();
        }
    }
}
