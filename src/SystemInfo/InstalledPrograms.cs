/*
 * Lists installed software by reading the local machine's Uninstall registry keys through the WMI
 * registry provider. GetInstalledPrograms passes one list through GetInstalledSoftwareDetails
 * twice, first for the Wow6432Node key and then for the native key. Entries from the first key
 * therefore come first, and a program registered under both keys appears twice. Each entry is a
 * dictionary with Name, Version, Manufacturer, InstallDate and a constant DIV key. A subkey is
 * kept only when it has a name, a version and a publisher.
 */
using System.Collections.Generic;
using System.Management;

namespace Business.SystemInfo
{
    public class InstalledPrograms
    {
        public static List<Dictionary<string,string>> GetInstalledPrograms()
        {
            List<Dictionary<string, string>> list = new List<Dictionary<string, string>>();
            // Look in the Wow6432Node registry area 
            // This returns the list of software for 32 bit applications.
            list = GetInstalledSoftwareDetails(list, @"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall");

            // Then look in the Microsoft Installer registry area 
            // This returns the list of software for 64 bit applications
            // or 32 bit application that have an installer that is 64 bit
            list = GetInstalledSoftwareDetails(list, @"Software\Microsoft\Windows\CurrentVersion\Uninstall");            
            return list;
        }

        /// <summary>
        /// Appends to the given list and returns that same list. Connecting to WMI and enumerating
        /// the key happen outside the try, so a failure there reaches the caller. Any later failure
        /// is swallowed and leaves the entries already added.
        /// </summary>
        private static System.Collections.Generic.List<Dictionary<string,string>> GetInstalledSoftwareDetails(System.Collections.Generic.List<Dictionary<string, string>> list, string keyPath)
        {
            Dictionary<string, string> dict;
            // Predefined handle value that StdRegProv takes in hDefKey to select the
            // HKEY_LOCAL_MACHINE hive.
            const uint HKEY_LOCAL_MACHINE = 0x80000002;

            // Connect to the WMI registry provider on the local machine.
            ManagementScope manScope = new ManagementScope(@"\\" + System.Environment.MachineName + @"\root\default");
            manScope.Connect();

            // Create an object to run the EnumKey method. This object is used to set the parameters to pass to the method.
            // The results are then returned in an object array.
            ManagementPath manPath = new ManagementPath("StdRegProv");
            ManagementClass mapRegistry = new ManagementClass(manScope, manPath, null);
            // EnumKey takes the hive, the key path and an out slot, in that order. InvokeMethod
            // writes the subkey names into results[2], and a null there ends the method with the
            // list unchanged.
            object[] results = new object[] { HKEY_LOCAL_MACHINE, keyPath, null };
            uint lResult = (uint)mapRegistry.InvokeMethod("EnumKey", results);

            try
            {
                if (null != results[2])
                {
                    string[] subkeyNames = results[2] as string[];
                    if (subkeyNames == null)
                        return list;
                    // One parameter object is reused for every read: the hive is set once, and
                    // only the subkey and value name change between calls.
                    ManagementBaseObject param = mapRegistry.GetMethodParameters("GetStringValue");
                    
                    // Now we need to set the parameters to read the string values
                    param["hDefKey"] = HKEY_LOCAL_MACHINE;
                    string Value = "";
                    ManagementBaseObject result = null;
                    foreach (string subKey in subkeyNames)
                    {
                        Value = "DisplayName";
                        param["sSubKeyName"] = keyPath + "\\" + subKey;
                        param["sValueName"] = Value;
                        result = mapRegistry.InvokeMethod("GetStringValue", param, null);
                        // A subkey counts only if reading its DisplayName returns ReturnValue 0;
                        // otherwise no dictionary is made for it.
                        if (result != null)
                        {
                            if ((uint)result["ReturnValue"] == 0)
                            {
                                dict = new Dictionary<string, string>();
                                // Here and in the reads below, a null sValue makes ToString throw,
                                // and the catch records an empty string instead of leaving the
                                // loop.
                                try
                                {
                                    dict["Name"] = result["sValue"].ToString();
                                }
                                catch
                                {
                                    dict["Name"] = string.Empty;
                                }
                                Value = "DisplayVersion";
                                param["sSubKeyName"] = keyPath + "\\" + subKey;
                                param["sValueName"] = Value;
                                result = mapRegistry.InvokeMethod("GetStringValue",
                                                                       param, null);
                                // Later results aren't null-checked, so a null result throws at
                                // the cast and falls into the catch, giving the same empty string
                                // as a nonzero ReturnValue.
                                try
                                {
                                    if ((uint)result["ReturnValue"] == 0)
                                    {
                                        dict["Version"] = result["sValue"].ToString();
                                    }
                                    else
                                    {
                                        dict["Version"] = "";
                                    }
                                }
                                catch
                                {
                                    dict["Version"] = string.Empty;
                                }
                                Value = "Publisher";
                                param["sSubKeyName"] = keyPath + "\\" + subKey;
                                param["sValueName"] = Value;                               
                                result = mapRegistry.InvokeMethod("GetStringValue", param, null);

                                try
                                {
                                    if ((uint)result["ReturnValue"] == 0)
                                        dict["Manufacturer"] = result["sValue"].ToString();
                                    else
                                        dict["Manufacturer"] = string.Empty;
                                }
                                catch
                                {
                                    dict["Manufacturer"] = string.Empty;
                                }
                                Value = "InstallDate";
                                param["sSubKeyName"] = keyPath + "\\" + subKey;
                                param["sValueName"] = Value;
                                result = mapRegistry.InvokeMethod("GetStringValue", param, null);
                                try
                                {
                                    // Unlike the other fields, a missing InstallDate becomes
                                    // today's date in the current culture's short format; a found
                                    // one is stored as the raw registry string.
                                    if ((uint)result["ReturnValue"] == 0)
                                        dict["InstallDate"] = result["sValue"].ToString();
                                    else
                                        dict["InstallDate"] = System.DateTime.Now.ToShortDateString();
                                }
                                catch
                                {
                                    dict["InstallDate"] = System.DateTime.Now.ToShortDateString();
                                }
                                // Example: a subkey with DisplayName and DisplayVersion but no
                                // Publisher has an empty Manufacturer and is dropped. InstallDate
                                // never affects this filter.
                                if (!string.IsNullOrEmpty(dict["Name"]) && !string.IsNullOrEmpty(dict["Version"]) && !string.IsNullOrEmpty(dict["Manufacturer"]))
                                {
                                    dict["DIV"] = "DIV";
                                    list.Add(dict);
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            return list;
        }
    }
}
