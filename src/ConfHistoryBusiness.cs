/*
 * Builds one month's configuration-history calendar by merging the rows of six history sources,
 * and offers a forced refresh of the same six sources. Each source is called inside its own
 * try/catch, so a failing source only drops its own rows. The merged rows are reshaped into Date,
 * Type, Status and DIV entries, with four types folded into "System", and sorted by their Date
 * text. RemoveSpecialCarac is a separate text helper that does not depend on the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Xml.Serialization;
using System.Resources;
namespace Business
{
    public static class ConfHistoryBusiness
    {
        /// <summary>
        /// Every source row must carry Date, Type, Status and DIV keys. A row that lacks one throws
        /// inside the mapping loop and sends the whole call to the error branch.
        /// </summary>
        public static List<System.Collections.Generic.Dictionary<string, string>> GetConfHistoryData(string month, string year)
        {
            List<System.Collections.Generic.Dictionary<string, string>> retornlog = new List<System.Collections.Generic.Dictionary<string, string>>();
            List<System.Collections.Generic.Dictionary<string, string>> returnlist = new List<System.Collections.Generic.Dictionary<string, string>>();
            System.Collections.Generic.Dictionary<string, string> retornDictionary = new System.Collections.Generic.Dictionary<string, string>();
            try
            {
                // An exception here, for example from a month string that int.Parse rejects, is
                // swallowed. Only this source's rows are left out, and the other sources still
                // run.
                try
                {
                    returnlist.AddRange(ConfHistoryCriticalEvents.GetCriticalEventsDataByMonth(month, year));
                }
                catch
                {

                }
                try
                {
                    returnlist.AddRange(ConfHistorySoftwareChangeBusiness.GetProgramSoftwareChangeDataByMonth(month, year));
                }
                catch
                {

                }
                try
                {
                    returnlist.AddRange(ConfHistoryRestorePointBusiness.GetRestorePointDataByMonth(month, year));
                }
                catch
                {

                }
                try
                {
                    returnlist.AddRange(ConfHistoryStartupBusiness.GetProgramStartupDataByMonth(month, year));
                }
                catch
                {

                }
                try
                {
                    returnlist.AddRange(ConfHistoryHardwareChangeBusiness.GetProgramHardwareChangeDataByMonth(month, year));
                }
                catch
                {

                }
                try
                {
                    returnlist.AddRange(ConfHistoryInitServiceBusiness.GetProgramInitServiceDataByMonth(month, year));
                }
                catch
                {

                }

                List<string> lstDate = new List<string>();
                foreach (var list in returnlist)
                {
                    retornDictionary = new System.Collections.Generic.Dictionary<string, string>();
                    retornDictionary.Add("Date", GetDate(list["Date"]));
                    retornDictionary.Add("Type", GetTypeDefinitionCalendar(list["Type"]));
                    retornDictionary.Add("Status", list["Status"]);
                    retornDictionary.Add("DIV", list["DIV"]);
                    retornlog.Add(retornDictionary);

                }
                // Ordering compares the Date strings, not parsed dates. Within one month query,
                // restore-point rows in MM/dd/yyyy HH:mm text order by day and then by time.
                return retornlog.OrderBy(l => l["Date"]).ToList();
            }
            catch (Exception e)
            {

                // The error entry goes into the dictionary last being built, which is empty or
                // partly filled. It is appended to the raw merged list, so the caller gets the
                // unmapped source rows followed by that entry.
                retornDictionary.Add("ERRO", e.Message);
                returnlist.Add(retornDictionary);
                return returnlist;
            }


        }

        /// <summary>
        /// Calls the parameterless refresh of each source and swallows each failure separately. For
        /// restore points, that refresh compares the live system list with the saved snapshot and
        /// appends any differences to the stored log.
        /// </summary>
        public static void GetConfHistoryForcedData()
        {
            try
            {
                ConfHistoryCriticalEvents.GetCriticalEventsData();
            }
            catch
            {

            }
            try
            {
                ConfHistorySoftwareChangeBusiness.GetProgramSoftwareChangeData();
            }
            catch
            {

            }
            try
            {
                ConfHistoryRestorePointBusiness.GetRestorePointData();
            }
            catch
            {

            }
            try
            {
                ConfHistoryStartupBusiness.GetProgramStartupData();
            }
            catch
            {

            }
            try
            {
                ConfHistoryHardwareChangeBusiness.GetProgramHardwareChangeData();
            }
            catch
            {

            }
            try
            {
                ConfHistoryInitServiceBusiness.GetProgramInitServiceData();
            }
            catch
            {

            }

        }

        /// <summary>
        /// Returns the text unchanged, so each row keeps whatever date format its source produced.
        /// </summary>
        private static string GetDate(string date)
        {
            return date;
        }

        /// <summary>
        /// Any other type, such as "Restore" from the restore-point rows, passes through as it is.
        /// </summary>
        private static string GetTypeDefinitionCalendar(string type)
        {
            if (type == "Hardware" || type == "Services" || type == "Software" || type == "Startup")
                return "System";
            return type;
        }
        /// <summary>
        /// Replaces characters by position: the character at index i of the first string becomes
        /// the character at index i of the second. Both strings must therefore stay equal in length
        /// and aligned.
        /// </summary>
        public static string RemoveSpecialCarac(string texto)
        {
            string comAcentos = "!@#$%¨&*()-?:{}][ÄÅÁÂÀÃäáâàãÉÊËÈéêëèÍÎÏÌíîïìÖÓÔÒÕöóôòõÜÚÛüúûùÇç ";
            string semAcentos = "_________________AAAAAAaaaaaEEEEeeeeIIIIiiiiOOOOOoooooUUUuuuuCc_";
            for (int i = 0; i < comAcentos.Length; i++)
            {
                // Trim runs after every replacement, and the space is the last character replaced.
                // Outer spaces are dropped and inner ones become underscores, so " São Paulo "
                // gives "Sao_Paulo".
                texto = texto.Replace(comAcentos[i].ToString(), semAcentos[i].ToString()).Trim();
            }
            return texto;
        }
    }
}
