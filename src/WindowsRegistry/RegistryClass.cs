using Microsoft.Win32;

namespace WindowsRegistry
{
    public static class RegistryClass
    {
        /// <summary>
        /// The HKEY_LOCAL_MACHINE subkey, opened read-only, or null when it does not exist.
        /// </summary>
        public static RegistryKey GetRegistry(string path)
        {
            return Registry.LocalMachine.OpenSubKey(path, false);
        }
    }
}
