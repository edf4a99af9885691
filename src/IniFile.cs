using System;
using System.IO;

namespace Business
{
    /// <summary>
    /// Reads values from an INI file.
    /// </summary>
    public class IniFile
    {
        private string path;

        public IniFile(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// The value of the key in the section (names compared without case), or "" when the file,
        /// the section or the key is missing.
        /// </summary>
        public string IniReadValue(string section, string key)
        {
            if (!File.Exists(path))
                return "";
            bool inSection = false;
            foreach (string line in File.ReadAllLines(path))
            {
                string text = line.Trim();
                if (text.StartsWith("[") && text.EndsWith("]"))
                    inSection = text.Substring(1, text.Length - 2).Trim().Equals(section, StringComparison.OrdinalIgnoreCase);
                else if (inSection && text.Contains("=") && text.Substring(0, text.IndexOf('=')).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                    return text.Substring(text.IndexOf('=') + 1).Trim();
            }
            return "";
        }
    }
}
