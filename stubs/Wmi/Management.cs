// Stand-in for System.Management (WMI) on Linux: the classes, instances and errors of the machine
// named by WINDOWS_MACHINE are read from its wmi.xml on every query, and StdRegProv is handed on
// to Mono's registry. Only the members that Business calls are here.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Win32;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            // An unknown property name reads as null here. Real WMI throws a ManagementException
            // ("Not found") for it.
            get { object value; return Values.TryGetValue(propertyName, out value) ? value : null; }
            set { Values[propertyName] = value; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
    }

    public class ManagementPath
    {
        public ManagementPath(string path) { Path = path; }

        public string Path { get; private set; }
    }

    public class ManagementScope
    {
        public ManagementScope(string path)
        {
            // "\\host\root\default" names the local machine's namespace "root\default".
            if (path.StartsWith(@"\\"))
                path = path.Substring(path.IndexOf('\\', 2) + 1);
            Path = path;
        }

        public string Path { get; private set; }

        public void Connect()
        {
            WmiMachine.Namespace(Path);
        }
    }

    public class ManagementObjectSearcher
    {
        readonly string scope, query;

        public ManagementObjectSearcher(string query) : this(@"root\cimv2", query) { }

        public ManagementObjectSearcher(string scope, string query)
        {
            this.scope = scope;
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(() => Wql.Run(scope, query));
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly Func<List<ManagementObject>> run;
        List<ManagementObject> objects;

        internal ManagementObjectCollection(Func<List<ManagementObject>> run) { this.run = run; }

        // The query runs when the collection is first counted or enumerated, as WMI's does.
        List<ManagementObject> Objects { get { return objects ?? (objects = run()); } }

        public int Count { get { return Objects.Count; } }

        public ManagementObjectEnumerator GetEnumerator() { return new ManagementObjectEnumerator(Objects); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public void Dispose() { }

        public class ManagementObjectEnumerator : IEnumerator
        {
            readonly List<ManagementObject> objects;
            int position = -1;

            internal ManagementObjectEnumerator(List<ManagementObject> objects) { this.objects = objects; }

            public ManagementBaseObject Current { get { return objects[position]; } }

            object IEnumerator.Current { get { return Current; } }

            public bool MoveNext() { return ++position < objects.Count; }

            public void Reset() { position = -1; }
        }
    }

    public class ManagementClass : ManagementObject
    {
        readonly string scope, className;

        /// <summary>
        /// The whole string is taken as the class name. The real constructor parses a full path
        /// such as a namespace followed by a colon and the class.
        /// </summary>
        public ManagementClass(string path) : this(new ManagementScope(@"root\cimv2"), new ManagementPath(path), null) { }

        public ManagementClass(ManagementScope scope, ManagementPath path, object options)
        {
            this.scope = scope.Path;
            className = path.Path;
        }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(() => WmiMachine.Instances(scope, className));
        }

        /// <summary>
        /// The object returned is empty and takes any property name. The real one holds only the
        /// method's declared in-parameters, and setting any other name throws.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        /// <summary>StdRegProv.EnumKey: args are hDefKey, sSubKeyName and the sNames out slot.</summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            // The class name is not consulted. Every ManagementClass answers as StdRegProv and
            // supports only EnumKey and GetStringValue.
            if (!methodName.Equals("EnumKey", StringComparison.OrdinalIgnoreCase))
                throw new ManagementException("Method not found");
            using (RegistryKey key = OpenKey(args[0], (string)args[1]))
            {
                if (key == null)
                    return 2u;
                args[2] = key.GetSubKeyNames();
                return 0u;
            }
        }

        /// <summary>StdRegProv.GetStringValue: ReturnValue 0 and sValue, or 1 when the value is absent.</summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            if (!methodName.Equals("GetStringValue", StringComparison.OrdinalIgnoreCase))
                throw new ManagementException("Method not found");
            ManagementBaseObject result = new ManagementBaseObject();
            using (RegistryKey key = OpenKey(inParameters["hDefKey"], (string)inParameters["sSubKeyName"]))
            {
                object value = key == null ? null : key.GetValue((string)inParameters["sValueName"]);
                result["ReturnValue"] = value == null ? 1u : 0u;
                result["sValue"] = value == null ? null : value.ToString();
            }
            return result;
        }

        static RegistryKey OpenKey(object hive, string subKey)
        {
            // Any hive other than HKEY_CURRENT_USER (0x80000001) is read from HKEY_LOCAL_MACHINE
            // here. StdRegProv also serves HKEY_CLASSES_ROOT, HKEY_USERS and the other hives.
            RegistryKey root = Convert.ToUInt32(hive) == 0x80000001 ? Registry.CurrentUser : Registry.LocalMachine;
            return root.OpenSubKey(subKey, false);
        }
    }

    /// <summary>The wmi.xml of the stand-in machine.</summary>
    static class WmiMachine
    {
        internal static XmlElement Namespace(string name)
        {
            string folder = Environment.GetEnvironmentVariable("WINDOWS_MACHINE");
            string file = folder == null ? null : System.IO.Path.Combine(folder, "wmi.xml");
            if (file != null && File.Exists(file))
            {
                XmlDocument document = new XmlDocument();
                document.Load(file);
                foreach (XmlElement element in document.DocumentElement.SelectNodes("namespace"))
                    if (element.GetAttribute("name").Equals(name, StringComparison.OrdinalIgnoreCase))
                        return element;
            }
            throw new ManagementException("Invalid namespace");
        }

        internal static List<ManagementObject> Instances(string scope, string className)
        {
            foreach (XmlElement element in Namespace(scope).SelectNodes("class"))
            {
                if (!element.GetAttribute("name").Equals(className, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (element.HasAttribute("error"))
                    throw new ManagementException(element.GetAttribute("error"));
                return element.SelectNodes("instance").Cast<XmlElement>().Select(Read).ToList();
            }
            throw new ManagementException("Invalid class");
        }

        static ManagementObject Read(XmlElement instance)
        {
            ManagementObject result = new ManagementObject();
            foreach (XmlAttribute attribute in instance.Attributes)
                result[attribute.Name] = attribute.Value;
            foreach (XmlElement property in instance.SelectNodes("property"))
                result[property.GetAttribute("name")] = Typed(property);
            return result;
        }

        static object Typed(XmlElement property)
        {
            string text = property.InnerText.Trim();
            switch (property.GetAttribute("type"))
            {
                case "boolean": return bool.Parse(text);
                case "uint16": return ushort.Parse(text, CultureInfo.InvariantCulture);
                case "uint32": return uint.Parse(text, CultureInfo.InvariantCulture);
                case "uint64": return ulong.Parse(text, CultureInfo.InvariantCulture);
                case "sint32": return int.Parse(text, CultureInfo.InvariantCulture);
                case "string[]": return property.SelectNodes("item").Cast<XmlElement>().Select(i => i.InnerText).ToArray();
                case "uint8[]":
                    string hex = new string(text.Where(Uri.IsHexDigit).ToArray());
                    return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
                default: return property.InnerText;
            }
        }
    }
}
