/*
 * Lists installed printers from WMI's Win32_Printer, leaving out any printer whose caption is
 * exactly Fax. Each printer becomes a dictionary holding its name, driver model, device path and
 * default flag.
 */
using System;
using System.Collections.Generic;
using System.Management;
namespace Business.SystemInfo
{
	public class Printers
	{
		public static List<Dictionary<string,string>> GetPrinters(){
			String query="SELECT * FROM Win32_Printer WHERE Caption <> 'Fax'";
			ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2",query);
			ManagementObjectCollection collection = searcher.Get();

			List<Dictionary<string,string>> list=new List<Dictionary<string, string>>();
			Dictionary<string, string> attr;
			foreach (ManagementObject queryObj in collection)
			{
				attr=new Dictionary<string, string>();
				attr["Name"]=Util.GetValue(queryObj["Caption"]);
				attr["Model"]=Util.GetValue(queryObj["DriverName"]);
				attr["Path"]=Util.GetValue(queryObj["DeviceID"]);
				// IsDefault holds the Default property in the form Util.GetValue converts it to,
				// not as a bool.
				attr["IsDefault"]=Util.GetValue(queryObj["Default"]);
				attr["DIV"]="DIV";
				list.Add(attr);
			}
			return list;
		}
	}
}
