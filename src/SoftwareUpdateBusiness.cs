/*
 * Collects the Windows Update settings and last-install date, plus whether a separately installed
 * update utility (TVSU) is present and when it last checked, then turns these into alert
 * dictionaries. GetWindowsUpdateInformation reads the AUOptions registry value and runs a
 * PowerShell query of the update history, while GetTVSUInformation reads App Paths and the
 * utility's own registry key. GetSUData merges both results into one flat string dictionary.
 * GetAlertsWU and GetAlertsTVSU each call GetSUData again and map its string fields to Type/Name
 * alert entries, so every alert call re-reads the registry and reruns PowerShell, and no state is
 * kept between calls. The dictionary-returning methods catch exceptions and report them in-band as
 * an "ERRO" key holding the message and stack trace.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using Microsoft.Win32;
using Business.Powershell;
using System.Management;
using System.Globalization;
using System.IO;

namespace Business
{
    public static class SoftwareUpdateBusiness
    {
        public const string FolderWindowsUpdate = @"\Microsoft\Windows\WindowsUpdate\AutoUpdate\";
        public const string EventViewerPath = "Microsoft-Windows-WindowsUpdateClient/Operational";

        /// <summary>
        /// Only whether this folder exists matters: GetPathPreloadTVSU sets PreLoad from it. It is
        /// an absolute file-system path, not a registry path.
        /// </summary>
        public const string PathPreLoadTVSU = @"C:\swtools\readyapps\tvsu\";

        /// <summary>
        /// Event-log XML query template; both {0} placeholders take a channel path, "&amp;gt;" is
        /// the XML escape for "&gt;", and the filter selects events with EventID 40 whose age is
        /// non-negative, which is any time.
        /// </summary>
        public const string QueryWinUpdateEvent = "<QueryList>" +
                                                    "  <Query Id=\"0\" Path=\"{0}\">" +
                                                    "    <Select Path=\"{0}\">" +
                                                            "        *[System[ " +
                                                            "        TimeCreated[timediff(@SystemTime) &gt;= 0] and EventID=40]]" +
                                                    "    </Select>" +
                                                    "  </Query>" +
                                                    "</QueryList>";
        /// <summary>
        /// Returns winIDStatus, winAutoDownloadUpdates and winDtLastUpdate, plus PreLoad only when
        /// AUOptions was found; on failure the dictionary holds ERRO alone.
        /// </summary>
        public static Dictionary<string, string> GetWindowsUpdateInformation()
        {
            Dictionary<string, string> properties = new Dictionary<string, string>();
            try
            {
                string pathKeyAUOptions = @"Software\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\";
                // The path is relative, and GetRegistry decides which hive it opens; a null result
                // is treated as the key not existing.
                RegistryKey keyAUOptions = WindowsRegistry.RegistryClass.GetRegistry(pathKeyAUOptions);
                // Key não existiu
                if (keyAUOptions == null || keyAUOptions.GetValue("AUOptions") == null)
                {
                    // Closes the key when it exists but has no AUOptions value, because the early
                    // return skips the Close call further down.
                    if (keyAUOptions != null) keyAUOptions.Close();
                    properties.Add("winIDStatus", "0");
                    properties.Add("winAutoDownloadUpdates", "false");
                    // GetWindowsLastUpdate still runs on this path, so a machine with no AUOptions
                    // value can still report a last-install date; "0" later raises
                    // NoAutomaticUpdateWU.
                    properties.Add("winDtLastUpdate", Util.GetFormattedDate(SoftwareUpdateBusiness.GetWindowsLastUpdate()));
                    return properties;
                }

                // The raw value is stored as text, so a DWORD 4 becomes "4"; the branches below
                // compare that string.
                properties.Add("winIDStatus", keyAUOptions.GetValue("AUOptions").ToString());
                keyAUOptions.Close();

                #region Identifica Download AutoUpdates
                // Only "4" yields "true" and "1" to "3" yield "false"; any other value, say "5",
                // adds no winAutoDownloadUpdates key at all, so readers cannot index that key
                // unconditionally.
                if (Util.GetValue(properties["winIDStatus"]) == "1")
                {
                    // Configured for: Never Checks for updates
                    properties.Add("winAutoDownloadUpdates", "false");

                }
                else if (Util.GetValue(properties["winIDStatus"]) == "2")
                {
                    // Configured for: Check for update but let me choose wheter to download and install them
                    properties.Add("winAutoDownloadUpdates", "false");

                }
                else if (Util.GetValue(properties["winIDStatus"]) == "3")
                {
                    // Configured for: Download Updates but I want to choose when to install them
                    properties.Add("winAutoDownloadUpdates", "false");

                }
                else if (Util.GetValue(properties["winIDStatus"]) == "4")
                {
                    // Configured for: Auto - update with autodownload
                    properties.Add("winAutoDownloadUpdates", "true");
                }
                #endregion

                // PreLoad is added only on this path, not on the early return above.
                GetPathPreloadTVSU(properties);

                DateTime lastUpdate = GetWindowsLastUpdate();
                // DateTime.MinValue from GetWindowsLastUpdate means no history entry was found;
                // when the formatter returns "", string.Empty is stored, and GetAlertsWU reads
                // that as never updated.
                if (Util.GetFormattedDate(lastUpdate) == "")
                {
                    properties.Add("winDtLastUpdate", string.Empty);
                }
                else
                {
                    properties.Add("winDtLastUpdate", Util.GetFormattedDate(lastUpdate));
                }
                return properties;
            }
            catch (Exception error)
            {
                // Clear drops the keys added before the failure, so the caller sees ERRO alone,
                // and indexing winDtLastUpdate on the merged result will throw.
                properties.Clear();
                properties.Add("ERRO", error.Message + " - " + error.StackTrace);
                return properties;
            }
        }

        /// <summary>
        /// Returns a DateTime-valued property from the update history returned by the Update
        /// Searcher COM object, or DateTime.MinValue when PowerShell yields nothing. Script
        /// exceptions are not caught here; they reach the caller's catch.
        /// </summary>
        private static DateTime GetWindowsLastUpdate()
        {
            //configurando retorno
            DateTime retorno = DateTime.MinValue;

            // QueryHistory(0,1) asks for one record starting at index 0; "\n" separates the two
            // PowerShell statements.
            string command = "$wu = new-object -com \"Microsoft.Update.Searcher\"\n" +
                             "$wu.QueryHistory(0,1)";

            PowershellScript script = new PowershellScript(command);
            Collection<PSObject> results = script.Run();

            foreach (PSObject result in results)
            {
                if (result != null && result.Properties != null)
                {
                    foreach (PSPropertyInfo propriedade in result.Properties)
                    {
                        // Takes the first property whose value is a DateTime, in the order
                        // PowerShell lists them. break leaves only the inner loop, so with several
                        // results the last one's date wins.
                        if (propriedade.Value is DateTime)
                        {
                            retorno = (DateTime)propriedade.Value;
                            break;
                        }
                    }
                }
            }

            return retorno;
        }

        /// <summary>
        /// Reports tvsuInstalled, tvsuDtLastUpdate and tvsuApp. The utility counts as installed
        /// only when both the App Paths entry and its history key are found.
        /// </summary>
        public static Dictionary<string, string> GetTVSUInformation()
        {
            Dictionary<string, string> properties = new Dictionary<string, string>();
            try
            {
                string pathFileTVSU = PathTVSU();

                //Verificando se a tvsu/Lenovo Updates está instalado em 32|64bits,caso não, será enviado um campo vazio
                string pathKeyHistoryTVSU = @"Software\\Lenovo\\System Update\\";
                RegistryKey keyHistoryTVSU = WindowsRegistry.RegistryClass.GetRegistry(pathKeyHistoryTVSU);
                // The native registry path is tried first, then the 32-bit view under Wow6432Node.
                if (keyHistoryTVSU == null)
                {
                    pathKeyHistoryTVSU = @"SOFTWARE\\Wow6432Node\\Lenovo\\System Update";
                    keyHistoryTVSU = WindowsRegistry.RegistryClass.GetRegistry(pathKeyHistoryTVSU);
                }

                // All three keys are set on both paths, so GetAlertsTVSU can index tvsuInstalled
                // and tvsuDtLastUpdate without a missing-key error.
                if (pathFileTVSU == "" || keyHistoryTVSU == null)
                {
                    properties.Add("tvsuInstalled", "false");
                    properties.Add("tvsuDtLastUpdate", string.Empty);
                    properties.Add("tvsuApp", "");
                    return properties;
                }

                properties.Add("tvsuInstalled", "true");
                // The registry value is read twice; an absent or empty value is stored as "",
                // which later raises NeverUpdateTVSU.
                if (Util.GetValue(keyHistoryTVSU.GetValue("LastCheckForUpdatesDateTime")) != "")
                {
                    String LastCheckForUpdatesDateTime = Util.GetValue(keyHistoryTVSU.GetValue("LastCheckForUpdatesDateTime"));
                    properties.Add("tvsuDtLastUpdate", Util.GetFormattedDate(LastCheckForUpdatesDateTime));
                }
                else
                {
                    properties.Add("tvsuDtLastUpdate", "");
                }

                properties.Add("tvsuApp", pathFileTVSU);

                return properties;
            }
            catch (Exception error)
            {
                // Unlike GetWindowsUpdateInformation, the dictionary is not cleared here, so
                // entries added before the failure stay alongside ERRO.
                properties.Add("ERRO", error.Message + " - " + error.StackTrace);
                return properties;
            }
        }

        /// <summary>
        /// Milliseconds since local midnight, computed on each read; 14:30:05.250 gives 52205250.
        /// </summary>
        public static string TimeFromPresentDay => ((DateTime.Now.Hour * 60) * 60 * 1000 + DateTime.Now.Minute * 60 * 1000 + DateTime.Now.Second * 1000 + DateTime.Now.Millisecond).ToString();

        /// <summary>
        /// Merges both dictionaries into one; when both carry ERRO, the update utility's error
        /// replaces the Windows Update one.
        /// </summary>
        public static List<Dictionary<string, string>> GetSUData()
        {
            List<Dictionary<string, string>> subList = new List<Dictionary<string, string>>();
            Dictionary<string, string> properties = new Dictionary<string, string>();

            try
            {
                Dictionary<string, string> _WinUpdateInfo = GetWindowsUpdateInformation();
                Dictionary<string, string> _TVSUInfo = GetTVSUInformation();

                // Both sources are gathered before any merge. The first is copied with Add, since
                // its keys are unique; the second uses the indexer, so a shared key such as ERRO
                // overwrites instead of throwing.
                foreach (KeyValuePair<string, string> entry in _WinUpdateInfo)
                {
                    properties.Add(Util.GetValue(entry.Key), Util.GetValue(entry.Value));
                }

                foreach (KeyValuePair<string, string> entry in _TVSUInfo)
                {
                    properties[Util.GetValue(entry.Key)] = Util.GetValue(entry.Value);
                }
                // DIV is added after both merges, and the returned list always holds exactly this
                // one dictionary.
                properties.Add("DIV", "DIV");
                subList.Add(properties);
                return subList;
            }
            catch (Exception error)
            {
                // On failure the partly merged dictionary is kept, ERRO is added to it, and the
                // list still has one element.
                properties.Add("ERRO", error.Message + " - " + error.StackTrace);
                subList.Add(properties);
                return subList;
            }
        }

        /// <summary>
        /// Builds Windows Update alerts from a fresh GetSUData call. Each source dictionary can
        /// produce up to two alerts, one for age and one for update mode, each as its own
        /// Type/Name/DIV dictionary.
        /// </summary>
        public static List<Dictionary<string, string>> GetAlertsWU()
        {
            List<Dictionary<string, string>> subList = new List<Dictionary<string, string>>();
            Dictionary<string, string> properties = new Dictionary<string, string>();
            CultureInfo cultureEN = new CultureInfo("en-US");

            try
            {
                List<Dictionary<string, string>> su = SoftwareUpdateBusiness.GetSUData();
                foreach (Dictionary<string, string> entry in su)
                {
                    // If winDtLastUpdate is missing, as after a failed
                    // GetWindowsUpdateInformation, this indexer throws and control ends in the
                    // catch below.
                    if (Util.GetValue(entry["winDtLastUpdate"]) == string.Empty)
                    {
                        properties.Add("Type", "CRITICAL");
                        properties.Add("Name", "NeverUpdateWU");
                        properties.Add("DIV", "DIV");
                        subList.Add(properties);
                        // A new dictionary after each alert keeps the next alert's Type key from
                        // colliding with this one.
                        properties = new Dictionary<string, string>();
                    }
                    else
                    {
                        // The stored date must parse under en-US rules. An age of 45 days gives
                        // 30daysWU, 61 days gives 60daysWU, exactly 60.0 days still counts as the
                        // 30-day case, and under 30 days adds nothing.
                        DateTime dtLastUpdate = Convert.ToDateTime(Util.GetValue(entry["winDtLastUpdate"]), cultureEN);
                        TimeSpan ts = DateTime.Now - dtLastUpdate;
                        if (ts.TotalDays >= 30 && ts.TotalDays <= 60)
                        {
                            properties.Add("Type", "NONCRITICAL");
                            properties.Add("Name", "30daysWU");
                            properties.Add("DIV", "DIV");
                            subList.Add(properties);
                            properties = new Dictionary<string, string>();
                        }
                        else if (ts.TotalDays > 60)
                        {
                            properties.Add("Type", "CRITICAL");
                            properties.Add("Name", "60daysWU");
                            properties.Add("DIV", "DIV");
                            subList.Add(properties);
                            properties = new Dictionary<string, string>();
                        }
                    }
                    // Checked whatever the date branch did. "0" from a missing AUOptions value, or
                    // any value other than "4", raises NoAutomaticUpdateWU.
                    if (Util.GetValue(entry["winIDStatus"]) != "4")
                    {
                        properties.Add("Type", "NONCRITICAL");
                        properties.Add("Name", "NoAutomaticUpdateWU");
                        properties.Add("DIV", "DIV");
                        subList.Add(properties);
                        properties = new Dictionary<string, string>();
                    }
                }
                return subList;
            }
            catch (Exception error)
            {
                // Alerts added before the failure stay in the list, and the ERRO dictionary is
                // appended after them.
                properties.Add("ERRO", error.Message + " - " + error.StackTrace);
                subList.Add(properties);
                return subList;
            }
        }

        /// <summary>
        /// Builds update-utility alerts from a fresh GetSUData call: not installed, never checked,
        /// or a last check 30 to 60 or over 60 days ago.
        /// </summary>
        public static List<Dictionary<string, string>> GetAlertsTVSU()
        {
            List<Dictionary<string, string>> subList = new List<Dictionary<string, string>>();
            Dictionary<string, string> properties = new Dictionary<string, string>();
            CultureInfo cultureEN = new CultureInfo("en-US");
            List<Dictionary<string, string>> initialValues = new List<Dictionary<string, string>>();

            try
            {
                // InitValues is read first; one particular MachineTypeExtension value in its first
                // dictionary returns an empty list, so those machines get no utility alerts.
                initialValues = InitialValuesBusiness.InitValues();
                if (initialValues[0]["MachineTypeExtension"] == "IdeaPad")
                {
                    return subList;
                }

                List<Dictionary<string, string>> informationsSWU = SoftwareUpdateBusiness.GetSUData();
                foreach (Dictionary<string, string> entry in informationsSWU)
                {
                    // Not installed gives a single NONCRITICAL alert and skips the age check
                    // entirely.
                    if (Util.GetValue(entry["tvsuInstalled"]) == "false")
                    {
                        properties.Add("Type", "NONCRITICAL");
                        properties.Add("Name", "NotInstaledTVSU");
                        properties.Add("DIV", "DIV");
                        subList.Add(properties);
                    }
                    else
                    {
                        if (Util.GetValue(entry["tvsuDtLastUpdate"]) == string.Empty)
                        {
                            properties.Add("Type", "CRITICAL");
                            properties.Add("Name", "NeverUpdateTVSU");
                            properties.Add("DIV", "DIV");
                            subList.Add(properties);
                        }
                        else
                        {
                            // Same en-US parsing and thresholds as GetAlertsWU: 30 to 60 days
                            // inclusive gives 30daysTVSU, and over 60 days gives 60daysTVSU.
                            DateTime dtLastUpdate = Convert.ToDateTime(Util.GetValue(entry["tvsuDtLastUpdate"]), cultureEN);
                            TimeSpan ts = DateTime.Now - dtLastUpdate;
                            if (ts.TotalDays >= 30 && ts.TotalDays <= 60)
                            {
                                properties.Add("Type", "NONCRITICAL");
                                properties.Add("Name", "30daysTVSU");
                                properties.Add("DIV", "DIV");
                                subList.Add(properties);
                            }
                            else if (ts.TotalDays > 60)
                            {
                                properties.Add("Type", "CRITICAL");
                                properties.Add("Name", "60daysTVSU");
                                properties.Add("DIV", "DIV");
                                subList.Add(properties);
                            }
                        }
                    }
                }
                return subList;
            }
            catch (Exception error)
            {
                properties.Add("ERRO", error.Message + " - " + error.StackTrace);
                subList.Add(properties);
                return subList;
            }
        }

        /// <summary>
        /// Returns the Path value under the tvsu.exe App Paths entry, checking the native view and
        /// then Wow6432Node, or "" when neither key is found.
        /// </summary>
        public static string PathTVSU()
        {
            string pathFileTVSU = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\tvsu.exe\";
            if (WindowsRegistry.RegistryClass.GetRegistry(pathFileTVSU) == null)
            {
                pathFileTVSU = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\App Paths\tvsu.exe\";
                if (WindowsRegistry.RegistryClass.GetRegistry(pathFileTVSU) == null)
                {
                    return "";
                }
            }
            // The key is opened again here, by whichever of the two paths matched above.
            string TVSU = Util.GetValue(WindowsRegistry.RegistryClass.GetRegistry(pathFileTVSU).GetValue("Path").ToString());
            return TVSU == null ? "" : TVSU;

        }

        /// <summary>
        /// Get Path Preload TVSU
        /// </summary>
        private static void GetPathPreloadTVSU(Dictionary<string, string> properties)
        {
            if (Directory.Exists(PathPreLoadTVSU)) properties["PreLoad"] = "True"; else properties["PreLoad"] = "False";
        }
    }
}
