using System;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Management;

namespace Business
{
    public class ConfHistoryInitServiceBusiness
    {
        /// <summary>
        /// Obtem o caminho da pasta de data
        /// </summary>
        public static String PathSaveFileData
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LSC/InitialServices/data"); }
        }
        /// <summary>
        /// Obtem o caminho da pasta de log
        /// </summary>
        public static String PathSaveFileLog
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LSC/InitialServices/log"); }
        }

        /// <summary>
        /// Retorna a lista de Serviços de Inicialização do dia informado
        /// </summary>
        /// <returns></returns>
        /// <param name="day"></param>
        /// <param name="month"></param>
        /// <param name="year"></param>
        public static List<Dictionary<string, string>> GetProgramInitServiceDataByDay(string day, string month, string year)
        {
            List<Dictionary<string, string>> ListaModel = new List<Dictionary<string, string>>();
            // int.Parse throws on text that is not a number, and the DateTime constructor throws
            // on a day that does not exist, such as 31 for month 2.
            DateTime data = new DateTime(int.Parse(year), int.Parse(month), int.Parse(day));
            DateTime dataf = data.AddDays(1);
            
            ListaModel = GetProgramInitServiceData(data, dataf);
            return ListaModel;
        }
        /// <summary>
        /// Retorna a lista de Serviços de Inicialização do mês informado
        /// </summary>
        /// <returns></returns>
        /// <param name="month"></param>
        /// <param name="year"></param>
        public static List<Dictionary<string, string>> GetProgramInitServiceDataByMonth(string month, string year)
        {
            List<Dictionary<string, string>> ListaModel = new List<Dictionary<string, string>>();
            // The month range runs from the 1st up to the 1st of the next month. AddMonths carries
            // over the year, so 12/2024 ends at 1/1/2025.
            DateTime data = new DateTime(int.Parse(year), int.Parse(month), 1);
            DateTime dataf = data.AddMonths(1);
            
            ListaModel = GetProgramInitServiceData(data, dataf);
            return ListaModel;
        }
        /// <summary>
        /// Retorna a lista de Serviços de Inicialização
        /// </summary>
        public static List<Dictionary<string, string>> GetProgramInitServiceData()
        {
            List<Dictionary<string, string>> ListaModel = new List<Dictionary<string, string>>();
            
            ListaModel = GetProgramInitServiceData(DateTime.MinValue, DateTime.MinValue);
            return ListaModel;
        }
        /// <summary>
        /// Retorna a lista de Serviços de Inicialização
        /// </summary>
        public static List<Dictionary<string, string>> GetProgramInitServiceData(DateTime dataParamI, DateTime dataParamF)
        {
            List<Dictionary<string, string>> ListaModel = new List<Dictionary<string, string>>();

            string strQuery = "SELECT Name, Caption, State, StartMode FROM Win32_Service";
            ManagementObjectSearcher service = new ManagementObjectSearcher(@"root\CIMV2", strQuery);

            // MinValue for both dates means "no filter". It also turns on the live comparison in
            // CompareListInitService.
            bool forcedData = dataParamI == DateTime.MinValue && dataParamF == DateTime.MinValue;

            ListaModel = CompareListInitService(service.Get(), dataParamI, dataParamF, forcedData);
            return ListaModel;
        }

        /// <summary>
        /// Compara a ultima lista que foi gerada do Serviço de Inicialização com a atual
        /// </summary>
        /// <returns></returns>
        /// <param name="managementObjectCollection"></param>
        /// <param name="dataParamI"></param>
        /// <param name="dataParamF"></param>
        static List<Dictionary<string, string>> CompareListInitService(ManagementObjectCollection managementObjectCollection, DateTime dataParamI, DateTime dataParamF, bool forcedData)
        {
            List<InitialServices> lstCurrentInitService = new List<InitialServices>();
            List<InitialServices> lstLastInitService    = new List<InitialServices>();
            List<InitialServices> diffList              = new List<InitialServices>();

            // Only the call with no dates queries the services and updates the snapshot.
            // Date-filtered calls leave the three lists empty, so they read the stored log and add
            // nothing to it.
            if (forcedData)
            {
                lstCurrentInitService    = GetListInitServiceCurrent(managementObjectCollection).OrderBy(o => o.Name).ToList();
                lstLastInitService       = GetListInitServiceLast().OrderBy(o => o.Name).ToList();

                // A service is different when no entry on the other side matches it on Name, State
                // and Command together. A single changed field puts both its old and new entries
                // here. Union then removes only entries that are the same reference, so none are
                // merged.
                diffList = lstCurrentInitService.Where(x =>
                    !lstLastInitService.Any(x1 => x1.Name == x.Name && x1.State == x.State && x1.Command == x.Command)).Union(
                    lstLastInitService.Where(x =>
                    !lstCurrentInitService.Any(x1 => x1.Name == x.Name && x1.State == x.State && x1.Command == x.Command))
                    ).ToList();

                // The snapshot is rewritten only when something differs. The next comparison is
                // therefore always against the last snapshot that changed.
                SaveNewList(lstCurrentInitService, lstLastInitService, diffList);
            }

            List<InitialServicesLOG> listlog = GetProgramInitService(lstCurrentInitService, lstLastInitService, diffList.ToList());

            SaveListLog(listlog);

            // The range is half-open: the start is included and the end is excluded. For 3/5/2024
            // this keeps entries from 00:00 on the 5th up to, but not including, 00:00 on the 6th.
            if (!forcedData)
                listlog = listlog.Where(o => o.Date >= dataParamI && o.Date < dataParamF).ToList();

            return ProcessLOG(listlog);            
        }
        /// <summary>
        /// Guarda a lista de Serviços de Inicialização e retorna lista atualizada do LOG
        /// </summary>
        /// <returns></returns>
        /// <param name="lstCurrentInitService"></param>
        /// <param name="lstLastInitService"></param>
        /// <param name="DifferencesList"></param>
        static List<InitialServicesLOG> GetProgramInitService(List<InitialServices> lstCurrentInitService, List<InitialServices> lstLastInitService, List<InitialServices> DifferencesList)
        {
            List<InitialServicesLOG> listLOG = GetListStartLastLOG();
            // With no saved snapshot, the first run would list every service as a difference. The
            // lstLastInitService.Count check keeps that run from logging them all as added.
            if (DifferencesList != null && DifferencesList.Count > 0 && lstLastInitService.Count > 0)
            {
                foreach (InitialServices item in DifferencesList)
                {
                    InitialServicesLOG log = new InitialServicesLOG();
                    // The log keeps the caption, not the service name, so the log entries cannot
                    // be matched back to the snapshot by Name.
                    log.Name = item.Description;

                    // The third test always holds, because item comes from DifferencesList. A
                    // service present in both snapshots therefore reaches here whenever its state
                    // or start mode changed.
                    if (lstCurrentInitService.FirstOrDefault(c => c.Name.Equals(item.Name)) != null && lstLastInitService.FirstOrDefault(c => c.Name.Equals(item.Name)) != null &&
                        DifferencesList.FirstOrDefault(c => c.Name.Equals(item.Name)) != null)
                    {
                        // For a service in both snapshots, an unchanged start mode (only the state
                        // changed) is an Update. Otherwise the direction comes from the current
                        // start mode: "Auto" counts as Add and any other mode as Remove.
                        if (lstCurrentInitService.FirstOrDefault(c => c.Name.Equals(item.Name)).Command == lstLastInitService.FirstOrDefault(c => c.Name.Equals(item.Name)).Command)
                            log.Command = "Update";
                        else if (lstCurrentInitService.FirstOrDefault(c => c.Name.Equals(item.Name)).Command.ToUpper() == "AUTO")
                            log.Command = "Add";
                        else
                            log.Command = "Remove";
                    }
                    else
                    {
                        if (lstCurrentInitService.FirstOrDefault(c => c.Name.Equals(item.Name)) != null)
                        {
                            log.Command = "Add";
                        }
                        else if (lstLastInitService.FirstOrDefault(c => c.Name.Equals(item.Name)) != null)
                        {
                            log.Command = "Remove";
                        }
                        else
                            log.Command = "None";
                    }

                    // The stamp is the current time, not the time the change happened, so a change
                    // is dated to the first call after it.
                    log.Date = DateTime.Now;

                    // Duplicates are checked to the minute, so the same change found twice within
                    // one minute is logged once, but the same change found again in a later minute
                    // is added again.
                    if (!listLOG.Exists(l => l.Name == log.Name && l.Command == log.Command && l.Date.ToString("ddMMyyyyHHmm") == log.Date.ToString("ddMMyyyyHHmm")))
                        listLOG.Add(log);
                }
            }

            return listLOG.OrderByDescending(l=>l.Date).ToList();
        }
        /// <summary>
        /// Guarda a lista de Serviços de Inicialização no caminho: PathSaveFileData atualizada
        /// </summary>
        /// <param name="lstCurrentInitService"></param>
        /// <param name="lstLastInitService"></param>
        /// <param name="listDiff"></param>
        static void SaveNewList(List<InitialServices> lstCurrentInitService, List<InitialServices> lstLastInitService, List<InitialServices> listDiff)
        {
            if (listDiff.Count > 0)
            {
                var serializer = new XmlSerializer(lstCurrentInitService.GetType());
                var strLog = new System.Text.StringBuilder();
                var sr = new StringWriter(strLog);
                serializer.Serialize(sr, lstCurrentInitService);
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(strLog.ToString());
                // Save needs the folder to exist. On this path it is created first by
                // GetListInitServiceLast.
                doc.Save(Path.Combine(PathSaveFileData, "dataInitService.fit"));
            }
        }
        /// <summary>
        /// Retorna a ultima lista de Serviços de Inicialização salvo no caminho: PathSaveFileData
        /// </summary>
        static List<InitialServices> GetListInitServiceLast()
        {
            List<InitialServices> list = new List<InitialServices>();

            if (!Directory.Exists(PathSaveFileData))
                Directory.CreateDirectory(PathSaveFileData);

            DirectoryInfo dir = new DirectoryInfo(PathSaveFileData);

            // The newest file is taken from the whole folder tree by its last write time, not by
            // its name. Any other file placed in the folder can therefore be loaded in place of
            // the snapshot.
            FileInfo fileLast = GetNewestFile(dir);

            //if there is a data file, load it.
            if (fileLast != null)
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, the stored files cannot load external DTDs or entities.
                doc.XmlResolver = null;
                doc.Load(fileLast.FullName);
                XmlNodeReader reader = new XmlNodeReader(doc.DocumentElement);
                var mySerializer = new XmlSerializer(list.GetType());
                return (List<InitialServices>)mySerializer.Deserialize(reader);
            }
            else
            {
                return list;
            }    
        }
        /// <summary>
        /// Retorna o ultimo LOG de Serviços de Inicialização salvo no caminho: PathSaveFileLog
        /// </summary>
        static List<InitialServicesLOG> GetListStartLastLOG()
        {
            List<InitialServicesLOG> list = new List<InitialServicesLOG>();

            if (!Directory.Exists(PathSaveFileLog))
                Directory.CreateDirectory(PathSaveFileLog);

            DirectoryInfo dir = new DirectoryInfo(PathSaveFileLog);

            // The same newest-file rule applies here. With no log file yet, this starts from an
            // empty history.
            FileInfo fileLast = GetNewestFile(dir);

            //if there is a log file, load it.
            if (fileLast != null)
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(fileLast.FullName);
                XmlNodeReader reader = new XmlNodeReader(doc.DocumentElement);
                var mySerializer = new XmlSerializer(list.GetType());
                return (List<InitialServicesLOG>)mySerializer.Deserialize(reader);
            }
            else
            {
                return list;
            }
        }
        /// <summary>
        /// Salva a lista de LOG de Serviços de Inicialização 
        /// </summary>
        /// <param name="listlog"></param>
        static void SaveListLog(List<InitialServicesLOG> listlog)
        {
            // An empty history writes no file, so a log that was saved earlier is never cleared.
            if (listlog.Count > 0)
            {
                var serializer = new XmlSerializer(listlog.GetType());
                var strLog = new System.Text.StringBuilder();
                var sr = new StringWriter(strLog);
                serializer.Serialize(sr, listlog);
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(strLog.ToString());
                doc.Save(Path.Combine(PathSaveFileLog, "logInitService.fit"));
            }
        }
        /// <summary>
        /// Formata o LOG para exibição
        /// </summary>
        /// <returns></returns>
        /// <param name="listlog"></param>
        static List<Dictionary<string, string>> ProcessLOG(List<InitialServicesLOG> listlog)
        {
            List<Dictionary<string, string>> ListaModel = new List<Dictionary<string, string>>();
            Dictionary<string, string> modeloConfServicesInit = new Dictionary<string, string>();

            foreach (var item in listlog)
            {
                modeloConfServicesInit = new Dictionary<string, string>();

                modeloConfServicesInit["Name"]    = RemoveSpecialCarac(item.Name);
                modeloConfServicesInit["Command"] = item.Command;
                // The same Command text is returned a second time as Action, with special
                // characters replaced.
                modeloConfServicesInit["Action"]  = RemoveSpecialCarac(item.Command);
                // The date is always written month-first, at day precision. The time of day is
                // dropped here, though it is still used for filtering.
                modeloConfServicesInit["Date"]    = item.Date.ToString("MM/dd/yyyy");
                modeloConfServicesInit["Type"]    = "Services";
                modeloConfServicesInit["Status"]  = "information";
                // Add throws if the key exists. It cannot here, because the dictionary is new on
                // each pass.
                modeloConfServicesInit.Add("DIV", "DIV");

                ListaModel.Add(modeloConfServicesInit);
            }

            return ListaModel;
        }

        /// <summary>
        /// Remove os caracteres especiais de uma string
        /// </summary>
        /// <returns>The carac.</returns>
        /// <param name="texto">Texto.</param>
        public static String RemoveSpecialCarac(String texto)
        { //remove acentos
            // The two strings are matched by position and must stay the same length. Indexing
            // semAcentos past its end would throw.
            String comAcentos = "!@#$%¨*?:{}][ÄÅÁÂÀÃäáâàãÉÊËÈéêëèÍÎÏÌíîïìÖÓÔÒÕöóôòõÜÚÛüúûùÇç";
            String semAcentos = "_____________AAAAAAaaaaaEEEEeeeeIIIIiiiiOOOOOoooooUUUuuuuCc";
            for (int i = 0; i < comAcentos.Length; i++)
            { texto = texto.Replace(comAcentos[i].ToString(), semAcentos[i].ToString()).Trim(); }
            return texto;
        }

        /// <summary>
        /// Obtem o ultimo arquivo do caminho informado
        /// </summary>
        /// <returns>The newest file.</returns>
        /// <param name="directory">Directory.</param>
        public static FileInfo GetNewestFile(DirectoryInfo directory)
        {
            // This returns null when the top folder has no files of its own, even if its
            // subfolders hold files. Subfolders that return null sort last, because they are given
            // MinValue.
            var files = directory.GetFiles();

            if(files.Length > 0)
                return files.Union(directory.GetDirectories().Select(d => GetNewestFile(d)))
                    .OrderByDescending(f => (f == null ? DateTime.MinValue : f.LastWriteTime))
                    .FirstOrDefault();

            return null;
        }

        static List<InitialServices> GetListInitServiceCurrent(ManagementObjectCollection managementObjectCollection)
        {
            List<InitialServices> list = new List<InitialServices>();
            InitialServices serviceInit;
            foreach (ManagementObject mo in managementObjectCollection)
            {
                serviceInit = new InitialServices()
                {
                    Name = Util.GetValue(mo["Name"]),
                    Description = Util.GetValue(mo["Caption"]),
                    Command = Util.GetValue(mo["StartMode"]),
                    State = Util.GetValue(mo["State"]),
                    Date = DateTime.Now
                };

                list.Add(serviceInit);
            }
            return list;
        }
    }

    /// <summary>
    /// Serviços de Inicialização
    /// </summary>
    [Serializable]
    public class InitialServices
    {
        /// <summary>
        /// Nome
        /// </summary>
        public String Name { get; set; }
        /// <summary>
        /// Descrição
        /// </summary>
        public String Description { get; set; }
        /// <summary>
        /// Inicialização
        /// </summary>
        public String Command { get; set; }
        /// <summary>
        /// Status
        /// </summary>
        public String State { get; set; }
        /// <summary>
        /// Horario de inicialização
        /// </summary>
        public DateTime Date { get; set; }

        public override string ToString()
        {
            return Name + " - " + Description;
        }
    }
    /// <summary>
    /// LOG de Serviços de Inicialização
    /// </summary>
    [Serializable]
    public class InitialServicesLOG
    {
        /// <summary>
        /// Nome
        /// </summary>
        public String Name { get; set; }
        /// <summary>
        /// Inicialização
        /// </summary>
        public String Command { get; set; }
        /// <summary>
        /// Horario de inicialização
        /// </summary>
        public DateTime Date { get; set; }

        public override string ToString()
        {
            return Name + " - " + Command;
        }
    }
}
