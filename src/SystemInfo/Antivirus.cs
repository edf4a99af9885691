/*
 * Returns antivirus data by forwarding directly to AntiVirusBusiness.GetAntivirusesData.
 */
using System.Collections.Generic;
using System.Management;

namespace Business.SystemInfo
{
    public class Antivirus
    {
        public static List<Dictionary<string, string>> GetAntivirus()
        {
            return AntiVirusBusiness.GetAntivirusesData();
        }
    }
}
