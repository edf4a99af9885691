/*
 * Writes an initial status file that lists nine check screens under an items root, each as an item
 * element with an id, a label and the status None. It saves the file as lscStatus.xml in the
 * LSC\Local Store folder beneath the APPDATA path. The document and the items element are held in
 * static fields, so CreateSimpleTapXML must create both before CreateNode is called.
 */
using System;
using System.Xml;
using System.IO;

namespace Business
{
	public static class SimpleTapBusiness
	{
		static string APPDATA_LSC = "\\LSC\\Local Store\\";
		
		static string LSC_STATUS_FILE = "lscStatus.xml";
		
		static XmlDocument xmlDocument;
		
		static XmlElement itemElement;

		public static void CreateSimpleTapXML()
		{
			// The document is replaced on every call, so the saved file is rebuilt from a fresh
			// set of items.
			xmlDocument = new XmlDocument();
			//Create the xml declaration tag
			XmlDeclaration xmldecl = xmlDocument.CreateXmlDeclaration("1.0", "utf-8", String.Empty);

			//Get the document root
			XmlElement docRoot = xmlDocument.DocumentElement;

			//Insert the new node before the root node
			xmlDocument.InsertBefore(xmldecl, docRoot);

			itemElement=xmlDocument.CreateElement("items");

			CreateNode("hardDriveScreen", "Storage devices", "None");

			CreateNode("memoryScreen", "Memory", "None");

			CreateNode("backupScreen", "Backup", "None");

			CreateNode("latestUpdatesScreen", "Software updates", "None");

			CreateNode("virusScreen", "Virus protection", "None");

			CreateNode("firewallScreen", "Firewall", "None");

			CreateNode("hardwareCheckScreen", "Hardware scan", "None");

			CreateNode("deviceManagerScreen", "Device manager", "None");

			CreateNode("warrantyScreen", "Warranty", "None");

			DirectoryInfo dirLSC = new DirectoryInfo(Environment.GetEnvironmentVariable("APPDATA")+APPDATA_LSC);

			// Save needs the folder to exist, so the folder is created first.
			if(!dirLSC.Exists)
				dirLSC.Create();

			xmlDocument.Save(Environment.GetEnvironmentVariable("APPDATA")+APPDATA_LSC+LSC_STATUS_FILE);
		}

		private static void CreateNode(string id, string label, string status)
		{
			
			XmlElement item=xmlDocument.CreateElement("item");

			item.SetAttribute("id",id);

			item.SetAttribute("label",label);

			item.SetAttribute("status",status);
			
			itemElement.AppendChild(item);

			xmlDocument.AppendChild(itemElement);
		}

	}

}
