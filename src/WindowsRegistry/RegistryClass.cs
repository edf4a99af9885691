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
            // The name is folded as .NET folds it (no repeated or trailing backslash): Mono keeps a
            // key opened under an unfolded name in its cache after the key is deleted.
            return Registry.LocalMachine.OpenSubKey(path.Replace(@"\\", @"\").TrimEnd('\\'), false);
        }
    }
}
