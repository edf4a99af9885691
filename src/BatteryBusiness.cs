/*
 * Gathers charge, health, capacity and warranty information for up to two batteries and turns it
 * into alert records, returning everything as lists of string dictionaries in which each record
 * ends with a "DIV" marker. The data source depends on the machine. It can be a control assembly
 * loaded by reflection from the power-management install folder, or the SmartBattery wrapper when
 * InitialValuesBusiness.IsWin8() is true. For the machine family that GetAlertsBattery singles out
 * by MachineTypeExtension, it is a native export loaded with LoadLibrary combined with WMI
 * Win32_Battery rows. GetAlertsBattery calls one of the data methods and maps each record's
 * Condition and capacity values to CRITICAL or NONCRITICAL alerts. Most public methods catch
 * exceptions and append an "ERRO" record carrying the message and stack trace instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using PowerManagerInterface;
using WindowsRegistry;

namespace Business
{
    /// <summary>
    /// The static fields are the two registry key paths and the warranty request template. Every
    /// method works from its arguments and from fresh calls to the registry, WMI, reflection or
    /// native code.
    /// </summary>
    public static class BatteryBusiness
    {
        #region Idea

        #region Idea Const

        /// <summary>
        /// GetBatteryDataIdea searches this key first for the ENERGY_INSTALLPATH value. The
        /// Wow6432Node variant below is where 32-bit software's keys appear on 64-bit Windows, and
        /// it is tried once both registry views of this key have returned an empty string.
        /// </summary>
        public static string KeyWindowsRegistryIdea = @"SOFTWARE\Lenovo\Energy Management";
        public static string KeyWindowsRegistryIdea2 = @"SOFTWARE\Wow6432Node\Lenovo\Energy Management";

        #endregion Idea Const

        #region Idea Struct

        /// <summary>
        /// Managed signature for the native "GetBatteryMode" export, called with the cdecl
        /// convention. The callee fills the struct passed by reference, and GetBatteryDataIdea does
        /// not read the int it returns.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int GetBatteryMode(ref BatteryInfomation BInformation);

        /// <summary>
        /// Pack = 1 lays out the int count and the pointer with no padding between them, so a
        /// native counterpart would need the same one-byte packing for this pair.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct STRUCT_DLL
        {
            public int count_int;
            public IntPtr ints;
        }

        /// <summary>
        /// Receives the flags written by the native GetBatteryMode call. With sequential layout,
        /// each bool field is marshalled by default as a four-byte Win32 BOOL, so the native struct
        /// must declare nine four-byte fields in exactly this order. Reordering or adding fields
        /// here shifts every flag after the change. GetBatteryDataIdea reads BAT_FAILURE,
        /// MAIN_BAT_BAD and SECOND_BAT_BAD.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BatteryInfomation
        {
            public bool FCC_RUNNING;
            public bool MAIN_BAT_BAD;
            public bool SECOND_BAT_BAD;
            public bool STORAGE_MODE;
            public bool ILLEGAL_BAT;
            public bool BAT_FAILURE;
            public bool BAT_72HRs;
            public bool FAST_CHARGE;
            public bool RESERVED_GET_MODE;
        }

        #endregion Idea Struct

        #region Imports

        /// <summary>
        /// Returns IntPtr.Zero when the DLL cannot be loaded. SetLastError makes the Win32 error
        /// code available through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern IntPtr LoadLibrary(string dllToLoad);

        /// <summary>
        /// Win32 export names are ANSI strings, which matches the Ansi charset. A name that is not
        /// exported returns IntPtr.Zero.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

        /// <summary>
        /// Releases a handle obtained from LoadLibrary. GetBatteryDataIdea calls it after the
        /// battery records are assembled.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool FreeLibrary(IntPtr hModule);

        #endregion Imports

        /// <summary>
        /// Get battery data
        /// </summary>
        /// <returns></returns>
        public static List<Dictionary<string, string>> myGetBatteryData()
        {
            // Reads both battery slots from the reflection object returned by GetPMObj and copies
            // its raw strings, without parsing capacities or deriving a warranty date. Its key set
            // (BatteryCondition, ManufactureDate, EstimatedChargeRemaining, EstimatedRunTime,
            // FirstUsedDate, Status) differs from GetBatteryData's, so its records do not match
            // what GetAlertsBattery reads.
            List<Dictionary<string, string>> list = new List<Dictionary<string, string>>();
            Dictionary<string, string> dic = new Dictionary<string, string>();
            try
            {
                // Without an install path there is nothing to query. The result is then a single
                // record with the flag set to "false" and empty fields, rather than one record per
                // slot.
                if (!BatteryBusiness.IsInstalledPM())
                {
                    dic.Add("BatterySoftwareInstaled", "false");
                    dic.Add("ID", "");
                    dic.Add("BatteryNo", "");
                    dic.Add("BatteryCondition", "");
                    dic.Add("DeviceName", "");
                    dic.Add("ManufactureDate", "");
                    dic.Add("EstimatedChargeRemaining", "");
                    dic.Add("EstimatedRunTime", "");
                    dic.Add("FirstUsedDate", "");
                    dic.Add("DesignCapacity", "");
                    dic.Add("FullChargeCapacity", "");
                    dic.Add("Status", "");
                    dic.Add("DIV", "DIV");
                    list.Add(dic);
                    return list;
                }

                object objMain, objSecond;
                // Slot number 1 makes GetPMObj read the MainBattery property; any other number
                // reads SecondBattery.
                objMain = BatteryBusiness.GetPMObj(1);

                dic.Add("BatterySoftwareInstaled", "true");
                // The condition is read through the two-level overload, which maps colour codes to
                // Poor, Fair, Good or Not installed. Only the Not installed spelling uppercases to
                // "NOT INSTALLED", so an empty string from a failed read still takes the populated
                // branch and fills it with empty values.
                if (BatteryBusiness.GetValuePW(objMain, "Condition", "MyCondition").ToUpper() != "NOT INSTALLED")
                {
                    dic.Add("BatteryNo", "main");
                    // The ID joins bar code and device name with no separator; for example, bar
                    // code "ABC" and name "XYZ" give "ABCXYZ". Alert records copy this ID to
                    // identify the battery.
                    dic.Add("ID", BatteryBusiness.GetValuePW(objMain, "BarCodingNumber") + BatteryBusiness.GetValuePW(objMain, "DeviceName"));
                    dic.Add("BatteryCondition", BatteryBusiness.GetValuePW(objMain, "Condition", "MyCondition"));
                    dic.Add("BarCodingNumber", BatteryBusiness.GetValuePW(objMain, "BarCodingNumber"));
                    dic.Add("DeviceName", BatteryBusiness.GetValuePW(objMain, "DeviceName"));
                    dic.Add("ManufactureDate", BatteryBusiness.GetValuePW(objMain, "ManufactureDate"));
                    dic.Add("EstimatedChargeRemaining", BatteryBusiness.GetValuePW(objMain, "RemainingPercent"));
                    dic.Add("EstimatedRunTime", BatteryBusiness.GetValuePW(objMain, "RemainingTime"));
                    dic.Add("FirstUsedDate", BatteryBusiness.GetValuePW(objMain, "FirstUsedDate"));
                    dic.Add("DesignCapacity", BatteryBusiness.GetValuePW(objMain, "DesignCapacity"));
                    dic.Add("FullChargeCapacity", BatteryBusiness.GetValuePW(objMain, "FullChargeCapacity"));
                    dic.Add("Status", BatteryBusiness.GetValuePW(objMain, "Status"));
                    dic.Add("DIV", "DIV");
                }
                else
                {
                    // For an absent battery the record keeps the same keys as the populated
                    // branch, but only the slot and the condition carry values.
                    dic.Add("BatteryNo", "main");
                    dic.Add("ID", "");
                    dic.Add("BatteryCondition", BatteryBusiness.GetValuePW(objMain, "Condition", "MyCondition"));
                    dic.Add("DeviceName", "");
                    dic.Add("BarCodingNumber", "");
                    dic.Add("ManufactureDate", "");
                    dic.Add("EstimatedChargeRemaining", "");
                    dic.Add("EstimatedRunTime", "");
                    dic.Add("FirstUsedDate", "");
                    dic.Add("DesignCapacity", "");
                    dic.Add("FullChargeCapacity", "");
                    dic.Add("Status", "");
                    dic.Add("DIV", "DIV");
                }
                list.Add(dic);


                // A new dictionary is needed because the main record is already in the list.
                // Adding the second battery's keys to the same instance would throw
                // ArgumentException on duplicate keys.
                dic = new Dictionary<string, string>();

                objSecond = BatteryBusiness.GetPMObj(2);

                dic.Add("BatterySoftwareInstaled", "true");
                if (BatteryBusiness.GetValuePW(objSecond, "Condition", "MyCondition").ToUpper() != "NOT INSTALLED")
                {
                    dic.Add("BatteryNo", "second");
                    dic.Add("ID", BatteryBusiness.GetValuePW(objSecond, "BarCodingNumber") + BatteryBusiness.GetValuePW(objSecond, "DeviceName"));
                    dic.Add("BatteryCondition", BatteryBusiness.GetValuePW(objSecond, "Condition", "MyCondition"));
                    dic.Add("DeviceName", BatteryBusiness.GetValuePW(objSecond, "DeviceName"));
                    dic.Add("BarCodingNumber", BatteryBusiness.GetValuePW(objSecond, "BarCodingNumber"));
                    dic.Add("ManufactureDate", BatteryBusiness.GetValuePW(objSecond, "ManufactureDate"));
                    dic.Add("EstimatedChargeRemaining", BatteryBusiness.GetValuePW(objSecond, "RemainingPercent"));
                    dic.Add("EstimatedRunTime", BatteryBusiness.GetValuePW(objSecond, "RemainingTime"));
                    dic.Add("FirstUsedDate", BatteryBusiness.GetValuePW(objSecond, "FirstUsedDate"));
                    dic.Add("DesignCapacity", BatteryBusiness.GetValuePW(objSecond, "DesignCapacity"));
                    dic.Add("FullChargeCapacity", BatteryBusiness.GetValuePW(objSecond, "FullChargeCapacity"));
                    dic.Add("Status", BatteryBusiness.GetValuePW(objSecond, "Status"));
                    dic.Add("DIV", "DIV");
                }
                else
                {
                    dic.Add("BatteryNo", "second");
                    dic.Add("ID", "");
                    dic.Add("BatteryCondition", BatteryBusiness.GetValuePW(objSecond, "Condition", "MyCondition"));
                    dic.Add("DeviceName", "");
                    dic.Add("BarCodingNumber", "");
                    dic.Add("ManufactureDate", "");
                    dic.Add("EstimatedChargeRemaining", "");
                    dic.Add("EstimatedRunTime", "");
                    dic.Add("FirstUsedDate", "");
                    dic.Add("DesignCapacity", "");
                    dic.Add("FullChargeCapacity", "");
                    dic.Add("Status", "");
                    dic.Add("DIV", "DIV");
                }
                list.Add(dic);
                return list;
            }
            catch (Exception err)
            {
                // The dictionary in progress, possibly half-filled, receives the message and stack
                // trace and is appended. Records completed before the failure stay in the list, so
                // a full main record can be followed by a partial second record carrying ERRO.
                dic.Add("ERRO", err.Message + " - " + err.StackTrace);
                list.Add(dic);
                return list;
            }
        }

        /// <summary>
        /// Get battery data
        /// </summary>
        /// <returns></returns>
        public static List<Dictionary<string, string>> GetBatteryData(string machineType)
        {
            // Produces one record per battery slot with the keys GetAlertsBattery reads
            // (Condition, DesignCapacity, FullChargeCapacity), plus ID, BatteryNo, DeviceName,
            // AtualCharge, Capacity and Warranty for display. Unlike myGetBatteryData, it parses
            // capacities into numbers and derives a warranty date.
            List<Dictionary<string, string>> list = new List<Dictionary<string, string>>();
            Dictionary<string, string> dic = new Dictionary<string, string>();
            try
            {
                // When the software is missing, the result is one record with the flag "false".
                // GetAlertsBattery turns that record into a single BatterySoftwareNotInstaled
                // alert.
                if (!BatteryBusiness.IsInstalledPM())
                {
                    dic.Add("BatterySoftwareInstaled", "false");
                    dic.Add("ID", "");
                    dic.Add("BarCodingNumber", "");
                    dic.Add("BatteryNo", "");
                    dic.Add("Condition", "");
                    dic.Add("DesignCapacity", "");
                    dic.Add("FullChargeCapacity", "");
                    dic.Add("DeviceName", "");
                    dic.Add("AtualCharge", "");
                    dic.Add("Capacity", "");
                    dic.Add("Warranty", "");
                    dic.Add("DIV", "DIV");
                    list.Add(dic);
                    return list;
                }

                // The SmartBattery path builds both slots through LoadSmartBattery, whose
                // dictionaries lack the install flag, so the flag is added here. These records get
                // no PowerManagerPath key.
                if (InitialValuesBusiness.IsWin8())
                {
                    Dictionary<string, string> batteryData = LoadSmartBattery(true);
                    batteryData.Add("BatterySoftwareInstaled", "true");
                    list.Add(batteryData);
                    batteryData = LoadSmartBattery(false);
                    batteryData.Add("BatterySoftwareInstaled", "true");
                    list.Add(batteryData);
                }
                else
                {
                    dic.Add("BatterySoftwareInstaled", "true");
                    // IsInstalledPM has just confirmed that this registry value is non-empty, so
                    // Path.Combine receives a real folder. A value without a drive colon is
                    // repaired later by WorkarroundPathSoftware.
                    string path = GetPMInstallPath();
                    path = Path.Combine(path, "PWMUI.EXE");
                    dic.Add("PowerManagerPath", path);

                    object objMain, objSecond;
                    objMain = BatteryBusiness.GetPMObj(1);
                    int start;
                    double DesignCapacity, FullChargeCapacity;

                    if (BatteryBusiness.GetValuePW(objMain, "Condition", "MyCondition").ToUpper() != "NOT INSTALLED")
                    {
                        // The number ends at the first space or, when there is none, at "wh" in
                        // the lowercased text. For example, "57.0 Wh" gives start 4 and the value
                        // 57.0, and "57.0Wh" also gives 4. Text with neither marker yields start
                        // -1, Substring throws, and the method ends in its catch.
                        start = BatteryBusiness.GetValuePW(objMain, "DesignCapacity").IndexOf(" ");
                        if (start < 0) start = BatteryBusiness.GetValuePW(objMain, "DesignCapacity").ToLower().IndexOf("wh");

                        // Empty text or "-" counts as 0. Parsing uses the en-US culture, so a dot
                        // is read as the decimal separator whatever the user's locale.
                        DesignCapacity = BatteryBusiness.GetValuePW(objMain, "DesignCapacity").Length == 0 || BatteryBusiness.GetValuePW(objMain, "DesignCapacity") == "-" ? 0 : Convert.ToDouble(BatteryBusiness.GetValuePW(objMain, "DesignCapacity").Substring(0, start).Trim(), CultureInfo.CreateSpecificCulture("en-US"));

                        start = BatteryBusiness.GetValuePW(objMain, "FullChargeCapacity").IndexOf(" ");
                        if (start < 0) start = BatteryBusiness.GetValuePW(objMain, "FullChargeCapacity").ToLower().IndexOf("wh");
                        FullChargeCapacity = BatteryBusiness.GetValuePW(objMain, "FullChargeCapacity").Length == 0 || BatteryBusiness.GetValuePW(objMain, "FullChargeCapacity") == "-" ? 0 : Convert.ToDouble(BatteryBusiness.GetValuePW(objMain, "FullChargeCapacity").Substring(0, start).Trim(), CultureInfo.CreateSpecificCulture("en-US"));

                        dic.Add("BatteryNo", "main");
                        dic.Add("ID", BatteryBusiness.GetValuePW(objMain, "BarCodingNumber") + BatteryBusiness.GetValuePW(objMain, "DeviceName"));
                        dic.Add("Condition", BatteryBusiness.GetValuePW(objMain, "Condition", "MyCondition"));
                        dic.Add("DeviceName", BatteryBusiness.GetValuePW(objMain, "DeviceName"));
                        dic.Add("BarCodingNumber", BatteryBusiness.GetValuePW(objMain, "BarCodingNumber"));
                        dic.Add("AtualCharge", BatteryBusiness.GetValuePW(objMain, "RemainingPercent"));
                        // Capacity is the full-charge capacity as a percentage of the design
                        // capacity, capped at 100 and rounded to a whole number. For example, 45.6
                        // against 57.0 gives 45.6 * 100 / 57.0 = 80, stored as "80". A value of
                        // 60.0 against 57.0 gives 105.3, stored as "100".
                        dic.Add("Capacity", ((FullChargeCapacity * 100 / DesignCapacity) > 100 ? 100 : (FullChargeCapacity * 100 / DesignCapacity)).ToString("0"));
                        // The stored capacities are the parsed numbers without units, formatted in
                        // the current culture. So "57.0 Wh" becomes "57", and a missing value
                        // becomes "0".
                        dic.Add("DesignCapacity", DesignCapacity.ToString());
                        dic.Add("FullChargeCapacity", FullChargeCapacity.ToString());

                        // A warranty date is computed only when both dates are present, since "-"
                        // marks a date the software does not report. GetWarrantyDate itself
                        // returns "" for dates it cannot use.
                        if (BatteryBusiness.GetValuePW(objMain, "ManufactureDate") != "-" && BatteryBusiness.GetValuePW(objMain, "FirstUsedDate") != "-")
                        {
                            dic.Add("Warranty", BatteryBusiness.GetWarrantyDate(BatteryBusiness.GetValuePW(objMain, "ManufactureDate"), BatteryBusiness.GetValuePW(objMain, "FirstUsedDate")));
                        }
                        else
                        {
                            dic.Add("Warranty", "");
                        }
                        dic.Add("DIV", "DIV");
                    }
                    else
                    {
                        dic.Add("BatteryNo", "main");
                        dic.Add("ID", "");
                        dic.Add("Condition", BatteryBusiness.GetValuePW(objMain, "Condition", "MyCondition"));
                        dic.Add("DeviceName", "");
                        dic.Add("BarCodingNumber", "");
                        dic.Add("AtualCharge", "");
                        dic.Add("Capacity", "");
                        dic.Add("Warranty", "");
                        dic.Add("DesignCapacity", "");
                        dic.Add("FullChargeCapacity", "");
                        dic.Add("DIV", "DIV");
                    }
                    list.Add(dic);

                    // This is a fresh record for the second slot. It is seeded with the flag here
                    // because neither branch below adds it.
                    dic = new Dictionary<string, string>();
                    dic.Add("BatterySoftwareInstaled", "true");

                    objSecond = BatteryBusiness.GetPMObj(2);

                    if (BatteryBusiness.GetValuePW(objSecond, "Condition", "MyCondition").ToUpper() != "NOT INSTALLED")
                    {
                        start = BatteryBusiness.GetValuePW(objSecond, "DesignCapacity").IndexOf(" ");
                        if (start < 0) start = BatteryBusiness.GetValuePW(objSecond, "DesignCapacity").ToLower().IndexOf("wh");
                        DesignCapacity = BatteryBusiness.GetValuePW(objSecond, "DesignCapacity").Length == 0 || BatteryBusiness.GetValuePW(objSecond, "DesignCapacity") == "-" ? 0 : Convert.ToDouble(BatteryBusiness.GetValuePW(objSecond, "DesignCapacity").Substring(0, start).Trim(), CultureInfo.CreateSpecificCulture("en-US"));

                        start = BatteryBusiness.GetValuePW(objSecond, "FullChargeCapacity").IndexOf(" ");
                        if (start < 0) start = BatteryBusiness.GetValuePW(objSecond, "FullChargeCapacity").ToLower().IndexOf("wh");
                        FullChargeCapacity = BatteryBusiness.GetValuePW(objSecond, "FullChargeCapacity").Length == 0 || BatteryBusiness.GetValuePW(objSecond, "FullChargeCapacity") == "-" ? 0 : Convert.ToDouble(BatteryBusiness.GetValuePW(objSecond, "FullChargeCapacity").Substring(0, start).Trim(), CultureInfo.CreateSpecificCulture("en-US"));

                        dic.Add("BatteryNo", "second");
                        dic.Add("ID", BatteryBusiness.GetValuePW(objSecond, "BarCodingNumber") + BatteryBusiness.GetValuePW(objSecond, "DeviceName"));
                        dic.Add("Condition", BatteryBusiness.GetValuePW(objSecond, "Condition", "MyCondition"));
                        dic.Add("DeviceName", BatteryBusiness.GetValuePW(objSecond, "DeviceName"));
                        dic.Add("BarCodingNumber", BatteryBusiness.GetValuePW(objSecond, "BarCodingNumber"));
                        dic.Add("AtualCharge", BatteryBusiness.GetValuePW(objSecond, "RemainingPercent"));
                        dic.Add("Capacity", ((FullChargeCapacity * 100 / DesignCapacity) > 100 ? 100 : (FullChargeCapacity * 100 / DesignCapacity)).ToString("0"));
                        dic.Add("DesignCapacity", DesignCapacity.ToString());
                        dic.Add("FullChargeCapacity", FullChargeCapacity.ToString());

                        if (BatteryBusiness.GetValuePW(objSecond, "ManufactureDate") != "-" && BatteryBusiness.GetValuePW(objSecond, "FirstUsedDate") != "-")
                        {
                            dic.Add("Warranty", BatteryBusiness.GetWarrantyDate(BatteryBusiness.GetValuePW(objSecond, "ManufactureDate"), BatteryBusiness.GetValuePW(objSecond, "FirstUsedDate")));
                        }
                        else
                        {
                            dic.Add("Warranty", "");
                        }
                        dic.Add("DIV", "DIV");
                    }
                    else
                    {
                        dic.Add("BatteryNo", "second");
                        dic.Add("ID", "");
                        dic.Add("Condition", BatteryBusiness.GetValuePW(objSecond, "Condition", "MyCondition"));
                        dic.Add("DeviceName", "");
                        dic.Add("BarCodingNumber", "");
                        dic.Add("AtualCharge", "");
                        dic.Add("Capacity", "");
                        dic.Add("Warranty", "");
                        dic.Add("DesignCapacity", "");
                        dic.Add("FullChargeCapacity", "");
                        dic.Add("DIV", "DIV");
                    }
                    list.Add(dic);
                }

                // Repairs PowerManagerPath values in place. On the SmartBattery path no record has
                // that key, so nothing changes.
                WorkarroundPathSoftware(list);

                return list;
            }
            catch (Exception err)
            {
                // As in myGetBatteryData, the partial record gets ERRO. For example, a capacity
                // parse failure in the second slot leaves the completed main record ahead of it in
                // the list.
                dic.Add("ERRO", err.Message + " - " + err.StackTrace);
                list.Add(dic);
                return list;
            }
        }

        public static Dictionary<string, string> LoadSmartBattery(bool primaryBattery)
        {
            // Returns one record for the given slot with the GetBatteryData key set, minus
            // BatterySoftwareInstaled, which the caller adds.
            Dictionary<string, string> dic = new Dictionary<string, string>();

            SmartBattery sb = new SmartBattery();
            
            sb.GetPwrMgrInstallPath();

            // The wrapper numbers slots from 1: 1 for the primary battery and 2 for the secondary.
            uint batNo = 2;
            if (primaryBattery)
            {
                batNo = 1;
            }

            // A zero return means the slot's data was loaded. Any other return is treated as an
            // absent battery and produces a Not installed record without reading anything further.
            int m = sb.LoadBatteryInfo(batNo);

            if (m == 0)
            {
                string barCode = sb.GetBarCode();
                string condition = sb.GetHealth();
                string name = sb.GetName();
                uint remaining_percent = sb.GetRemainingPercent();
                uint design_capacity = sb.GetDesignCapacity();
                uint full_charge_capacity = sb.GetFullChargeCapacity();

                DateTime manufacture_date = sb.GetManufactureDate();
                DateTime first_used_date = sb.GetFirstUsedDate();

                // Health comes back as a colour word. It is uppercased first because
                // ConvertBatteryCondition compares exact uppercase strings. An unrecognised value
                // becomes "", which GetAlertsBattery reports as BatteryNotDetermined.
                condition = ConvertBatteryCondition(condition.ToUpper());

                // The 100d literal makes the arithmetic double, so integer division does not
                // truncate: 45600 against 57000 gives 80.0. The cap at 100 covers a full-charge
                // capacity above the design capacity.
                double Capacity = (full_charge_capacity * 100d) / design_capacity;
                if (Capacity > 100)
                    Capacity = 100;

                string warrantyDate = "";
                // DateTime.MinValue is treated as an unknown date. The dates are turned into text
                // with the current culture and parsed back by Convert.ToDateTime in the same
                // culture, so the round trip keeps the day and month order.
                if (manufacture_date != DateTime.MinValue && first_used_date != DateTime.MinValue)
                {
                    warrantyDate = GetWarrantyDate(manufacture_date.ToString(), first_used_date.ToString());
                }

                dic.Add("BatteryNo", primaryBattery ? "main": "second");
                dic.Add("Condition", condition);

                // A "Not installed" health reaches this check as well. It blanks every other field
                // while keeping the slot and the condition.
                if (condition.ToUpper() != "NOT INSTALLED")
                {
                    dic.Add("ID", barCode + name);
                    dic.Add("DeviceName", name);
                    dic.Add("BarCodingNumber", barCode);
                    // This path appends " %" to the number, whereas the reflection path stores the
                    // remaining percent exactly as the control returns it.
                    dic.Add("AtualCharge", remaining_percent + " %");
                    dic.Add("Capacity", Capacity.ToString("0"));
                    dic.Add("Warranty", warrantyDate);
                    dic.Add("DesignCapacity", design_capacity.ToString());
                    dic.Add("FullChargeCapacity", full_charge_capacity.ToString());
                }
                else
                {
                    dic.Add("ID", "");
                    dic.Add("DeviceName", "");
                    dic.Add("BarCodingNumber", "");
                    dic.Add("AtualCharge", "");
                    dic.Add("Capacity", "");
                    dic.Add("Warranty", "");
                    dic.Add("DesignCapacity", "");
                    dic.Add("FullChargeCapacity", "");
                }

                dic.Add("DIV", "DIV");
            }
            else
            {
                // A failed load is reported in the same way as an empty slot, so callers cannot
                // tell the two apart.
                dic.Add("BatteryNo", primaryBattery ? "main" : "second");
                dic.Add("Condition", "Not installed");
                dic.Add("ID", "");
                dic.Add("DeviceName", "");
                dic.Add("BarCodingNumber", "");
                dic.Add("AtualCharge", "");
                dic.Add("Capacity", "");
                dic.Add("Warranty", "");
                dic.Add("DesignCapacity", "");
                dic.Add("FullChargeCapacity", "");
                dic.Add("DIV", "DIV");
            }

            return dic;
        }

        /// <summary>
        /// Maps uppercase colour codes to the display words used across this class: RED to Poor,
        /// YELLOW to Fair, GREEN to Good, and both spellings of not installed to "Not installed".
        /// Input must already be uppercase, and any other value gives an empty string.
        /// </summary>
        private static string ConvertBatteryCondition(string condition)
        {
            if (condition == "RED")
            {
                return "Poor";
            }
            else if (condition == "YELLOW")
            {
                return "Fair";
            }
            else if (condition == "GREEN")
            {
                return "Good";
            }
            else if (condition == "NOTINSTALLED" || condition == "NOT INSTALLED")
            {
                return "Not installed";
            }

            return "";
        }

        public static List<Dictionary<string, string>> GetBatteryDataIdea()
        {
            // Serves the machine family handled by the native flag API. It finds the
            // energy-management install path in the registry, loads the DLL matching the OS
            // bitness and reads the battery flags once. It then emits one record per Win32_Battery
            // row, with a condition derived from those flags.
            List<Dictionary<string, string>> list = new List<Dictionary<string, string>>();
            Dictionary<string, string> dic = new Dictionary<string, string>();

            try
            {
                int i = 0;

                // Lookup order is this key through the 64-bit reader, then through the 32-bit
                // reader, then the Wow6432Node key through both. Each fallback runs only while the
                // result is still an empty string.
                string key = KeyWindowsRegistryIdea;

                string path = RegistryClass64.GetRegKey64(RegistryClass64.HKEY_LOCAL_MACHINE, key, "ENERGY_INSTALLPATH");
                if (path == "")
                {
                    path = RegistryClass64.GetRegKey32(RegistryClass64.HKEY_LOCAL_MACHINE, key, "ENERGY_INSTALLPATH");
                }
                if (path == "")
                {
                    key = KeyWindowsRegistryIdea2;

                    path = RegistryClass64.GetRegKey64(RegistryClass64.HKEY_LOCAL_MACHINE, key, "ENERGY_INSTALLPATH");
                }
                if (path == "")
                {
                    path = RegistryClass64.GetRegKey32(RegistryClass64.HKEY_LOCAL_MACHINE, key, "ENERGY_INSTALLPATH");
                }

                // No value in any location means the software is absent, which is reported as a
                // single record with the flag "false".
                if (path == "" || path == null)
                {
                    dic.Add("BatterySoftwareInstaled", "false");
                    dic.Add("ID", "");
                    dic.Add("BatteryNo", "");
                    dic.Add("Condition", "");
                    dic.Add("DeviceName", "");
                    dic.Add("ManufactureDate", "");
                    dic.Add("EstimatedChargeRemaining", "");
                    dic.Add("EstimatedRunTime", "");
                    dic.Add("FirstUsedDate", "");
                    dic.Add("DesignCapacity", "");
                    dic.Add("FullChargeCapacity", "");
                    dic.Add("Status", "");
                    dic.Add("DIV", "DIV");
                    list.Add(dic);
                    return list;
                }

                // The registry value is used as the path of an executable. If a launcher named
                // "Open EnergyManagement.exe" exists beside it, that launcher is preferred;
                // otherwise the original file name is kept. DirectoryInfo only supplies the full
                // path string for File.Exists.
                DirectoryInfo dInfo = new DirectoryInfo(path.Replace(@"Energy Management.exe", @"Open EnergyManagement.exe"));

                if (!File.Exists(dInfo.FullName))
                {
                    // The "IF" or "ELSE" key records which branch was taken. It ends up in the
                    // first battery record, or in the first Not installed record when WMI returns
                    // no rows.
                    dic.Add("IF", "");
                    path = path.Replace(@"Open EnergyManagement.exe", @"Energy Management.exe");
                }
                else
                {
                    dic.Add("ELSE", "");
                    path = dInfo.FullName;
                }
                dic.Add("BatterySoftwareInstaled", "true");
                dic.Add("PowerManagerPath", path);

                // The native DLL is found by replacing "Business.dll" in this assembly's own
                // location with a Battery\64 or Battery\32 subpath chosen by OS bitness. The DLL
                // must therefore ship beside this assembly in that folder layout.
                string assemPath = Assembly.GetExecutingAssembly().Location;
                if (InitialValuesBusiness.Is64BitOperatingSystem)
                {
                    assemPath = assemPath.Replace("Business.dll", @"Battery\64\LenovoEmExpandedAPI.dll");
                }
                else
                {
                    assemPath = assemPath.Replace("Business.dll", @"Battery\32\LenovoEmExpandedAPI.dll");
                }
                // If the DLL or the export is missing, these calls return IntPtr.Zero.
                // GetDelegateForFunctionPointer then throws ArgumentNullException, which lands in
                // the catch below.
                IntPtr lib = LoadLibrary(assemPath);
                IntPtr fpointer = GetProcAddress(lib, "GetBatteryMode");

                GetBatteryMode gb = (GetBatteryMode)Marshal.GetDelegateForFunctionPointer(
                                    fpointer,
                                    typeof(GetBatteryMode));

                BatteryInfomation BInformation = new BatteryInfomation();

                // One call fills the flags for both slots, and the loop below reuses them for
                // every row.
                gb(ref BInformation);
                // Every Win32_Battery instance becomes a record. The first row is labelled main
                // and every later row second.
                ManagementObjectSearcher query = new ManagementObjectSearcher("root\\CIMV2", "SELECT DeviceID, Name, EstimatedChargeRemaining FROM Win32_Battery");

                foreach (ManagementObject result in query.Get())
                {
                    i++;
                    dic.Add("ID", Util.GetValue(result["DeviceID"]));
                    dic.Add("BarCodingNumber", "");
                    if (i == 1)
                    {
                        // BAT_FAILURE takes precedence and gives Fair even when the slot's bad
                        // flag is also set. Otherwise the slot's own bad flag (MAIN_BAT_BAD for
                        // the first row) gives Poor, and no flag gives Good.
                        if (BInformation.BAT_FAILURE)
                        {
                            dic.Add("Condition", "Fair");
                        }
                        else if (BInformation.MAIN_BAT_BAD)
                        {
                            dic.Add("Condition", "Poor");
                        }
                        else
                        {
                            dic.Add("Condition", "Good");
                        }
                        dic.Add("BatteryNo", "main");
                    }
                    else
                    {
                        // Rows after the first use SECOND_BAT_BAD, so a third row would repeat the
                        // second slot's verdict.
                        if (BInformation.BAT_FAILURE)
                        {
                            dic.Add("Condition", "Fair");
                        }
                        else if (BInformation.SECOND_BAT_BAD)
                        {
                            dic.Add("Condition", "Poor");
                        }
                        else
                        {
                            dic.Add("Condition", "Good");
                        }
                        dic.Add("BatteryNo", "second");
                    }
                    dic.Add("DeviceName", Util.GetValue(result["Name"]));
                    // Charge comes from WMI with " %" appended. Capacity and Warranty are empty,
                    // and no DesignCapacity or FullChargeCapacity keys exist, which is why
                    // GetAlertsBattery substitutes "-" for them on this path.
                    dic.Add("AtualCharge", Util.GetValue(result["EstimatedChargeRemaining"]) + " %");
                    dic.Add("Capacity", "");
                    dic.Add("Warranty", "");
                    dic.Add("DIV", "DIV");
                    list.Add(dic);
                    // The next record is seeded with the install flag. The first record received
                    // the flag earlier together with PowerManagerPath, so only the first row's
                    // record carries the path.
                    dic = new Dictionary<string, string> { { "BatterySoftwareInstaled", "true" } };
                }
                if (list == null)
                {
                    dic.Add("BatterySoftwareInstaled", "true");
                    dic.Add("ID", "");
                    dic.Add("BarCodingNumber", "");
                    dic.Add("BatteryNo", "");
                    dic.Add("Condition", "");
                    dic.Add("DeviceName", "");
                    dic.Add("AtualCharge", "");
                    dic.Add("Capacity", "");
                    dic.Add("Warranty", "");
                    dic.Add("DIV", "DIV");
                    list.Add(dic);
                    return list;
                }

                // Zero rows means WMI sees no battery, so two Not installed records are produced.
                // The first one reuses the dictionary that already holds the flag, the path and
                // the branch marker.
                if (list.Count() == 0)
                {
                    dic.Add("ID", "");
                    dic.Add("BarCodingNumber", "");
                    dic.Add("BatteryNo", "main");
                    dic.Add("Condition", "Not installed");
                    dic.Add("DeviceName", "");
                    dic.Add("AtualCharge", "");
                    dic.Add("Capacity", "");
                    dic.Add("Warranty", "");
                    dic.Add("DIV", "DIV");
                    list.Add(dic);

                    dic = new Dictionary<string, string> { { "BatterySoftwareInstaled", "true" } };
                    dic.Add("ID", "");
                    dic.Add("BarCodingNumber", "");
                    dic.Add("BatteryNo", "second");
                    dic.Add("Condition", "Not installed");
                    dic.Add("DeviceName", "");
                    dic.Add("AtualCharge", "");
                    dic.Add("Capacity", "");
                    dic.Add("Warranty", "");
                    dic.Add("DIV", "DIV");
                    list.Add(dic);
                    return list;
                }

                // Paths are repaired in place before the native library handle is released.
                WorkarroundPathSoftware(list);
                FreeLibrary(lib);
                return list;
            }
            catch (Exception err)
            {
                dic.Add("ERRO", err.Message + " - " + err.StackTrace);
                list.Add(dic);
                return list;
            }
        }

        #endregion Idea

        public static void WorkarroundPathSoftware(List<Dictionary<string, string>> list)
        {
            // Rewrites in place any PowerManagerPath that contains no colon, treating its first
            // segment as a drive letter. Values that contain a colon, and records without the key,
            // are left as they are.
            foreach (var it in list)
            {
                string result = string.Empty;
                string soft = string.Empty;
                if (it.TryGetValue("PowerManagerPath", out soft))
                {
                    if (soft.IndexOf(':') == -1)
                    {
                        // Example: "C\Tools\App\PWMUI.EXE" splits into C, Tools, App and
                        // PWMUI.EXE. After the first segment the result is "C". At the second
                        // segment ":\" is appended, and the Path.Combine calls then build
                        // "C:\Tools\App\PWMUI.EXE".
                        string[] pathSoft = soft.Split('\\');
                        for (int i = 0; i < pathSoft.Length; i++)
                        {
                            if (i == 1 && pathSoft[1] != ":") // permitir o caminho abaixo \\C\Temp
                                result += ":\\";
                            result = Path.Combine(result, pathSoft[i]);
                        }

                        it["PowerManagerPath"] = result;
                    }
                    else
                        result = soft;
                }
            }
        }

        /// <summary>
        /// Request body for the warranty service: string.Format puts the product into {0} and the
        /// serial into {1}. Attributes use single quotes, so the string needs no escaping.
        /// </summary>
        private static string xmlWSBattery = "<wiInputForm source='YOUR_CLIENT_ID'><id>YOUR_CLIENT_ID</id><pw>YOUR_PASSWORD</pw><language>English</language><type>1141</type><product>{0}</product><serial>{1}</serial><country>892</country><machine/><service/><upma/></wiInputForm>";
        /// <summary>
        /// Evaluated on every access. The base address comes from the WARRANTY_SERVICE_URL
        /// environment variable when it is set, otherwise from a built-in default, and {0} receives
        /// the formatted request XML.
        /// </summary>
        private static string pathBaseWSbattery => (Environment.GetEnvironmentVariable("WARRANTY_SERVICE_URL") ?? "https://warranty.example") + "/ibapp/POIRequest.jsp?xml={0}";

        private static string GetWarrantyDateOLD(string ManufactureDate, string FirstUsedDate)
        {
            // Variant of GetWarrantyDate that first asks the warranty service for an extended
            // date, using the product and serial from the first InitValues record. It falls back
            // to the manufacture/first-use rule only when the service returns no date. For the
            // "tr_tr" UI culture the periods are 24 and 27 months instead of 12 and 15, and any
            // exception gives "".
            List<Dictionary<string, string>> initListConfigCulture = new List<Dictionary<string, string>>();
            try
            {
                initListConfigCulture = InitialValuesBusiness.InitValues();

                System.Globalization.CultureInfo cultureEN = new System.Globalization.CultureInfo("en-US");

                string SerialNumber = string.Empty;
                string Product = string.Empty;
                List<Dictionary<string, string>> initList = InitialValuesBusiness.InitValues();
                if (initList.Count > 0)
                {
                    SerialNumber = initList[0]["SerialNumber"];
                    Product = initList[0]["Product"];
                }

                // A non-null date from the service wins over the locally derived one.
                DateTime? wed = GetWarrantyExtendBattery(Product, SerialNumber);

                if (!wed.HasValue)
                {
                    if (ManufactureDate == null || FirstUsedDate == null)
                        return "";

                    DateTime _FirstUsedDate = Convert.ToDateTime(FirstUsedDate);

                    if (_FirstUsedDate < Convert.ToDateTime(ManufactureDate))
                    {
                        //If item no has correct data, dont show
                        return "";
                    }

                    if (initListConfigCulture[0]["CurrentUICulture"].ToLower() == "tr_tr")
                    {
                        _FirstUsedDate = _FirstUsedDate > Convert.ToDateTime(ManufactureDate).AddMonths(3) ? Convert.ToDateTime(ManufactureDate).AddMonths(27) : _FirstUsedDate.AddMonths(24);
                    }
                    else
                    {
                        _FirstUsedDate = _FirstUsedDate > Convert.ToDateTime(ManufactureDate).AddMonths(3) ? Convert.ToDateTime(ManufactureDate).AddMonths(15) : _FirstUsedDate.AddMonths(12);
                    }

                    return _FirstUsedDate.ToString("MM/dd/yyyy", cultureEN);
                }
                else
                {
                    return wed.Value.ToString("MM/dd/yyyy", cultureEN);
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string GetWarrantyDate(string ManufactureDate, string FirstUsedDate)
        {
            // Derives a warranty end date from the battery's manufacture and first-use dates,
            // formatted as MM/dd/yyyy in en-US. It returns "" when either argument is null or when
            // first use precedes manufacture. It also returns "" when a date cannot be parsed,
            // because Convert.ToDateTime throws FormatException and the catch returns an empty
            // string.
            List<Dictionary<string, string>> initListConfigCulture = new List<Dictionary<string, string>>();
            try
            {
                initListConfigCulture = InitialValuesBusiness.InitValues();

                System.Globalization.CultureInfo cultureEN = new System.Globalization.CultureInfo("en-US");

                List<Dictionary<string, string>> initList = InitialValuesBusiness.InitValues();

                if (ManufactureDate == null || FirstUsedDate == null)
                    return "";

                // Parsing uses the current culture, so both strings must follow the local date
                // format.
                DateTime _FirstUsedDate = Convert.ToDateTime(FirstUsedDate);

                if (_FirstUsedDate < Convert.ToDateTime(ManufactureDate))
                {
                    //If item no has correct data, dont show
                    return "";
                }

                // A battery first used within three months of manufacture gets 12 months from
                // first use; later first use is fixed at 15 months from manufacture. For example,
                // first use 2 months after manufacture ends 14 months after manufacture, and first
                // use 5 months after ends at 15. Exactly 3 months falls in the first case and also
                // gives 15, so the two rules meet.
                _FirstUsedDate = _FirstUsedDate > Convert.ToDateTime(ManufactureDate).AddMonths(3) ? Convert.ToDateTime(ManufactureDate).AddMonths(15) : _FirstUsedDate.AddMonths(12);

                return _FirstUsedDate.ToString("MM/dd/yyyy", cultureEN);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Get battery alerts
        /// </summary>
        /// <returns></returns>
        public static List<Dictionary<string, string>> GetAlertsBattery()
        {
            // Turns battery records into alert records with Type CRITICAL or NONCRITICAL, ID,
            // slot, device name and an alert Name. A battery can yield no alert (Good or not
            // installed), one alert, or two. Any exception, including a missing key in a source
            // record, ends the scan: alerts gathered so far are kept and an ERRO record is
            // appended.
            List<Dictionary<string, string>> list = new List<Dictionary<string, string>>();
            List<Dictionary<string, string>> initList = new List<Dictionary<string, string>>();
            List<Dictionary<string, string>> listBattery = new List<Dictionary<string, string>>();
            Dictionary<string, string> dic = new Dictionary<string, string>();

            try
            {
                initList = InitialValuesBusiness.InitValues();

                // MachineTypeExtension selects the source: one family uses the native-flag reader
                // and every other value uses GetBatteryData. InitValues must return at least one
                // record, otherwise initList[0] throws and the catch returns only the ERRO record.
                if (initList[0]["MachineTypeExtension"] == "IdeaPad")
                {
                    listBattery = GetBatteryDataIdea();
                }
                else
                {
                    listBattery = BatteryBusiness.GetBatteryData(initList[0]["MachineTypeExtension"]);
                }
                foreach (Dictionary<string, string> x in listBattery)
                {
                    string Condition = "";
                    string DesignCapacity = "0";
                    string FullChargeCapacity = "0";

                    // Native-flag records carry no capacity keys, so reading those keys would
                    // throw KeyNotFoundException. The "-" placeholders avoid the lookup and never
                    // match the empty-capacity check below.
                    if (initList[0]["MachineTypeExtension"] != "IdeaPad")
                    {
                        Condition = Util.GetValue(x["Condition"]).ToUpper();
                        DesignCapacity = Util.GetValue(x["DesignCapacity"]);
                        FullChargeCapacity = Util.GetValue(x["FullChargeCapacity"]);
                    }
                    else
                    {
                        Condition = Util.GetValue(x["Condition"]).ToUpper();
                        DesignCapacity = "-";
                        FullChargeCapacity = "-";
                    }

                    // A not-installed record produces one NONCRITICAL BatterySoftwareNotInstaled
                    // alert and skips the condition checks.
                    if (Util.GetValue(x["BatterySoftwareInstaled"]) == "false")
                    {
                        dic.Add("Type", "NONCRITICAL");
                        dic.Add("ID", Util.GetValue(x["ID"]));
                        dic.Add("BatterySoftwareInstaled", Util.GetValue(x["BatterySoftwareInstaled"]));
                        dic.Add("Name", "BatterySoftwareNotInstaled");
                        dic.Add("DIV", "DIV");
                        list.Add(dic);
                        dic = new Dictionary<string, string>();
                        continue;
                    }

                    // An absent battery produces no alert. The comparison uses the uppercased
                    // Condition, so "Not installed" matches.
                    if (Condition != "NOT INSTALLED")
                    {
                        // Any condition outside the four known words, including "" from an
                        // unrecognised health code, is reported as BatteryNotDetermined. BAD
                        // counts as known but has no alert of its own.
                        if (Condition != "POOR" && Condition != "FAIR" && Condition != "GOOD" && Condition != "BAD")
                        {
                            dic.Add("Type", "NONCRITICAL");
                            dic.Add("ID", Util.GetValue(x["ID"]));
                            dic.Add("BatteryNo", Util.GetValue(x["BatteryNo"]));
                            dic.Add("DeviceName", Util.GetValue(x["DeviceName"]));
                            dic.Add("Name", "BatteryNotDetermined");
                            dic.Add("DIV", "DIV");
                            list.Add(dic);
                            dic = new Dictionary<string, string>();
                        }
                        else if (DesignCapacity == "" || FullChargeCapacity == "")
                        {
                            // A known condition with an empty capacity also gives
                            // BatteryNotDetermined. Because the POOR and FAIR checks below are
                            // separate ifs, such a battery can get both this alert and its
                            // condition alert.
                            dic.Add("Type", "NONCRITICAL");
                            dic.Add("ID", Util.GetValue(x["ID"]));
                            dic.Add("BatteryNo", Util.GetValue(x["BatteryNo"]));
                            dic.Add("DeviceName", Util.GetValue(x["DeviceName"]));
                            dic.Add("Name", "BatteryNotDetermined");
                            dic.Add("DIV", "DIV");
                            list.Add(dic);
                            dic = new Dictionary<string, string>();
                        }

                        // Poor is the only condition raised as CRITICAL.
                        if (Condition == "POOR")
                        {
                            dic.Add("Type", "CRITICAL");
                            dic.Add("ID", Util.GetValue(x["ID"]));
                            dic.Add("BatteryNo", Util.GetValue(x["BatteryNo"]));
                            dic.Add("DeviceName", Util.GetValue(x["DeviceName"]));
                            dic.Add("Name", "BatteryPoor");
                            dic.Add("DIV", "DIV");
                            list.Add(dic);
                            dic = new Dictionary<string, string>();
                        }

                        // Fair gives a NONCRITICAL alert, while Good gives none.
                        if (Condition == "FAIR")
                        {
                            dic.Add("Type", "NONCRITICAL");
                            dic.Add("ID", Util.GetValue(x["ID"]));
                            dic.Add("BatteryNo", Util.GetValue(x["BatteryNo"]));
                            dic.Add("DeviceName", Util.GetValue(x["DeviceName"]));
                            dic.Add("Name", "BatteryFair");
                            dic.Add("DIV", "DIV");
                            list.Add(dic);
                            dic = new Dictionary<string, string>();
                        }
                    }
                }
                return list;
            }
            catch (Exception err)
            {
                dic.Add("ERRO", err.Message + " - " + err.StackTrace);
                list.Add(dic);
                return list;
            }
        }

        private static string GetPMInstallPath()
        {
            // Reads the default value of a PWRMGRV key and then of a PWRMGR key, each first under
            // WoW6432Node and then in the native view, stopping at the first non-empty string.
            // Registry.GetValue returns null for a missing key, and any exception, such as denied
            // access, is swallowed. The result is therefore null or empty when the software is
            // absent.
            string result = null;
            try
            {
                result =
                    Microsoft.Win32.Registry.GetValue(
                        @"HKEY_LOCAL_MACHINE\SOFTWARE\WoW6432Node\Lenovo\PWRMGRV\Path", null, null) as string;
                if (string.IsNullOrEmpty(result))
                    result =
                        Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Lenovo\PWRMGRV\Path", null, null) as
                        string;

                if (string.IsNullOrEmpty(result))
                    result =
                         Microsoft.Win32.Registry.GetValue(
                             @"HKEY_LOCAL_MACHINE\SOFTWARE\WoW6432Node\IBM\PWRMGR\Path", null, null) as string;
                if (string.IsNullOrEmpty(result))
                    result =
                        Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\IBM\PWRMGR\Path", null, null) as
                         string;
            }
            catch { }
            return result;
        }

        public static bool IsInstalledPM()
        {
            string sPath = GetPMInstallPath();
            // True only when a non-empty install folder was found; the data methods check this
            // before querying anything.
            return !string.IsNullOrEmpty(sPath);
        }

        public static string GetValuePW(object value, string vobj, string skey)
        {
            // Reads property vobj from the object, then property skey from that value. A missing
            // property, a null object or a null intermediate value throws NullReferenceException,
            // which the catch turns into "". When skey is MyCondition in any letter case, colour
            // codes are mapped as in ConvertBatteryCondition, but unknown codes come back
            // uppercased instead of empty.
            try
            {
                string _value = "";
                var propertyValue = value.GetType().GetProperty(vobj).GetValue(value, null);
                var v = propertyValue.GetType().GetProperty(skey).GetValue(propertyValue, null);

                if (v == null) return string.Empty;

                if (skey.ToUpper() == "MYCONDITION")
                {
                    _value = v.ToString().ToUpper();
                    if (_value == "RED")
                    {
                        return "Poor";
                    }
                    else if (_value == "YELLOW")
                    {
                        return "Fair";
                    }
                    else if (_value == "GREEN")
                    {
                        return "Good";
                    }
                    else if (_value == "NOTINSTALLED" || _value == "NOT INSTALLED")
                    {
                        return "Not installed";
                    }
                    else
                    {
                        return _value;
                    }
                    
                }
                return v.ToString();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public static string GetValuePW(object value, string skey)
        {
            // Single-level read of property skey. A missing property gives "". A null object or a
            // null property value throws inside the try and also gives "".
            try
            {
                if (value.GetType().GetProperty(skey) == null) return string.Empty;
                if (value != null)
                {
                    return value.GetType().GetProperty(skey).GetValue(value, null).ToString();
                }
                else
                {
                    return string.Empty;
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public static object GetPMObj(int BatteryNO)
        {
            // When InitialValuesBusiness.IsWin8() is false, it creates a BatteryInformer by
            // reflection from PWMUICtl.dll in the install folder. It returns that object's
            // MainBattery property for slot 1 and SecondBattery for any other number. There is no
            // try block, so a missing assembly or type throws to the caller, whose catch records
            // ERRO.
            object result = null;
            string sPath = GetPMInstallPath();
            if (sPath != null)
            {
                if (InitialValuesBusiness.IsWin8())
                {
                    string assemPath = Assembly.GetExecutingAssembly().Location;
                    if (InitialValuesBusiness.Is64BitOperatingSystem)
                    {
                        assemPath = assemPath.Replace("Business.dll", @"Battery\64");
                    }
                    else
                    {
                        assemPath = assemPath.Replace("Business.dll", @"Battery\32");
                    }
                    var assem = Assembly.LoadFrom(assemPath + @"\PwrMgrIF.dll");
                    var type = assem.GetType("PowerManagerInterface.SmartBattery");
                    IntPtr lib = LoadLibrary(assemPath);
                    IntPtr fpointer = GetProcAddress(lib, "GetBatteryMode");
                }
                else
                {
                    var assem = Assembly.LoadFrom(sPath + @"\PWMUICtl.dll");
                    var type = assem.GetType("Lenovo.PowerManager.PWMUICtl.BatteryInformer");

                    // Activator.CreateInstance needs the type to have a public parameterless
                    // constructor.
                    object d = Activator.CreateInstance(type);
                    result = d.GetType().GetProperty(BatteryNO == 1 ? "MainBattery" : "SecondBattery").GetValue(d, null);
                }
            }
            return result;
        }

        #region GetWarrantyExtendBattery
                
        public static DateTime? GetWarrantyExtendBattery(string product, string serial)
        {
            // Asks the warranty service for an extended warranty end date for the given product
            // and serial. It returns the date from the first "wed" element anywhere in the
            // response. It returns null when there is no such element, when its text does not
            // parse in the current culture, or when any request or XML error occurs.
            try
            {
                string xml = string.Format(xmlWSBattery, product, serial);

                System.Net.WebRequest request = System.Net.WebRequest.Create(string.Format(pathBaseWSbattery, xml));
                // GetResponse throws WebException for HTTP error statuses and network failures,
                // and the catch maps those to null.
                System.Net.WebResponse response = request.GetResponse();
                // The response is decoded as ISO-8859-1 regardless of any charset the server
                // declares.
                System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream(), Encoding.GetEncoding("ISO-8859-1"));
                string xResponse = reader.ReadToEnd();
                reader.Close();
                response.Close();

                XmlDocument xDoc = new XmlDocument();
                // With XmlResolver set to null, external DTDs and entities referenced by the
                // response are neither fetched nor resolved.
                xDoc.XmlResolver = null;
                xDoc.LoadXml(xResponse);

                XmlNodeList listXML = xDoc.DocumentElement.GetElementsByTagName("wed");
                if (listXML.Count > 0)
                {
                    DateTime wed = DateTime.MinValue;
                    if (DateTime.TryParse(listXML[0].InnerText, out wed))
                    {
                        return wed;
                    }
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        #endregion GetWarrantyExtendBattery

    }
}
