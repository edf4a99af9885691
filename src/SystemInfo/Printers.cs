using System;
using System.Collections.Generic;
using System.Management;
namespace Business.SystemInfo
{
	public class Printers
	{
		public static List<Dictionary<string,string>> GetPrinters(){
			// Drops only the printer whose caption is exactly "Fax"; fax devices with other
			// captions stay in the list.
			String query="SELECT * FROM Win32_Printer WHERE Caption <> 'Fax'";
			ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2",query);
			ManagementObjectCollection collection = searcher.Get();

			List<Dictionary<string,string>> list=new List<Dictionary<string, string>>();
			Dictionary<string, string> atrr;
			foreach (ManagementObject queryObj in collection)
			{
				atrr=new Dictionary<string, string>();
				atrr["Name"]=Util.GetValue(queryObj["Caption"]);
				atrr["Model"]=Util.GetValue(queryObj["DriverName"]);
				// The printer's DeviceID is returned under the key "Path".
				atrr["Path"]=Util.GetValue(queryObj["DeviceID"]);
				atrr["IsDefault"]=Util.GetValue(queryObj["Default"]);
				atrr["DIV"]="DIV";
				list.Add(atrr);
			}
			return list;
		}
	}
}
