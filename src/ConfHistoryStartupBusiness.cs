using System;
using System.Linq;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Management;
using System.Xml;
using System.Text;

namespace Business
{
    /// <summary>
    /// Classe que gera um XML com histórico de todas configurações de boot com data e arquivo(se existe) responsável do startup
    /// </summary>
    public class ConfHistoryStartupBusiness
    {
        #region Propriedades
        /// <summary>
        /// Caminho do xml para salvar últimos dados do startup
        /// </summary>
        public static string PathSaveFileData
        {
            // These are forward-slash relative paths under LocalApplicationData, which Windows
            // accepts. The folder is created on the first read in GetListStartLast.
            get { return Path.Combine(Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData), @"LSC/StartupProgram/data") ; }
        }

        /// <summary>
        /// Caminho do xml para salvar todas alterações do startup
        /// </summary>
        public static string PathSaveFileLog
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"LSC/StartupProgram/log"); } 
        }        
        #endregion

        /// <summary>
        /// Método que pesquisa todas as configurações de "inicialização" registradas num intervalo de um dia específico
        /// </summary>
        public static List<Dictionary<string, string>> GetProgramStartupDataByDay(string day, string month, string year)
        {
            List<Dictionary<string, string>> listResult = new List<Dictionary<string, string>>();
            Dictionary<string, string> property = new Dictionary<string, string>();


            DateTime initialDate = new DateTime(int.Parse(year), int.Parse(month), int.Parse(day));
            DateTime lastDate = initialDate.AddDays(1);

            listResult = GetProgramStartupData(initialDate, lastDate);

            return listResult;
        }
        
        /// <summary>
        /// Método que pesquisa todas as configurações de "inicialização" registradas  num intervalo de um mes específico
        /// </summary>
        public static List<Dictionary<string, string>> GetProgramStartupDataByMonth(string month, string year)
        {
            List<Dictionary<string, string>> listResult = new List<Dictionary<string, string>>();
            Dictionary<string, string> property = new Dictionary<string, string>();
            DateTime initialDate = new DateTime(int.Parse(year), int.Parse(month), 1);
            // AddMonths handles year rollover, so December 2020 runs from 1 Dec up to 1 Jan 2021.
            DateTime lastDate = initialDate.AddMonths(1);

            listResult = GetProgramStartupData(initialDate, lastDate);
            return listResult;
        }
        
        /// <summary>
        /// Método que pesquisa todas as actions de "inicialização" registradas
        /// </summary>
        public static List<Dictionary<string, string>> GetProgramStartupData()
        {
            List<Dictionary<string, string>> listResult = new List<Dictionary<string, string>>();
            Dictionary<string, string> property = new Dictionary<string, string>();

            // A pair of DateTime.MinValue values is the marker for "no date filter". When it is
            // used, the snapshot is refreshed and the new log entries are recorded.
            listResult = GetProgramStartupData(DateTime.MinValue, DateTime.MinValue);

            return listResult;
        }

        /// <summary>
        /// Método que busca todas as configurações de startup de acordo com intervalo de data do relatorio e retorna as alterações num dicionário
        /// </summary>
        private static List<Dictionary<string, string>> GetProgramStartupData(DateTime dataParamI, DateTime dataParamF)
        {
            List<Dictionary<string, string>> listResult = new List<Dictionary<string, string>>();
            Dictionary<string, string> property = new Dictionary<string, string>();

            string wmiClass = "SELECT * FROM Win32_StartupCommand"; // Busca dados de software no SO
            var managementObjectSearcher = new ManagementObjectSearcher("root\\CIMV2", wmiClass);
            // forcedData is true only for the unfiltered overload. The date-filtered calls skip
            // querying the current startup list and skip recording changes; they only read back
            // the stored log.
            bool forcedData = dataParamI == DateTime.MinValue && dataParamF == DateTime.MinValue;
                        
            listResult = CompareListStartup(managementObjectSearcher.Get(), dataParamI, dataParamF, forcedData); 
        
            return listResult;
        }

        /// <summary>
        /// Método que compara a lista atual de "startup" com a ultima lista gravada no sistema, e salva em um arquivo xml somente as alterações de 
        /// action realizadas, alterações causadas por principalmente instalações de programas ou remoção de programas que possuem ações de inicialização 
        /// no SO é registrado. 
        /// </summary>
        private static List<Dictionary<string, string>> CompareListStartup(ManagementObjectCollection managementObjectCollection, DateTime dataParamI, DateTime dataParamF, bool forcedData)
        {
            var lstCurrentStartup = new List<Startup>();
            var lstLastStartup = new List<Startup>();
            var DifferencesList = new List<Startup>();
            List<StartupLOG> lstLog;

            if (forcedData)
            {
                lstCurrentStartup = new List<Startup>();

                //Pesquisa as ações de startup atuais no sistema no formato Startup() 
                lstCurrentStartup = GetListStartCurrent(managementObjectCollection).OrderBy(o => o.Name).ToList();
                //Busca a ultima lista de ações de "inicialização" gravada no sistema no formato Startup()
                lstLastStartup = GetListStartLast().OrderBy(o => o.Name).ToList();

                //Compara as listas atuais de Startup() com a última gravada de Startup()
                DifferencesList = lstCurrentStartup.Where(x => !lstLastStartup.Any(x1 => x1.Name == x.Name)).Union(lstLastStartup.Where(x => !lstCurrentStartup.Any(x1 => x1.Name == x.Name))).ToList();

                //Salva as lista atual que não esta gravado no sistema
                SaveNewList(lstCurrentStartup, lstLastStartup, DifferencesList);
            }

            // Criação de um "log" com as alterações causadas de "action" dos programas, grava um log das alterações com ação e data 
            lstLog = GetProgramStartup(lstCurrentStartup, lstLastStartup, DifferencesList.ToList());

            // The log is saved before filtering, so the date filter never removes entries from the
            // file.
            SaveListLog(lstLog);

            // Verifica qual chamada de método enviou o parametro data, com isso filtra conforme o tempo do "Administrador do Sistema"
            if (!forcedData)
                lstLog = lstLog.Where(o => o.Date >= dataParamI && o.Date < dataParamF).ToList<StartupLOG>(); 

            return ProcessLOG(lstLog);
        }

        /// <summary>
        /// Método que compara a lista 1 com a lista 2 de startups e gera uma lista de startup referente as alterações sofridas (ação add, remove ou none)
        /// </summary>
        private static List<StartupLOG> GetProgramStartup(List<Startup> lstCurrentStartup, List<Startup> lstLastStartup, List<Startup> DifferencesList)
        {           
            // Busca os dados e logs de alterações que já foram detectadas anteriormente
            var lstLog = GetListStartLastLOG();

            // Compara as listas e verifica a situação do startup para gerar uma lista de log das alterações
            if (DifferencesList != null && DifferencesList.Count > 0 && lstLastStartup.Count > 0)
            {
                foreach (var item in DifferencesList)
                {
                    var log = new StartupLOG();
                    log.Name = item.Name;
                    if (lstCurrentStartup.FirstOrDefault(c => c.Name.Equals(item.Name)) != null)
                        log.Command = "Add";
                    else if (lstLastStartup.FirstOrDefault(c => c.Name.Equals(item.Name)) != null)
                         log.Command = "Remove";
                    else
                        log.Command = "None";
                    // The stamp is the current local time.
                    log.Date = DateTime.Now;

                    // Duplicate suppression compares name, command and date to the minute. The
                    // same change seen again in a later minute is logged again.
                    if (!lstLog.Exists(l => l.Name == log.Name && l.Command == log.Command && l.Date.ToString("ddMMyyyyHHmm") == log.Date.ToString("ddMMyyyyHHmm")))
                            lstLog.Add(log);
                }
            }

            return lstLog.OrderByDescending(l => l.Date).ToList();

        }     

        /// <summary>
        /// Método que salva a lista atual de startup quando há diferenças com a última lista gravada
        /// </summary>
        private static void SaveNewList(List<Startup> lstCurrentStartup, List<Startup> lstLastStartup, List<Startup> listDiff)
        {
            // The snapshot is overwritten only when names differ. The whole current list is
            // written, not just the changes.
            if (listDiff.Count > 0)
            {
                XmlSerializer xs = new XmlSerializer(lstCurrentStartup.GetType());
                StringBuilder sb = new StringBuilder();

                StringWriter writer = new StringWriter(sb);
                xs.Serialize(writer, lstCurrentStartup);

                XmlDocument xml = new XmlDocument();
                xml.LoadXml(sb.ToString());
                xml.Save(Path.Combine(ConfHistoryStartupBusiness.PathSaveFileData, "datastartup.fit"));
            }                  
        }

        /// <summary>
        /// Método que recupera do arquivo a lista de startups salva na inicialização da pesquisa
        /// </summary>
        private static List<Startup> GetListStartLast()
        {
            List<Startup> ListStart = new List<Startup>();

            if(!Directory.Exists(PathSaveFileData) )
                Directory.CreateDirectory(PathSaveFileData);

            // Get newest file in directory
            DirectoryInfo dir = new DirectoryInfo(ConfHistoryStartupBusiness.PathSaveFileData);
            // Reads whichever file in the folder tree was written most recently, not
            // datastartup.fit by name. Any other file placed there is deserialized instead.
            FileInfo fileInfo = ConfHistoryStartupBusiness.GetNewestFile(dir);

            if (fileInfo != null)
            {
                XmlDocument xml = new XmlDocument();
                // A null XmlResolver stops external entities or DTDs in the saved file from being
                // resolved while it loads.
                xml.XmlResolver = null;
                xml.Load(fileInfo.FullName);
                XmlNodeReader read = new XmlNodeReader(xml.DocumentElement);
                XmlSerializer xs = new XmlSerializer(ListStart.GetType());
                return (List<Startup>)xs.Deserialize(read);
            }

            return ListStart;
        }

        /// <summary>
        /// Método que busca no arquivo de log mais recente a lista de alterações de action do membro startup
        /// </summary>
        private static List<StartupLOG> GetListStartLastLOG()
        {
            List<StartupLOG> ListStart = new List<StartupLOG>();

            if(!Directory.Exists(PathSaveFileLog) )
                Directory.CreateDirectory(PathSaveFileLog);

            // Get newest file in directory
            DirectoryInfo dir = new DirectoryInfo(ConfHistoryStartupBusiness.PathSaveFileLog);
            FileInfo fileInfo = ConfHistoryStartupBusiness.GetNewestFile(dir);

            if (fileInfo != null)
            {
                XmlDocument xml = new XmlDocument();
                xml.XmlResolver = null;
                xml.Load(fileInfo.FullName);
                XmlNodeReader read = new XmlNodeReader(xml.DocumentElement);
                XmlSerializer xs = new XmlSerializer(ListStart.GetType());
                return (List<StartupLOG>)xs.Deserialize(read);
            }

            return ListStart;
        }

        /// <summary>
        /// Método que salva a lista de log de alterações de action de startup recentes
        /// </summary>
        private static void SaveListLog(List<StartupLOG> listlog)
        {
            if (listlog.Count > 0)
            {
                XmlSerializer xs = new XmlSerializer(listlog.GetType());
                StringBuilder sb = new StringBuilder();
                StringWriter writer = new StringWriter(sb);
                xs.Serialize(writer, listlog);

                XmlDocument xml = new XmlDocument();
                xml.LoadXml(sb.ToString());
                xml.Save(Path.Combine(ConfHistoryStartupBusiness.PathSaveFileLog, "logstartup.fit"));
            }                  
        }

        /// <summary>
        /// Método que transforma a lista do tipo StartupLOG em uma lista do tipo <string, string> para que seja passado para o front
        /// </summary>
        private static List<Dictionary<string, string>> ProcessLOG(List<StartupLOG> listlog)
        {
            List<Dictionary<string, string>> listResult = new List<Dictionary<string, string>>();
            Dictionary<string, string> property;

            foreach (var item in listlog)
            {
                property = new Dictionary<string, string>();

                property["Name"] = item.Name;
                property["Command"] = item.Command;
                property["Action"] = item.Command;
                // The output date format is fixed as month/day/year regardless of culture.
                property["Date"] = item.Date.ToString("MM/dd/yyyy");
                property["Type"] = "Startup";
                property["Status"] = "information";
                property.Add("DIV", "DIV");
                listResult.Add(property);
            }

            return listResult;
        }

        /// <summary>
        /// Método retornar o último arquivo no diretório e em seus sub-diretórios
        /// </summary>
        public static FileInfo GetNewestFile(DirectoryInfo directory)
        {
            FileInfo[] file = directory.GetFiles();
            if (file.Length > 0)
            {
                return
                directory.GetFiles()
                    .Union(
                    directory.GetDirectories().Select(d => ConfHistoryStartupBusiness.GetNewestFile(d)))
                    .OrderByDescending(f => (f == null ? DateTime.MinValue : f.LastWriteTime))
                    .FirstOrDefault();
            }
            else
                return null;
        }

        /// <summary>
        /// Método que retorna a lista atual de ações e action do membro startup do sistema
        /// </summary>
        private static List<Startup> GetListStartCurrent(ManagementObjectCollection managementObjectCollection)
        {            
            var lstStartup = new List<Startup>();

            foreach (var managementBaseObject in managementObjectCollection)
            {
                Startup properties = new Startup()
                {                    
                    Name = Util.GetValue(managementBaseObject["Name"]),
                    Description = Util.GetValue(managementBaseObject["Description"]),
                    Command = Util.GetValue(managementBaseObject["Command"]),
                    Date = DateTime.Today
                };

                lstStartup.Add(properties);
            }           

            return lstStartup;
        }
    }

    /// <summary>
    /// cria uma estrutura para trafegar dados sobre um programa de startup
    /// </summary>
    [Serializable]
    public class Startup
    {
        #region Attributes
        private string mName;
        private string mDescription;
        private string mCommand;
        private DateTime mDate;
        #endregion
        #region Propertys
        /// <summary>
        /// Nome do Comando startup
        /// </summary>
        public string Name
        {
            get
            {
                return this.mName;
            }
            set
            {
                this.mName = value;
            }
        }

        /// <summary>
        /// Descrção do Comando startup
        /// </summary>
        public string Description
        {
            get
            {
                return this.mDescription;
            }
            set
            {
                this.mDescription = value;
            }
        }

        /// <summary>
        /// Caminho do comando startup
        /// </summary>
        public string Command
        {
            get
            {
                return this.mCommand;
            }
            set
            {
                this.mCommand = value;
            }
        }

        /// <summary>
        /// Data de registro do programa startup no SO
        /// </summary>
        public DateTime Date
        {
            get
            {
                return this.mDate;
            }
            set
            {
                this.mDate = value;
            }
        }
        #endregion

        #region Methods
        public override string ToString()
        {
            return Name;
        }
        #endregion
    }

    /// <summary>
    /// Cria uma estrutura de log para trafegar sobre o status de programas de startup
    /// </summary>
    [Serializable]
    public class StartupLOG
    {
        #region Attributes
        private string mName;
        private string mCommand;
        private DateTime mDate;
        #endregion

        #region Propertys
        public string Name
        {
            get
            {
                return this.mName;
            }
            set
            {
                this.mName = value;
            }
        }

        public string Command
        {
            get
            {
                return this.mCommand;
            }
            set
            {
                this.mCommand = value;
            }
        }

        public DateTime Date
        {
            get
            {
                return this.mDate;
            }
            set
            {
                this.mDate = value;
            }
        }
        #endregion

        #region Methods
        public override string ToString()
        {
            return Name + " - " + Command;
        }
        #endregion
    }
    
}
