// Stand-in for System.Diagnostics.Eventing.Reader (the Windows event log reader) on Linux: the
// events of a channel are read from $WINDOWS_MACHINE/events/<channel>.xml ("/" written "%4") and
// kept when the query's XPath selects them, timediff(@SystemTime) giving milliseconds from that
// time to now. Only the members that Business calls are here.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType
    {
        LogName = 1,
        FilePath = 2
    }

    /// <summary>
    /// The real EventLogNotFoundException derives from EventLogException. This one derives from
    /// Exception directly, so a catch of EventLogException does not catch it here.
    /// </summary>
    public class EventLogNotFoundException : Exception
    {
        public EventLogNotFoundException(string message) : base(message) { }
    }

    public class EventLogQuery
    {
        /// <summary>
        /// pathType is ignored, so the path is always read as a channel name. The real query opens
        /// a saved log file when given PathType.FilePath.
        /// </summary>
        public EventLogQuery(string path, PathType pathType, string query)
        {
            Path = path;
            Query = query;
        }

        internal string Path { get; private set; }

        internal string Query { get; private set; }
    }

    public class EventRecord
    {
        public int Id { get; internal set; }

        public int? ProcessId { get; internal set; }

        public int? ThreadId { get; internal set; }

        public DateTime? TimeCreated { get; internal set; }
    }

    /// <summary>
    /// The real EventLogReader implements IDisposable. This one does not, so it cannot sit in a
    /// using statement.
    /// </summary>
    public class EventLogReader
    {
        readonly Queue<XmlElement> events;

        public EventLogReader(EventLogQuery eventQuery)
        {
            string file = System.IO.Path.Combine(Environment.GetEnvironmentVariable("WINDOWS_MACHINE") ?? "", "events", eventQuery.Path.Replace("/", "%4") + ".xml");
            if (!File.Exists(file))
                throw new EventLogNotFoundException("The specified channel could not be found.");
            XmlDocument document = new XmlDocument();
            document.Load(file);
            XPathNavigator log = document.DocumentElement.CreateNavigator();
            HashSet<XmlNode> selected = new HashSet<XmlNode>();
            foreach (string select in Selects(eventQuery.Query))
            {
                XPathExpression expression = XPathExpression.Compile(select.Trim());
                expression.SetContext(new TimeDiffContext());
                foreach (XPathNavigator node in log.Select(expression))
                    selected.Add((XmlNode)node.UnderlyingObject);
            }
            events = new Queue<XmlElement>(document.DocumentElement.SelectNodes("Event").Cast<XmlElement>().Where(selected.Contains));
        }

        /// <summary>The next selected event in the log's order, null after the last.</summary>
        public EventRecord ReadEvent()
        {
            if (events.Count == 0)
                return null;
            XmlElement system = (XmlElement)events.Dequeue().SelectSingleNode("System");
            XmlElement execution = (XmlElement)system.SelectSingleNode("Execution");
            XmlElement created = (XmlElement)system.SelectSingleNode("TimeCreated");
            return new EventRecord
            {
                Id = int.Parse(system.SelectSingleNode("EventID").InnerText),
                ProcessId = execution == null ? (int?)null : int.Parse(execution.GetAttribute("ProcessID")),
                ThreadId = execution == null ? (int?)null : int.Parse(execution.GetAttribute("ThreadID")),
                TimeCreated = created == null ? (DateTime?)null : XmlConvert.ToDateTime(created.GetAttribute("SystemTime"), XmlDateTimeSerializationMode.Local)
            };
        }

        /// <summary>The XPaths of a query: "*", one XPath, or the Select elements of a QueryList.</summary>
        static IEnumerable<string> Selects(string query)
        {
            if (!query.TrimStart().StartsWith("<"))
                return new[] { query };
            XmlDocument queryList = new XmlDocument();
            queryList.LoadXml(query);
            return queryList.SelectNodes("//Select").Cast<XmlElement>().Select(s => s.InnerText);
        }

        /// <summary>Resolves the event log's XPath function timediff(node-set).</summary>
        class TimeDiffContext : XsltContext, IXsltContextFunction
        {
            public override IXsltContextFunction ResolveFunction(string prefix, string name, XPathResultType[] argTypes)
            {
                return prefix == "" && name == "timediff" ? this : null;
            }

            public override IXsltContextVariable ResolveVariable(string prefix, string name)
            {
                return null;
            }

            public override bool Whitespace { get { return true; } }

            public override bool PreserveWhitespace(XPathNavigator node) { return true; }

            public override int CompareDocument(string baseUri, string nextbaseUri) { return 0; }

            public int Minargs { get { return 1; } }

            public int Maxargs { get { return 1; } }

            public XPathResultType ReturnType { get { return XPathResultType.Number; } }

            public XPathResultType[] ArgTypes { get { return new[] { XPathResultType.NodeSet }; } }

            /// <summary>Milliseconds from the time given to now; NaN when there is none.</summary>
            public object Invoke(XsltContext xsltContext, object[] args, XPathNavigator docContext)
            {
                XPathNodeIterator times = (XPathNodeIterator)args[0];
                if (!times.MoveNext())
                    return double.NaN;
                return (DateTime.UtcNow - XmlConvert.ToDateTime(times.Current.Value, XmlDateTimeSerializationMode.Utc)).TotalMilliseconds;
            }
        }
    }
}
