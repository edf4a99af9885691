/*
 * Chooses the recovery tool path to give the front end from the OS name and machine type that
 * InitialValuesBusiness.InitValues() reports. getRecoveryMediaPath always returns a one-element
 * list whose dictionary holds one path entry plus the "DIV" marker. One branch calls
 * getThinkFamilyRecovery, which scans the logical disks for a volume labelled EVRITRA_RECOVERY and
 * returns the executable path on it, or an empty string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;

namespace Business
{
    /// <summary>
    /// Classe de metodos que gerenciar o processo de recuperação do SO do sistema
    /// </summary>
    public static class RecoveryMediaBusiness
    {
        public const string EVRITRA_RECOVERY = "Evritra_Recovery";
        public const string Q_DRIVE = "\\EvritraQDrive.exe";

        /// <summary>
        /// Caminho da mídia de recuperação conforme o SO e a família da máquina
        /// </summary>
        public static List<Dictionary<string, string>> getRecoveryMediaPath()
        {
            List<Dictionary<string, string>> listResult = new List<Dictionary<string, string>>();
            Dictionary<string, string> property = new Dictionary<string, string>();
            List<Dictionary<string, string>> initialValues = new List<Dictionary<string, string>>();
            Dictionary<string, string> rnrInformation = new Dictionary<string, string>();
            initialValues = InitialValuesBusiness.InitValues();

            // The checks run in order, so the OS name wins: a Windows 8 machine gets
            // "RecoveryDrive.exe" whatever its machine type. Only the first entry of initialValues
            // is read, and a missing key throws KeyNotFoundException.
            if (initialValues[0]["OS"].Contains("Windows 8") || initialValues[0]["OS"].Contains("Win8"))
            {
                property.Add("RecoveryPath", "RecoveryDrive.exe");
                property.Add("DIV", "DIV");
                listResult.Add(property);
                return listResult;
            }
            else if (initialValues[0]["MachineType"].ToUpper() == "THINK" || initialValues[0]["MachineType"].ToUpper() == "THINKPAD")
            {
                // When no recovery volume holds the executable, RecoveryPath is stored as an empty
                // string.
                property.Add("RecoveryPath", getThinkFamilyRecovery());
                property.Add("DIV", "DIV");
                listResult.Add(property);
                return listResult;
            }

            else if (initialValues[0]["MachineTypeExtension"] == "IdeaPad")
            {
                rnrInformation = BackupBusiness.GetRnRInformation();
                // GetRnRInformation must return a dictionary with a "oneKeyPath" key, or the
                // indexer throws.
                property.Add("RecoveryPath", rnrInformation["oneKeyPath"]);
                property.Add("DIV", "DIV");
                listResult.Add(property);
                return listResult;
            }
            else 
            {
                rnrInformation = BackupBusiness.GetRnRInformation();
                // This fallback stores the key "ThinkFamilyRecovery" with an empty value instead
                // of "RecoveryPath".
                property.Add("ThinkFamilyRecovery", "");
                property.Add("DIV", "DIV");
                listResult.Add(property);
                return listResult;
            }
        }

        /// <summary>
        /// Member of Think Family recovery 
        /// </summary>
        /// <returns>Think family recovery path</returns>
        public static string getThinkFamilyRecovery()
        {
            List<Dictionary<string, string>> resultConfig = new List<Dictionary<string, string>>();

            resultConfig = HardDriveBusiness.GetLogicalDisks();

            foreach (var item in resultConfig)
            {
                // The label comparison is exact and case-sensitive. The first matching volume
                // whose executable exists is returned, and later volumes are not checked.
                if (item["VolumeName"] == EVRITRA_RECOVERY)
                {
                    // Q_DRIVE begins with a backslash, so a Caption such as "D:" becomes
                    // "D:\EvritraQDrive.exe".
                    if (System.IO.File.Exists(item["Caption"] + Q_DRIVE))
                    {
                        return item["Caption"] + Q_DRIVE;
                    }                    
                }                
            }
            // Reached when no volume has the label or none of the labelled volumes holds the file.
            return "";
        }
    }
}
