/*
 * Lists startup commands from WMI's Win32_StartupCommand as dictionaries of caption, command and
 * description, and drops repeated rows.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Linq;
namespace Business.SystemInfo
{
	public class StartupPrograms
	{
		public static List<Dictionary<string,string>> GetStartupPrograms(){
			List<Dictionary<string,string>> list = new List<Dictionary<string, string>>();
			Dictionary<string, string> properties;
			String query = "SELECT * FROM Win32_StartupCommand ";
			ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2",query);
			ManagementObjectCollection collection = searcher.Get();
			foreach (ManagementObject queryObj in collection)
			{
				properties=new Dictionary<string, string>();
				properties["Caption"]=Util.GetValue(queryObj["Caption"]);
				properties["Command"]=Util.GetValue(queryObj["Command"]);
				properties["Description"]=Util.GetValue(queryObj["Description"]);
				properties["DIV"]="DIV";
				// The row is added only if no earlier entry has the same Caption, Command and
				// Description, and string == compares values. For example, two rows with the
				// caption X and the same command and description give one entry, and the first one
				// is kept. Each check scans the whole list.
				if(list.Where(x => x["Caption"]==properties["Caption"] 
				     && x["Command"]==properties["Command"] 
				     && x["Description"]==properties["Description"]).ToList().Count==0){
					list.Add(properties);
				}
			}

			return list;
		}
	}
}
