// Stand-in for the File History helper (fhsetup.exe, fhsetup64.exe) that BackupBusiness.RunFH
// starts: it prints the lines of the filehistory file of the machine named by WINDOWS_MACHINE,
// and nothing when the machine has none.
using System;
using System.IO;

namespace FileHistory
{
    public static class Program
    {
        public static void Main()
        {
            string folder = Environment.GetEnvironmentVariable("WINDOWS_MACHINE");
            string file = folder == null ? null : Path.Combine(folder, "filehistory");
            if (file != null && File.Exists(file))
                Console.Write(File.ReadAllText(file));
        }
    }
}
