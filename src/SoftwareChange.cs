/*
 * Holds one installed-program entry, built from the PowerShell registry query through the explicit
 * PSObject conversion. Its Equals and GetHashCode decide which entries the software diff treats as
 * added or removed. XmlSerializer writes lists of it to disk as the snapshot for the next
 * comparison, which is why it keeps public read-write string properties.
 */
using System;
using System.Management;
using System.Management.Automation;

namespace Business
{
    /// <summary>
    /// Class que representa um software instalado no computador
    /// </summary>
    [Serializable]
    public class SoftwareChange
    {
        private string _Name;
        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        private string _Description;
        public string Description
        {
            get { return _Description; }
            set { _Description = value; }
        }

        private string _Caption;
        public string Caption
        {
            get { return _Caption; }
            set { _Caption = value; }
        }

        private string _IdentifyingNumber;
        public string IdentifyingNumber
        {
            get { return _IdentifyingNumber; }
            set { _IdentifyingNumber = value; }
        }

        private string _InstallDate;
        public string InstallDate
        {
            get { return _InstallDate; }
            set { _InstallDate = value; }
        }

        private string _Version;
        public string Version
        {
            get { return _Version; }
            set { _Version = value; }
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Only IdentifyingNumber and Version are compared. Name, Description, Caption and
        /// InstallDate don't affect equality, so a version change under the same key shows up in
        /// the diff once as the new entry and once as the old one.
        /// </summary>
        public override bool Equals(object obj)
        {
            bool returnbool = false;
            // Null or a non-SoftwareChange argument yields false.
            if (obj != null && obj is SoftwareChange)
                returnbool = IdentifyingNumber == (obj as SoftwareChange).IdentifyingNumber && Version == (obj as SoftwareChange).Version;

            return returnbool;
        }

        /// <summary>
        /// Hashes the registry key name and version, the fields that Equals compares.
        /// </summary>
        public override int GetHashCode()
        {
            // Hashes the same two fields Equals compares, so equal objects give equal hashes,
            // which Union in the diff relies on.
            return (IdentifyingNumber + "|" + Version).GetHashCode();
        }

        /// <summary>
        /// Faz o mapeamento do objeto PSObject que esta no Powershell para o objeto fara manipular no c#
        /// </summary>
        /// <param name="powershellObject">ojbeto PSObject para ser transformado</param>
        public static explicit operator SoftwareChange(PSObject powershellObject)
        {
            SoftwareChange temp = new SoftwareChange();

            // Properties not named in the switch are skipped, and any of the four that is missing
            // leaves its field null.
            foreach (PSPropertyInfo item in powershellObject.Properties)
            {
                switch (item.Name)
                {
                    // The display name fills all three text fields, so they stay identical for
                    // entries built here.
                    case "DisplayName":
                        temp.Caption = (string)item.Value;
                        temp.Description = (string)item.Value;
                        temp.Name = (string)item.Value;
                        break;

                    // This is the uninstall subkey name, and it becomes the identity used by
                    // Equals.
                    case "PSChildName":
                        temp.IdentifyingNumber = (string)item.Value;
                        break;

                    case "InstallDate":
                        String stringInstallDate = (string)item.Value;
                        if (!string.IsNullOrEmpty(stringInstallDate))
                        {
                            // Only eight-character values are converted, for example yyyyMMdd into
                            // dd/MM/yyyy. Other lengths leave InstallDate null, and eight
                            // characters that aren't a valid date make ParseExact throw.
                            if (stringInstallDate.Length == 8) //Caso tenha o formato certo
                            {
                                DateTime dateInstall = DateTime.ParseExact(stringInstallDate, "yyyyMMdd", new System.Globalization.CultureInfo("en-US"));
                                temp.InstallDate = dateInstall.ToString("dd/MM/yyyy");
                            }
                        }
                        break;

                    case "DisplayVersion":
                        temp.Version = (string)item.Value;
                        break;
                }
            }

            return temp;
        }
    }
}
