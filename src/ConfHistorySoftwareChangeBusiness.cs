using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Business.Powershell;

namespace Business
{
    /// <summary>
    /// Classe para obter o registro de alteraçoes do software 
    /// </summary>
    public class ConfHistorySoftwareChangeBusiness
    {
        /// <summary>
        /// Obtém a pasta onde ficara salvo os dados consultados para a comparação
        /// </summary>
        public static string PathSaveFileData
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LSC/SoftwareChange/data");
            }
        }

        /// <summary>
        /// Obtém a pasta onde ficara salvo o log de alteraçoes
        /// </summary>
        public static string PathSaveFileLog
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LSC/SoftwareChange/log");
            }
        }

        /// <summary>
        /// Retorna uma lista de dicionarios para aprensetar na pagina htmal para relatorio daquele dia selecionado no calendario
        /// </summary>
        /// <param name="day">Dia selecionado no calendario</param>
        /// <param name="month">Mes selecionado no calendario</param>
        /// <param name="year">Ano selecionado no calendario</param>
        /// <returns></returns>
        public static List<Dictionary<string, string>> GetProgramSoftwareChangeDataByDay(string day, string month, string year)
        {
            //Guarda a lista de opçoes de alteraçoes do software
            List<System.Collections.Generic.Dictionary<string, string>> ReturnChangeList = new List<System.Collections.Generic.Dictionary<string, string>>();

            //Dia a from onde começa a fazer busca por novas atualizaçoes
            DateTime fromDay = new DateTime(int.Parse(year), int.Parse(month), int.Parse(day));
            //Dia final da busca por novas atualizaçoes
            DateTime untilDay = fromDay.AddDays(1);

            // Range is half-open: for day 15 of month 3 the filter keeps entries with Date from
            // the 15th at 00:00 up to, but not including, the 16th at 00:00.
            ReturnChangeList = GetProgramSoftwareChangeData(fromDay, untilDay);

            return ReturnChangeList;
        }

        /// <summary>
        /// Retorna uma lista de dicionarios para aprensetar na pagina htmal para relatorio daquele mes selecionado no calendario
        /// </summary>
        /// <param name="month">Mes selecionado no calendario</param>
        /// <param name="year">Ano selecionado no calendario</param>
        public static List<Dictionary<string, string>> GetProgramSoftwareChangeDataByMonth(string month, string year)
        {
            //Guarda a lista de opçoes de alteraçoes do software
            List<System.Collections.Generic.Dictionary<string, string>> ReturnChangeList = new List<System.Collections.Generic.Dictionary<string, string>>();

            //Dia a from onde começa a fazer busca por novas atualizaçoes
            DateTime fromDay = new DateTime(int.Parse(year), int.Parse(month), 1);
            //Dia final da busca por novas atualizaçoes
            DateTime untilDay = fromDay.AddMonths(1);

            // AddMonths(1) from the first of the month gives the first of the next month, so
            // December rolls over into January of the next year.
            ReturnChangeList = GetProgramSoftwareChangeData(fromDay, untilDay);

            return ReturnChangeList;
        }

        /// <summary>
        /// Parameterless overload passes DateTime.MinValue for both bounds, which the private
        /// overload treats as the signal to rescan installed software and return the whole log
        /// unfiltered.
        /// </summary>
        public static List<System.Collections.Generic.Dictionary<string, string>> GetProgramSoftwareChangeData()
        {
            List<System.Collections.Generic.Dictionary<string, string>> ReturnChangeList = new List<System.Collections.Generic.Dictionary<string, string>>();

            ReturnChangeList = GetProgramSoftwareChangeData(DateTime.MinValue, DateTime.MinValue);

            return ReturnChangeList;
        }

        /// <summary>
        /// Retorna um dicionario de acordo com o intervalo de datas passadas
        /// </summary>
        /// <param name="dataParamI">parametro de entrada da data inicial</param>
        /// <param name="dataParamF">parametro de entrada da data final</param>
        /// <returns></returns>
        private static List<Dictionary<string, string>> GetProgramSoftwareChangeData(DateTime dataParamI, DateTime dataParamF)
        {
            bool forcedData = false;
            // Only both bounds equal to MinValue trigger a rescan; the day and month overloads
            // always pass real dates, so they only read the saved log.
            if (dataParamI == DateTime.MinValue && dataParamF == DateTime.MinValue)
                forcedData = true;

            return CompareListSoftwareChange(dataParamI, dataParamF, forcedData);
        }

        /// <summary>
        /// Faz a chamada para a obtenção do software atualmente instalado, e seus dados no ultimo metodo chamado, para comparação e gravação do log caso detecte  modificações
        /// </summary>
        /// <param name="dataParamI"></param>
        /// <param name="dataParamF"></param>
        /// <param name="forcedData">Indica se o software instalado deve ser consultado e comparado</param>
        /// <returns></returns>
        private static List<Dictionary<string, string>> CompareListSoftwareChange(DateTime dataParamI, DateTime dataParamF, bool forcedData)
        {
            List<SoftwareChange> lstCurrentSoftwareChange = new List<SoftwareChange>();
            List<SoftwareChange> lstLastSoftwareChange = new List<SoftwareChange>();
            List<SoftwareChange> DifferencesList = new List<SoftwareChange>();

            // When not forced, all three lists stay empty, so GetProgramSoftwareChange adds
            // nothing and only returns the saved log re-sorted.
            if (forcedData) //Se nao for forçado o processamento os dados serao obtidos da lista salva de comparaçao
            {

                //Obtem a lista corrente de software atualmente instalado via powershell, pois o wmi é muito lento para obter esta informação
                lstCurrentSoftwareChange = GetCurrentSoftware();

                //Obtem a lista de software de antes, guardado em um arquivo xml
                lstLastSoftwareChange = GetListStartLast().ToList(); //Obtem os dados do arquivo xml que estão serializados
                //Compara a diferenca encontrada entre os softwares
                DifferencesList = DiffSoftware(lstCurrentSoftwareChange, lstLastSoftwareChange);

                //salva a lista atual com as diferenças encontradas
                SaveNewList(lstCurrentSoftwareChange, lstLastSoftwareChange, DifferencesList);
            }


            //Monta a lista de log
            List<SoftwareChangeLOG> lstProgramSoftwareChange = GetProgramSoftwareChange(lstCurrentSoftwareChange, lstLastSoftwareChange, DifferencesList);
            
            //Salva o log no arquivo XML
            SaveListLog(lstProgramSoftwareChange);

            // Filtering happens after SaveListLog, so the file on disk always keeps the full
            // history regardless of the requested range.
            if (!forcedData) //Caso nao seja os dados forçado, deve realizar o filtro por data da lista obtida.
                lstProgramSoftwareChange = lstProgramSoftwareChange.Where(o => o.Date >= dataParamI && o.Date < dataParamF).ToList();


            return ProcessLOG(lstProgramSoftwareChange);
        }

        /// <summary>
        /// Obtém o software atualmente instalado no computador
        /// </summary>
        /// <returns>Retorna uma lista de softwares instalado, onde cada item é uma instancia do software a classe SoftwareChange</returns>
        private static List<SoftwareChange> GetCurrentSoftware()
        {
            //Texto do script em powershell usado para obter o software instalado
            string script = @"$path32 = ""\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\""
$path64 = ""\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\""
@(
	if (Test-Path ""HKLM:$path64"" ) { Get-ChildItem ""HKLM:$path64""}
	if (Test-Path ""HKLM:$path32"" ) { Get-ChildItem ""HKLM:$path32"" }
	if (Test-Path ""HKCU:$path64"") { Get-ChildItem ""HKCU:$path64""}
	if (Test-Path ""HKCU:$path32"" ) { Get-ChildItem ""HKCU:$path32"" }
) | 
foreach { Get-ItemProperty $_.PSPath } |
where { $_.DisplayName -and !$_.SystemComponent -and !$_.ReleaseType -and !$_.ParentKeyName -and ($_.UninstallString -or $_.NoRemove) } |
select DisplayName, PSChildName, InstallDate, DisplayVersion |
sort -Property DisplayName -Unique";

            // PowerShell reads the Uninstall keys in HKLM and HKCU, keeps only entries that look
            // user-removable, and returns them sorted by name with duplicate names dropped.
            PowershellScript pscript = new PowershellScript(script);

            return pscript.Run(new Converter<System.Management.Automation.PSObject, SoftwareChange>((System.Management.Automation.PSObject pso) => (SoftwareChange)pso));
        }

        /// <summary>
        /// Comparar um software com outro, retornando a diferença.
        /// </summary>
        /// <param name="current">Software instalado atualmente</param>
        /// <param name="previous">Software anteriormente instalado</param>
        /// <returns>Retorna a diferença entre os dois softwares</returns>
        private static List<SoftwareChange> DiffSoftware(List<SoftwareChange> current, List<SoftwareChange> previous)
        {
            // Equals compares IdentifyingNumber and Version, so a version change on the same key
            // puts the new entry in add and the old one in remove.
            IEnumerable<SoftwareChange> add = current.Where(c => !previous.Any(p => p.Equals(c))); //Softwares que estao em current que nao estao em previous
            IEnumerable<SoftwareChange> remove = previous.Where(p => !current.Any(c => c.Equals(p))); //Softwares que estao em previous que nao estao em current

            // Union uses Equals together with GetHashCode, so an entry listed twice is kept once.
            return add.Union(remove).ToList(); //Uni os dados
        }

        /// <summary>
        /// Faça o a comparaçao entre a  lista anterior e a atual de software instalado
        /// </summary>
        /// <param name="lstCurrentSoftwareChange">Lista com as modificações atuais</param>
        /// <param name="lstLastSoftwareChange">Lista com as alterações ocorridas</param>
        /// <param name="DifferencesList"></param>
        /// <returns></returns>
        private static List<SoftwareChangeLOG> GetProgramSoftwareChange(List<SoftwareChange> lstCurrentSoftwareChange, List<SoftwareChange> lstLastSoftwareChange, List<SoftwareChange> DifferencesList)
        {
            List<SoftwareChangeLOG> lstLog = GetListStartLastLOG();

            // An empty previous snapshot (first run) logs nothing, so the initial inventory is not
            // recorded as a flood of additions.
            if (DifferencesList != null && DifferencesList.Count > 0 && lstLastSoftwareChange.Count > 0)
            {
                foreach (SoftwareChange item in DifferencesList)
                {
                    SoftwareChangeLOG log = new SoftwareChangeLOG();

                    log.Name = item.Name;
                    log.IdentifyingNumber = item.IdentifyingNumber;

                    // A name present in both current and previous lists means a changed entry; the
                    // third condition always holds because item itself comes from DifferencesList.
                    if (lstCurrentSoftwareChange.FirstOrDefault(c => c.Name.Equals(item.Name)) != null && lstLastSoftwareChange.FirstOrDefault(c => c.Name.Equals(item.Name)) != null && DifferencesList.FirstOrDefault(c => c.Name.Equals(item.Name)) != null)
                    {
                        //Compara a alteraçao ocorrida
                        SoftwareChange lastObjectSoftwareChange = lstLastSoftwareChange.FirstOrDefault(p => p.Name.Equals(item.Name));
                        SoftwareChange changedObjectSoftwareChange = lstCurrentSoftwareChange.FirstOrDefault(c => c.Name.Equals(item.Name));

                        ComparePropertiesChanged(lastObjectSoftwareChange, changedObjectSoftwareChange, log);
                        log.Date = DateTime.Now;

                        // A version change yields two entries in DifferencesList with the same
                        // name, so the same update can be reached twice; the duplicate check below
                        // decides whether both are kept.
                        log.Command = "Update";
                    }
                    else if (lstCurrentSoftwareChange.FirstOrDefault(c => c.Name.Equals(item.Name)) != null)
                    {
                        log.Command = "Add";
                        log.Date = DateTime.Now;
                    }
                    else if (lstLastSoftwareChange.FirstOrDefault(c => c.Name.Equals(item.Name)) != null)
                    {
                        log.Command = "Remove";
                        log.Date = DateTime.Now;
                    }

                    else
                    {
                        log.Command = "None";
                        log.Date = DateTime.Now;
                    }

                    // Duplicates are matched by key, command and date to the minute, so a rerun
                    // within the same minute does not log the same change twice, while a later run
                    // can.
                    if (!lstLog.Exists(l => l.IdentifyingNumber == log.IdentifyingNumber && l.Command == log.Command && l.Date.ToString("ddMMyyyyHHmm") == log.Date.ToString("ddMMyyyyHHmm")))
                        lstLog.Add(log);
                }
            }

            //Ordena o log por ordem decrescente de data
            return lstLog.OrderByDescending(l => l.Date).ToList(); //adiciona no log de software todas as diferenças encontradas
        }

        /// <summary>
        /// Only the last differing string property is kept in the log, because each mismatch
        /// overwrites the previous one; non-string properties compare as null and never differ.
        /// </summary>
        public static void ComparePropertiesChanged(SoftwareChange originalObject, SoftwareChange changedObject, SoftwareChangeLOG log)
        {
            //Obtém as propriedades do objeto
            foreach (var propertie in originalObject.GetType().GetProperties())
            {
                string lastValue;
                string currentValue;

                //Obtem o valor de alteraçao do referido object inicial
                lastValue = propertie.GetValue(originalObject, null) as string;

                currentValue = propertie.GetValue(changedObject, null) as string;

                if (lastValue != currentValue)
                {
                    log.NamePropertieChanged = propertie.Name;
                    log.NewValue = currentValue;
                    log.OldValue = lastValue;
                }
            }
        }

        /// <summary>
        /// Serializa para um xml as alteraçoes ocorridas na lista atual
        /// </summary>
        /// <param name="lstCurrentSoftwareChange">Lista atual do software instalado</param>
        /// <param name="lstLastSoftwareChange">Lista anterior do software instalado</param>
        /// <param name="listDiff">lista com as diferenças entre a lista atual e a lista anterior</param>
        private static void SaveNewList(List<SoftwareChange> lstCurrentSoftwareChange, List<SoftwareChange> lstLastSoftwareChange, List<SoftwareChange> listDiff)
        {
            // The snapshot file is rewritten only when a difference was found, so an unchanged
            // system leaves the previous file and its timestamp in place.
            if (listDiff.Count > 0) //Caso tenha itens diferentes
            {
                XmlSerializer serializer = new XmlSerializer(lstCurrentSoftwareChange.GetType());
                StringBuilder sb = new StringBuilder();
                StringWriter stringWriter = new StringWriter(sb);
                serializer.Serialize(stringWriter, lstCurrentSoftwareChange);

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(sb.ToString());

                // Data is written under one fixed file name, while GetListStartLast reads
                // whichever file in the folder tree is newest.
                doc.Save(Path.Combine(PathSaveFileData, "dataSoftwareChange.fit"));
            }
        }

        /// <summary>
        /// Cria uma instancia do software que estava instalado anteriormente
        /// </summary>
        /// <returns>Instancia do software instalado anteriormente</returns>
        private static List<SoftwareChange> GetListStartLast()
        {
            List<SoftwareChange> lstLastSoftwareChange = new List<SoftwareChange>();

            //Caso a pasta nao existe ela sera criada
            if (!Directory.Exists(PathSaveFileData))
                Directory.CreateDirectory(PathSaveFileData);

            DirectoryInfo dir = new DirectoryInfo(PathSaveFileData);
            FileInfo content = GetNewestFile(dir);

            //Caso exista itens no arquivo
            if (content != null)
            {
                XmlDocument doc = new XmlDocument();
                // With XmlResolver cleared, external entities and DTD references in the stored
                // file are not resolved when it is loaded.
                doc.XmlResolver = null;
                doc.Load(content.FullName); //carrega o arquivo xml com o texto da ultima alteracao salva

                XmlNodeReader nodereader = new XmlNodeReader(doc.DocumentElement); //Cria um serializer para o xml
                XmlSerializer serializer = new XmlSerializer(lstLastSoftwareChange.GetType()); //obtém o tipode dado que esta serializado na lista

                return (List<SoftwareChange>)serializer.Deserialize(nodereader); //Deserializa para a lista correspondente
            }
            else
                return lstLastSoftwareChange;
        }

        /// <summary>
        /// Cria uma instancia do log de alteraçoes html softwares que estavam instalados
        /// </summary>
        /// <returns>Instancia do log de historico de alteraçoes</returns>
        private static List<SoftwareChangeLOG> GetListStartLastLOG()
        {
            List<SoftwareChangeLOG> lstLog = new List<SoftwareChangeLOG>();

            //Caso a pasta nao existe ela sera criada
            if (!Directory.Exists(PathSaveFileLog))
                Directory.CreateDirectory(PathSaveFileLog);

            DirectoryInfo dir = new DirectoryInfo(PathSaveFileLog);
            FileInfo content = GetNewestFile(dir);

            //Caso exista itens no arquivo xml
            if (content != null)
            {
                XmlDocument doc = new XmlDocument();
                // With XmlResolver cleared, external entities and DTD references in the stored
                // file are not resolved when it is loaded.
                doc.XmlResolver = null;
                doc.Load(content.FullName); //carrega o arquivo xml com o texto da ultima alteracao salva

                XmlNodeReader nodereader = new XmlNodeReader(doc.DocumentElement); //Cria um serializer para o xml
                XmlSerializer serializer = new XmlSerializer(lstLog.GetType()); //obtém o tipode dado que esta serializado na lista

                return (List<SoftwareChangeLOG>)serializer.Deserialize(nodereader); //Deserializa para a lista correspondente
            }
            else
                return lstLog;
        }

        /// <summary>
        /// se houver novo log, salve o mesmo na pasta de log
        /// </summary>
        /// <param name="listlog"></param>
        private static void SaveListLog(List<SoftwareChangeLOG> listlog)
        {
            // An empty log is not written, so an existing log file is never overwritten with an
            // empty list.
            if (listlog.Count > 0)
            {
                XmlSerializer serializer = new XmlSerializer(listlog.GetType());
                StringBuilder sb = new StringBuilder();
                StringWriter stringWriter = new StringWriter(sb);
                serializer.Serialize(stringWriter, listlog);

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(sb.ToString());

                doc.Save(Path.Combine(PathSaveFileLog, "logSoftwareChange.fit"));
            }
        }

        /// <summary>
        /// Cria um dictionary para ser exibido na aba "History" da tela dos softwares.
        /// </summary>
        /// <param name="listlog">Lista com as ultimas alteracoes que foram feitas</param>
        /// <returns>Lista de dictionary com os dados organizados</returns>
        private static List<Dictionary<string, string>> ProcessLOG(List<SoftwareChangeLOG> listlog)
        {
            List<Dictionary<string, string>> returnParamList = new List<Dictionary<string, string>>();
            Dictionary<string, string> tempDict = new Dictionary<string, string>();


            foreach (SoftwareChangeLOG log in listlog)
            {
                tempDict = new Dictionary<string, string>(); // Instancio um novo dictionary em cada entrada

                tempDict["Name"] = log.Name;
                tempDict["Command"] = log.Command;
                // Dates are shown month first, e.g. 07/03/2024 for 3 July; the format string uses
                // the current culture's date separator.
                tempDict["Date"] = log.Date.ToString("MM/dd/yyyy");
                tempDict["Type"] = "Software";
                tempDict["Status"] = "information";
                // Add rather than the indexer is safe only because tempDict is new on every pass;
                // a repeated key would throw.
                tempDict.Add("DIV", "DIV");

                returnParamList.Add(tempDict);
            }

            return returnParamList;

        }

        /// <summary>
        /// Returns null when the top folder holds no files, even if subfolders do; otherwise the
        /// newest file by LastWriteTime across the folder and its subfolders.
        /// </summary>
        public static FileInfo GetNewestFile(DirectoryInfo directory)
        {
            FileInfo[] files = directory.GetFiles();
            if (files.Length > 0)
            {
                // Subfolders without files contribute null, which sorts as MinValue so a real file
                // is always picked first.
                return files.Union(
                    directory.GetDirectories().Select(d => GetNewestFile(d)))
                    .OrderByDescending(f => (f == null ? DateTime.MinValue : f.LastWriteTime))
                    .FirstOrDefault(); ;
            }
            else
                return null;
        }

        /// <summary>
        /// Faz a consulta do software instalado na classe Win32_Product
        /// </summary>
        /// <param name="managementObjectCollection">Lista com os objetos do software instalado no computador</param>
        /// <returns>Obtém uma lista de softwares instalados no computador</returns>
        private static List<SoftwareChange> GetListStartCurrent(ManagementObjectCollection managementObjectCollection)
        {
            List<SoftwareChange> temp = new List<SoftwareChange>();

            //Soft/Software para as pesquisas que apresentam os dados no parametro Name ao inves de Caption
            foreach (ManagementObject queryObj in managementObjectCollection)
            {
                if (!string.IsNullOrEmpty(Util.GetValue(queryObj["Name"])))
                {
                    SoftwareChange soft = new SoftwareChange()
                    {
                        Name = Util.GetValue(queryObj["Name"]),
                        Description = Util.GetValue(queryObj["Description"]),
                        Caption = Util.GetValue(queryObj["Caption"]),
                        IdentifyingNumber = Util.GetValue(queryObj["IdentifyingNumber"]),
                        InstallDate = Util.GetValue(queryObj["InstallDate"]),
                        Version = Util.GetValue(queryObj["Version"])
                    };
                    if (soft.InstallDate != null)
                    {
                        // Converts yyyyMMdd to MM/dd/yyyy, e.g. 20240315 becomes 03/15/2024; a
                        // value too short for the substrings falls back to today's date.
                        try { soft.InstallDate = soft.InstallDate.Substring(4, 2) + "/" + soft.InstallDate.Substring(6) + "/" + soft.InstallDate.Substring(0, 4); }
                        catch { soft.InstallDate = DateTime.Now.ToString("MM/dd/yyyy"); }
                    }
                    temp.Add(soft);
                }
            }

            //os softwares que nao estao com a instancia Win32 podem ser pegos pelo tradicional do register.
            GetInstalledSoftwareDetails(temp, @"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall");
            // Registry entries are added only when their name is not already listed, so entries
            // found earlier take precedence.
            GetInstalledSoftwareDetails(temp, @"Software\Microsoft\Windows\CurrentVersion\Uninstall");

            return temp;
        }

        /// <summary>
        /// Obtém o software instalado em determinada chave do registry
        /// </summary>
        /// <param name="lstSoftwares">Lista de softwares q sera adicionado os dados</param>
        /// <param name="keyPath">Chave no registry para consultar os dados do sofware</param>
        /// <returns>Lista de software instalado</returns>
        private static List<SoftwareChange> GetInstalledSoftwareDetails(List<SoftwareChange> lstSoftwares, string keyPath)
        {
            // StdRegProv is reached through WMI on the local machine by name, under the
            // root\default namespace.
            ManagementScope mScope = new ManagementScope(@"\\" + Environment.MachineName + @"\root\default");
            mScope.Connect();
            ManagementPath mPath = new ManagementPath("StdRegProv");
            ManagementClass mClass = new ManagementClass(mScope, mPath, null);

            object[] objparams = new object[]
             {
                 2147483650,// HKLM hive.
                 @keyPath,
                 null
             };

            // EnumKey fills objparams[2] with the subkey names by reference; the return code
            // itself is not checked.
            uint ret = (uint)mClass.InvokeMethod("EnumKey", objparams);
            try
            {
                if (null != objparams[2])
                {
                    string[] lstKeyName = objparams[2] as string[];
                    if (lstKeyName == null)
                        return lstSoftwares;

                    ManagementBaseObject iParams;

                    iParams = mClass.GetMethodParameters("GetStringValue");
                    iParams["hDefKey"] = 2147483650;
                    string iValueName = "";
                    ManagementBaseObject oReg = null;

                    //Para cada i em lsKeyName obtem o software instalado no registro
                    foreach (string i in lstKeyName)
                    {
                        iValueName = "DisplayName";

                        iParams["sSubKeyName"] = keyPath + @"\" + i;
                        iParams["sValueName"] = iValueName;
                        oReg = mClass.InvokeMethod("GetStringValue", iParams, null);

                        // Subkeys without a DisplayName value are skipped entirely.
                        if (oReg != null && (uint)oReg["ReturnValue"] == 0)
                        {
                            SoftwareChange objSoftwares = new SoftwareChange();
                            try
                            {
                                objSoftwares.Name = oReg["sValue"].ToString();
                                objSoftwares.Caption = oReg["sValue"].ToString();
                            }
                            catch { objSoftwares.Name = string.Empty; objSoftwares.Caption = string.Empty; }

                            iValueName = "DisplayVersion";

                            iParams["sSubKeyName"] = keyPath + @"\" + i;
                            iParams["sValueName"] = iValueName;
                            oReg = mClass.InvokeMethod("GetStringValue", iParams, null);
                            try
                            {
                                if ((uint)oReg["ReturnValue"] == 0)
                                {
                                    objSoftwares.Version = oReg["sValue"].ToString();
                                }
                                else
                                {
                                    objSoftwares.Version = "";
                                }
                            }
                            catch { objSoftwares.Version = string.Empty; }

                            iValueName = "InstallDate";

                            iParams["sSubKeyName"] = keyPath + @"\" + i;
                            iParams["sValueName"] = iValueName;
                            oReg = mClass.InvokeMethod("GetStringValue", iParams, null);
                            try
                            {
                                if ((uint)oReg["ReturnValue"] == 0)
                                    objSoftwares.InstallDate = oReg["sValue"].ToString();
                                else
                                    objSoftwares.InstallDate = DateTime.Now.ToShortDateString();
                            }
                            catch { objSoftwares.InstallDate = DateTime.Now.ToShortDateString(); }

                            //Verifica se já existe na lista principal
                            if (!lstSoftwares.Exists(n => n.Name == objSoftwares.Name))
                            {
                                // The key is built from the display name, e.g. "Foo Bar (x64)"
                                // becomes "Foo_Bar__x64_", because registry entries have no
                                // product code here.
                                objSoftwares.IdentifyingNumber = RemoveSpecialCarac(objSoftwares.Name);
                                lstSoftwares.Add(objSoftwares);
                            }

                        }
                    }
                }
            }
            catch { }

            return lstSoftwares;
        }

        /// <summary>
        /// Remove os caracteres especiais de um texto e os aconstranhos em português.
        /// </summary>
        /// <param name="texto">Texto a ser manipulado.</param>
        /// <returns>texto com os caracteres especiais removido.</returns>
        public static string RemoveSpecialCarac(string texto)
        {
            //String que representa os valores especiais existentes
            string comAcento = "!@#$%¨&*()-?:{}][ÄÅÁÂÀÃäáâàãÉÊËÈéêëèÍÎÏÌíîïìÖÓÔÒÕöóôòõÜÚÛüúûùÇç ";

            //String que representa pelos que serão colocados
            string semAcento = "_________________AAAAAAaaaaaEEEEeeeeIIIIiiiiOOOOOoooooUUUuuuuCc_";

            //Laço que verifica se existe os caracteres de comAcento, se tiver ele substitui pelo e o caractere em semAcento
            for (int i = 0; i < comAcento.Length; i++)
            {
                // The two strings are matched position by position and must stay the same length,
                // or indexing semAcento throws; Trim runs after each replacement.
                texto = texto.Replace(comAcento[i].ToString(), semAcento[i].ToString()).Trim();
            }
            //Retorna a string com a substituições
            return texto;
        }
    }
}
