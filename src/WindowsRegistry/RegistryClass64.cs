using Microsoft.Win32;

namespace WindowsRegistry
{
    /// <summary>
    /// Reads a value through the 64-bit or the 32-bit view of the registry.
    /// </summary>
    public static class RegistryClass64
    {
        public const RegistryHive HKEY_LOCAL_MACHINE = RegistryHive.LocalMachine;

        public static string GetRegKey64(RegistryHive hive, string key, string valueName)
        {
            return GetRegKey(hive, RegistryView.Registry64, key, valueName);
        }

        public static string GetRegKey32(RegistryHive hive, string key, string valueName)
        {
            return GetRegKey(hive, RegistryView.Registry32, key, valueName);
        }

        /// <summary>
        /// The value as text, "" when the key or the value is missing.
        /// </summary>
        private static string GetRegKey(RegistryHive hive, RegistryView view, string key, string valueName)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
            using (RegistryKey subKey = baseKey.OpenSubKey(key))
            {
                object value = subKey == null ? null : subKey.GetValue(valueName);
                return value == null ? "" : value.ToString();
            }
        }
    }
}
