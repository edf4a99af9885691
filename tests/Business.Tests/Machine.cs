using System;
using System.IO;
using System.Xml.Linq;
using Microsoft.Win32;

namespace Business.Tests
{
    /// <summary>
    /// A stand-in Windows machine in a temporary folder: wmi.xml rows, HKLM keys and files. It is
    /// also the working folder (where C:\... paths land), APPDATA and local application data.
    /// </summary>
    public sealed class Machine : IDisposable
    {
        // Mono reads MONO_REGISTRY_PATH once per process, so every test shares one store, emptied
        // by each new machine.
        static readonly string registry = Path.Combine(Path.GetTempPath(), "business-tests-registry-" + Guid.NewGuid().ToString("N"));

        static Machine()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
        }

        readonly XElement wmi = new XElement("wmi");
        readonly string previousDirectory = Environment.CurrentDirectory;

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "business-tests-" + Guid.NewGuid().ToString("N"));

        public Machine()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("WINDOWS_MACHINE", Folder);
            Environment.SetEnvironmentVariable("APPDATA", Folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Folder, "local"));
            Environment.CurrentDirectory = Folder;
            foreach (string name in Registry.LocalMachine.GetSubKeyNames())
                Registry.LocalMachine.DeleteSubKeyTree(name);
        }

        /// <summary>Adds or replaces a class of wmi.xml, each instance given as its XML, e.g. "&lt;instance Name='x'/&gt;".</summary>
        public Machine Wmi(string nameSpace, string className, params string[] instances)
        {
            XElement ns = null;
            foreach (XElement element in wmi.Elements("namespace"))
                if ((string)element.Attribute("name") == nameSpace)
                    ns = element;
            if (ns == null)
                wmi.Add(ns = new XElement("namespace", new XAttribute("name", nameSpace)));
            foreach (XElement old in ns.Elements("class"))
                if ((string)old.Attribute("name") == className)
                    old.Remove();
            XElement cls = new XElement("class", new XAttribute("name", className));
            foreach (string instance in instances)
                cls.Add(XElement.Parse(instance));
            ns.Add(cls);
            wmi.Save(Path.Combine(Folder, "wmi.xml"));
            return this;
        }

        public Machine Cimv2(string className, params string[] instances)
        {
            return Wmi(@"root\CIMV2", className, instances);
        }

        /// <summary>Sets a value under HKEY_LOCAL_MACHINE.</summary>
        public Machine Reg(string key, string name, object value)
        {
            using (RegistryKey created = Registry.LocalMachine.CreateSubKey(key))
                created.SetValue(name, value);
            return this;
        }

        /// <summary>Writes a file of the machine, relative to its folder.</summary>
        public Machine File(string name, string text)
        {
            string path = Path.Combine(Folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, text);
            return this;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = previousDirectory;
            Directory.Delete(Folder, true);
        }
    }
}
