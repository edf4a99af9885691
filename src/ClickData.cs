/*
 * Sends one usage event to the customer feedback logger and echoes the sent fields back as a
 * single DIV-terminated row. If building or logging the event throws, it returns an ERRO row
 * instead.
 */
using Evritra.TVT.CustomerFeedback.Manager;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Business
{
    public static class ClickData
    {

        /// <summary>
        /// Registry locations and value names; the Wow6432Node path is the 32-bit registry view on
        /// 64-bit Windows.
        /// </summary>
        public static string KeyWREvritra = "SOFTWARE";
        public static string KeyWREvritra32 = @"SOFTWARE\Evritra\Customer Feedback";
        public static string KeyWREvritra64 = @"SOFTWARE\Wow6432Node\Evritra\Customer Feedback";
        public static string ValueWRMachineId = "MachineId";
        public static string ValueWRUserId = "UserId";

        public static List<Dictionary<string, string>> SaveClickData(string strEvent, string eVar4, string eVar5)
        {
            List<Dictionary<string, string>> data = new List<Dictionary<string, string>>();
            Dictionary<string, string> propertie = new Dictionary<string, string>();

            try
            {
                propertie["visitorID"] = CustomerFeedbackManager.UserId;
                propertie["eVar12"] = CustomerFeedbackManager.MachineId;
                propertie["reportSuiteID"] = "REPORT_SUITE_ID";//Entrega
                propertie["serverUrl"] = "http://REPORT_SUITE_ID.112.2o7.net/b/ss/REPORT_SUITE_ID/6";//entrega

                propertie["sc_xml_ver"] = "1.0";
                propertie["pageName"] = "lsc";
                // The round-trip "o" format with the invariant culture gives an ISO 8601 local
                // time with offset, independent of the machine's regional settings.
                propertie["timestamp"] = DateTime.Now.ToString("o", CultureInfo.InvariantCulture);
                propertie["events"] = strEvent;
                propertie["eVar4"] = eVar4;
                propertie["eVar5"] = eVar5;
                CustomerFeedbackManager.LogEvent("Evritra.TVT.CustomerFeedback.OmnitureSiteCatalyst", propertie);
                // DIV is added only after LogEvent returns. On failure, the catch adds ERRO to the
                // dictionary as filled so far.
                propertie.Add("DIV", "DIV");
                data.Add(propertie);
                return data;
            }
            catch (Exception ex)
            {
                propertie.Add("ERRO", ex.Message + " - " + ex.StackTrace);
                data.Add(propertie);
                return data;
            }
        }
    }
}
