/*
 * Reads the antivirus products registered in the Windows Security Center WMI namespace and turns
 * each one into a string dictionary of status flags. From those it picks a single product and then
 * builds alert rows. GetAntivirusesDataALL runs the WMI query and decodes the status,
 * GetAntivirusesData calls it and keeps one product by a priority rule, and GetAlertsAntiviruses
 * calls that and maps the result to CRITICAL or NONCRITICAL alerts. When WMI reports no product, a
 * placeholder row is built, and DirectoryPreload checks fixed installer paths to set its PreLoaded
 * flag. Each row ends with a DIV entry, and a failure caught by a method comes back as a row
 * holding an ERRO key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
namespace Business {

    public static class AntiVirusBusiness
    {
        /// <summary>
        /// Returns one dictionary per AntivirusProduct instance, holding AntivirusInstalled,
        /// PreLoaded, ProductName, ProductState, ScanningStatus, UpToDateStatus and DIV. With no
        /// instances it returns a single placeholder with AntivirusInstalled set to false. Only
        /// ManagementException is caught, so an exception of another type, such as a non-numeric
        /// productState reaching Convert.ToInt32, goes up to the caller.
        /// </summary>
        public static List<Dictionary<string, string>> GetAntivirusesDataALL()
        {
            List<Dictionary<string, string>> data = new List<Dictionary<string, string>>();
            // Declared outside the loop for two reasons: when the query yields nothing, this same
            // empty dictionary becomes the placeholder row, and the catch block always has a
            // dictionary to put ERRO into.
            Dictionary<string, string> properties = new Dictionary<string, string>();

            #region WMI

            try
            {
                // The query uses a fixed column list. WMI property names are case-insensitive, so
                // the ProductState lookups below match the productState column.
                var wmiAVdata = new ManagementObjectSearcher(@"root\SecurityCenter2", @"SELECT displayName, instanceGuid, pathToSignedProductExe, pathToSignedReportingExe, productState FROM AntivirusProduct");
                // Errors from running the query or enumerating its results surface as
                // ManagementException and end in the catch block below.
                foreach (ManagementObject wmi in wmiAVdata.Get())
                {
                    // A fresh dictionary per product keeps the rows independent. Dictionary.Add
                    // throws on a repeated key, so each key below is added exactly once per row.
                    properties = new Dictionary<string, string>();
                    //instancia criada no WMI
                    properties.Add("AntivirusInstalled", "true");

                    // PreLoaded is false for every product that WMI reports; the installer-path
                    // check runs only for the no-product placeholder.
                    properties.Add("PreLoaded", "false");

                    //Nome do produto
                    properties.Add("ProductName", Util.GetValue(wmi["displayName"]));

                    //Dados do produto: status do antivirus, web proteção, realtime protection
                    properties.Add("ProductState", Util.GetValue(wmi["ProductState"]));
                    #region Change

                    // The listed productState values are matched as exact decimal strings, and
                    // each one maps to a fixed pair of ScanningStatus and UpToDateStatus. Any
                    // other value falls through to the hex decoding in the final else.
                    if (Util.GetValue(wmi["ProductState"]) == "262144") //FDF habilitado, AVS desabilitado, atualizado
                    {
                        properties.Add("ScanningStatus", "disabled");
                        properties.Add("UpToDateStatus", "true");
                    }
                    else if (Util.GetValue(wmi["ProductState"]) == "262160") //FDF habilitado, AVS desabilitado, NÃO atualizado
                    {
                        properties.Add("ScanningStatus", "disabled");
                        properties.Add("UpToDateStatus", "false");
                    }
                    else if (Util.GetValue(wmi["ProductState"]) == "266240") //FDF habilitado, AVS Habilitado, prod atualizado
                    {
                        properties.Add("ScanningStatus", "enabled");
                        properties.Add("UpToDateStatus", "true");
                    }
                    else if (Util.GetValue(wmi["ProductState"]) == "266256") //FDF habilitado, AVS Habilitado, prod NÃO atualizado
                    {
                        properties.Add("ScanningStatus", "enabled");
                        properties.Add("UpToDateStatus", "false");
                    }
                    else if (Util.GetValue(wmi["ProductState"]) == "393216") //FDF desabilitado, AVS desabilitado, prod. atualizado 
                    {
                        properties.Add("ScanningStatus", "disabled");
                        properties.Add("UpToDateStatus", "true");
                    }
                    else if (Util.GetValue(wmi["ProductState"]) == "393232") //FDF desabilitado, AVS desabilitado, prod NÃO atualizado
                    {
                        properties.Add("ScanningStatus", "disabled");
                        properties.Add("UpToDateStatus", "false");
                    }
                    else if (Util.GetValue(wmi["ProductState"]) == "393488") //FDF desabilitado, AVS desabilitado, prod NÃO atualizado
                    {
                        properties.Add("ScanningStatus", "disabled");
                        properties.Add("UpToDateStatus", "false");
                    }
                    else if (Util.GetValue(wmi["ProductState"]) == "397312") //FDF desabilitado, AVS Habilitado, prod atualizado
                    {
                        properties.Add("ScanningStatus", "enabled");
                        properties.Add("UpToDateStatus", "true");
                    }
                    else if (Util.GetValue(wmi["ProductState"]) == "397328") //FDF desabilitado, AVS Habilitado, prod NÃO atualizado
                    {
                        properties.Add("ScanningStatus", "enabled");
                        properties.Add("UpToDateStatus", "false");
                    }
                    else if (Util.GetValue(wmi["ProductState"]) == "397584") //FDF desabilitado, AVS Habilitado, prod NÃO atualizado
                    {
                        properties.Add("ScanningStatus", "enabled");
                        properties.Add("UpToDateStatus", "false");
                    }
                    else if (Util.GetValue(wmi["ProductState"]) == "327680") //Segurança do Windows*, desativado, e ativo
                    {
                        properties.Add("ScanningStatus", "disabled");
                        properties.Add("UpToDateStatus", "true");
                    }
                    else if (Util.GetValue(wmi["ProductState"]) == "331776") //Segurança do Windows*, ativo e ativo
                    {
                        properties.Add("ScanningStatus", "enabled");
                        properties.Add("UpToDateStatus", "true");
                    }
                    else if (Util.GetValue(wmi["ProductState"]) == "327696") //Segurança do Windows*, desativado, e ativo
                    {
                        properties.Add("ScanningStatus", "disabled");
                        properties.Add("UpToDateStatus", "false");
                    }
                    else if (Util.GetValue(wmi["ProductState"]) == "397568") //Segurança do Windows*, ativo e ativo
                    {
                        properties.Add("ScanningStatus", "enabled");
                        properties.Add("UpToDateStatus", "true");
                    }
                    else
                    {
                        // This handles unlisted values. The number is written as uppercase hex,
                        // left-padded with zeros and cut to its last six digits, giving three
                        // two-digit fields. For example, 4096 becomes "1000", then "0000001000",
                        // then "001000"; its middle field "10" gives enabled and its last field
                        // "00" gives true. A value longer than six hex digits loses its leading
                        // digits in the cut.
                        var val = Convert.ToInt32(Util.GetValue(wmi["ProductState"]));
                        string productState = string.Format("{0:X}", val);
                        productState = "000000" + productState;
                        productState = productState.Substring(productState.Length - 6);
                        // The middle byte "10" or "11" means scanning enabled; for "041000" it is
                        // "10", so enabled.
                        properties.Add("ScanningStatus", productState.Substring(2, 2) == "10" || productState.Substring(2, 2) == "11" ? "enabled" : "disabled");
                        // The last two hex digits decide freshness: only "00" reads as up to date,
                        // and anything else reads as not up to date.
                        properties.Add("UpToDateStatus", productState.Substring(4, 2) == "00" ? "true" : "false");
                    }


                    #endregion

                    //Divisor de informações
                    properties.Add("DIV", "DIV");
                    if (properties != null)
                        data.Add(properties);

                }

                // No instance was enumerated, so properties is still the empty dictionary from the
                // start of the method and is reused as the single not-installed row.
                if (data.Count() == 0)
                {
                    properties.Add("AntivirusInstalled", "false");
                    // Only whether DirectoryPreload found a file matters here; the path it returns
                    // is discarded.
                    properties.Add("PreLoaded", DirectoryPreload() == null ? "false" : "true");
                    properties.Add("DIV", "DIV");
                    data.Add(properties);
                }



                return data;

            }
            catch (ManagementException ex)
            {
                // ERRO is added to whichever dictionary was current when the exception was raised.
                // An error before the first product therefore gives a row with ERRO alone and no
                // AntivirusInstalled key.
                properties.Add("ERRO", ex.Message);
                data.Add(properties);
                return data;
            }


            #endregion
        }
        /// <summary>
        /// Reduces the full list to at most one product by priority. Enabled and up to date beats
        /// every other state. Enabled but outdated, or disabled but up to date, replaces a chosen
        /// product only while that product is disabled. The first product found is kept if nothing
        /// better follows. A row whose AntivirusInstalled is not true (the placeholder or an error
        /// row) replaces the result with the list from GetAntivirusesDataALL.
        /// </summary>
        public static List<Dictionary<string, string>> GetAntivirusesData()
        {
            List<Dictionary<string, string>> data = new List<Dictionary<string, string>>();
            Dictionary<string, string> properties = new Dictionary<string, string>();

            #region WMI

            try
            {
                var allAVs = GetAntivirusesDataALL();
                foreach (var item in allAVs)
                {
                    // An error entry from GetAntivirusesDataALL has no AntivirusInstalled key and
                    // is passed through like the not-installed placeholder.
                    if (item.ContainsKey("AntivirusInstalled") && item["AntivirusInstalled"] == "true")
                    {

                        // The product's values are copied into the new dictionary. These indexers
                        // rely on GetAntivirusesDataALL having set every one of these keys for an
                        // installed product.
                        properties.Add("ProductState", item["ProductState"]);

                        //instancia criada no WMI
                        properties.Add("AntivirusInstalled", "true");

                        properties.Add("PreLoaded", item["PreLoaded"]);

                        //Nome do produto
                        properties.Add("ProductName", item["ProductName"]);

                        //Status do antivirus
                        properties.Add("ScanningStatus", item["ScanningStatus"]);

                        //Atualização de definição
                        properties.Add("UpToDateStatus", item["UpToDateStatus"]);

                        //Divisor de informações
                        properties.Add("DIV", item["DIV"]);

                        /******************************************************************/
                        /**********************INICIO REGRA RETORNO************************/
                        /******************************************************************/
                        //Habilitado e Atualizado
                        if (properties["ScanningStatus"] == "enabled" && properties["UpToDateStatus"] == "true")
                        {
                            // Enabled and up to date always wins: the list is emptied and this
                            // product becomes its only entry. This happens even over an earlier
                            // product in the same state, so the last such product is kept.
                            data.Clear();
                            data.Add(properties);
                        }
                        // The weaker states only replace a chosen product that is disabled.
                        if ((data.Count() == 0 || data[0]["ScanningStatus"] == "disabled") && properties["ScanningStatus"] == "enabled" && properties["UpToDateStatus"] == "false")
                        {
                            // A worked order: a disabled, up-to-date product A is taken first by
                            // the next rule. An enabled, outdated B then replaces A because A is
                            // disabled. A later enabled, up-to-date C replaces B. A later enabled,
                            // outdated D leaves C in place, since C is enabled.
                            data.Clear();
                            data.Add(properties);
                        }
                        // Between two disabled, up-to-date products the later one is kept. A
                        // disabled, up-to-date product also replaces an earlier disabled, outdated
                        // one.
                        if ((data.Count() == 0 || data[0]["ScanningStatus"] == "disabled") && properties["ScanningStatus"] == "disabled" && properties["UpToDateStatus"] == "true")
                        {
                            data.Clear();
                            data.Add(properties);
                        }
                        // No rule chose this product and nothing is held yet, so a disabled,
                        // outdated product is kept as the fallback when it comes first.
                        if (data.Count() == 0)
                        {
                            data.Add(properties);
                        }
                        // A new dictionary for the next product, so the one stored in data is not
                        // changed by later Add calls.
                        properties = new Dictionary<string, string>();
                        /******************************************************************/
                        /**********************FIM REGRA RETORNO***************************/
                        /******************************************************************/
                    }
                    else
                    {
                        // A placeholder or error row makes the result the whole list from
                        // GetAntivirusesDataALL, so the caller sees the not-installed or ERRO row
                        // exactly as it was produced there.
                        data = allAVs;
                    }
                }




                return data;

            }
            catch (ManagementException ex)
            {
                properties.Add("ERRO", ex.Message);
                data.Add(properties);
                return data;
            }


            #endregion
        }

        /// <summary>
        /// Gera os alertas de acordo com o estado do antivirus instalado.
        /// </summary>
        /// <returns></returns>
        public static List<Dictionary<string, string>> GetAlertsAntiviruses()
        {
            // Produces one alert row per row of GetAntivirusesData, tested in this order: not
            // installed gives CRITICAL AVNotInstalled, disabled gives CRITICAL AVDisabled, and
            // outdated gives NONCRITICAL AVUpToDate. An enabled, up-to-date product adds nothing,
            // so an empty result means no alert.
            List<Dictionary<string, string>> data = new List<Dictionary<string, string>>();
            List<Dictionary<string, string>> dataAntivirus = new List<Dictionary<string, string>>();
            Dictionary<string, string> properties = new Dictionary<string, string>();


            try
            {
                dataAntivirus = AntiVirusBusiness.GetAntivirusesData();
                //não tem antivirus instalado
                if (dataAntivirus.Count() == 0)
                {
                    // An empty product list is reported the same way as the not-installed
                    // placeholder row.
                    properties.Add("Type", "CRITICAL");
                    properties.Add("ProductName", "");
                    properties.Add("Name", "AVNotInstalled");
                    properties.Add("DIV", "DIV");
                    data.Add(properties);
                    properties = new Dictionary<string, string>();
                }
                else
                {
                    // The item indexers throw KeyNotFoundException for a row that lacks
                    // AntivirusInstalled, such as an ERRO row from GetAntivirusesDataALL. The
                    // catch below then returns that exception as this method's own ERRO row.
                    foreach (var item in dataAntivirus)
                    {
                        //não tem antivirus instalado
                        if (Util.GetValue(item["AntivirusInstalled"]) == "false")
                        {
                            properties.Add("Type", "CRITICAL");
                            properties.Add("ProductName", "");
                            properties.Add("Name", "AVNotInstalled");
                            properties.Add("DIV", "DIV");
                            data.Add(properties);
                            properties = new Dictionary<string, string>();
                        } //em cenário de otimização ou desativação das features o mesmo pode retornar como desabilitado gerando alert critical
                        else if (Util.GetValue(item["ScanningStatus"]) == "disabled")
                        {
                            // This is checked only after the not-installed case, so a disabled
                            // product gets AVDisabled and its up-to-date flag is never examined.
                            properties.Add("Type", "CRITICAL");
                            properties.Add("ProductName", Util.GetValue(item["ProductName"]));
                            properties.Add("Name", "AVDisabled");
                            properties.Add("DIV", "DIV");
                            data.Add(properties);
                            properties = new Dictionary<string, string>();
                        } //ANTIVIRUS NÃO ATUALIZADO
                        else if (Util.GetValue(item["UpToDateStatus"]) == "false")
                        {
                            // An enabled but outdated product is the only non-critical case.
                            properties.Add("Type", "NONCRITICAL");
                            properties.Add("ProductName", Util.GetValue(item["ProductName"]));
                            properties.Add("Name", "AVUpToDate");
                            properties.Add("DIV", "DIV");
                            data.Add(properties);
                            properties = new Dictionary<string, string>();
                        }
                    }


                }




                return data;
            }
            catch (Exception ex)
            {
                // Any exception, including a missing key above, is returned as an ERRO row with
                // the message and stack trace. Alerts already added stay in front of it in the
                // list.
                properties.Add("ERRO", ex.Message + " - " + ex.StackTrace);
                data.Add(properties);
                return data;
            }
        }

        /// <summary>
        /// Checks each fixed installer path in order and returns the last one that exists, because
        /// the loop does not stop at a match. It returns null when no path exists or when any
        /// exception is thrown.
        /// </summary>
        public static string DirectoryPreload()
        {
            try
            {
                string directoryResult = null;
                string[] directories = DirectoryPreloadDefault;
                foreach (var item in directories)
                {
                    if (File.Exists(item))
                    {
                        directoryResult = item;
                    }
                }

                return directoryResult;
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// Installer locations whose presence marks the machine as preloaded. Order matters only in
        /// that DirectoryPreload returns the last existing entry.
        /// </summary>
        private static string[] DirectoryPreloadDefault= {
@"C:\Program Files\MLPS\apps\antivirus\NORTONIS\ALL\Setup.exe", //NIS
@"C:\SWTOOLS\antivirus\NORTONIS\ALL\Setup.exe", // NIS Reinstall
@"C:\application\mcafee\langsel.exe" //Mcafee Reinstall
                };

    }

}
