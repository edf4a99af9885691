// Stand-in for Windows PowerShell (System.Management.Automation and its Runspaces) on Linux. The
// engine is not rebuilt: a pipeline's Invoke returns the objects of the first <output> in the
// powershell.xml of the machine named by WINDOWS_MACHINE whose match text the script contains,
// and none when no output matches. Only the members that Business calls are here.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Management.Automation.Runspaces;
using System.Xml;

namespace System.Management.Automation
{
    public class PSPropertyInfo
    {
        internal PSPropertyInfo(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public object Value { get; private set; }
    }

    public class PSObject
    {
        readonly Collection<PSPropertyInfo> properties = new Collection<PSPropertyInfo>();

        public Collection<PSPropertyInfo> Properties { get { return properties; } }

        /// <summary>An object of powershell.xml: its property elements, typed as "datetime" or text.</summary>
        internal static PSObject Read(XmlElement element)
        {
            PSObject result = new PSObject();
            foreach (XmlElement property in element.SelectNodes("property"))
            {
                object value = property.InnerText;
                if (property.GetAttribute("type") == "datetime")
                    value = DateTime.Parse(property.InnerText, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                result.properties.Add(new PSPropertyInfo(property.GetAttribute("name"), value));
            }
            return result;
        }
    }
}

namespace System.Management.Automation.Runspaces
{
    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace()
        {
            return new Runspace();
        }
    }

    public class Runspace : IDisposable
    {
        internal Runspace() { }

        /// <summary>
        /// Open and Close do nothing here, so CreatePipeline and Invoke work on a runspace that was
        /// never opened. Real PowerShell refuses to invoke on a runspace that is not open.
        /// </summary>
        public void Open() { }

        public void Close() { }

        public Pipeline CreatePipeline()
        {
            return new Pipeline();
        }

        public void Dispose() { }
    }

    public class CommandCollection
    {
        internal readonly List<string> Scripts = new List<string>();

        public void AddScript(string scriptContents)
        {
            Scripts.Add(scriptContents);
        }
    }

    public class Pipeline : IDisposable
    {
        readonly CommandCollection commands = new CommandCollection();

        internal Pipeline() { }

        public CommandCollection Commands { get { return commands; } }

        /// <summary>
        /// The script is never executed. Only the canned objects are returned, so real PowerShell's
        /// errors and side effects do not occur.
        /// </summary>
        public Collection<PSObject> Invoke()
        {
            Collection<PSObject> results = new Collection<PSObject>();
            string script = string.Join("\n", commands.Scripts);
            string folder = Environment.GetEnvironmentVariable("WINDOWS_MACHINE");
            string file = folder == null ? null : Path.Combine(folder, "powershell.xml");
            if (file == null || !File.Exists(file))
                return results;
            XmlDocument document = new XmlDocument();
            document.Load(file);
            foreach (XmlElement output in document.DocumentElement.SelectNodes("output"))
            {
                if (!script.Contains(output.GetAttribute("match")))
                    continue;
                foreach (XmlElement element in output.SelectNodes("object"))
                    results.Add(PSObject.Read(element));
                break;
            }
            return results;
        }

        public void Dispose() { }
    }
}
