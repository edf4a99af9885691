// Stand-in for the Task Scheduler COM interop (TaskScheduler) on Linux: the scheduled tasks of the
// machine named by WINDOWS_MACHINE are read from its tasks.xml, e.g.
// <tasks><task folder="\Microsoft\Windows\WindowsBackup" name="AutomaticBackup" enabled="true"
// lastRunTime="2026-11-30T22:00:00" nextRunTime="2026-12-14T22:00:00"/></tasks>.
// Only the members that Business calls are here.
using System;
using System.Globalization;
using System.IO;
using System.Xml;

namespace TaskScheduler
{
    public interface IRegisteredTask
    {
        bool Enabled { get; }

        DateTime LastRunTime { get; }

        DateTime NextRunTime { get; }
    }

    public interface ITaskFolder
    {
        IRegisteredTask GetTask(string path);
    }

    public class TaskScheduler
    {
        bool connected;

        public void Connect()
        {
            connected = true;
        }

        /// <summary>
        /// Any path gives a folder here, and a folder missing from tasks.xml shows only when
        /// GetTask throws. The real service already throws FileNotFoundException in GetFolder.
        /// </summary>
        public ITaskFolder GetFolder(string path)
        {
            if (!connected)
                throw new InvalidOperationException("The Task Scheduler service is not connected.");
            return new TaskFolder(path);
        }
    }

    class TaskFolder : ITaskFolder
    {
        readonly string path;

        internal TaskFolder(string path)
        {
            this.path = path.TrimEnd('\\');
        }

        public IRegisteredTask GetTask(string name)
        {
            string folder = Environment.GetEnvironmentVariable("WINDOWS_MACHINE");
            string file = folder == null ? null : Path.Combine(folder, "tasks.xml");
            if (file != null && File.Exists(file))
            {
                XmlDocument document = new XmlDocument();
                document.Load(file);
                foreach (XmlElement task in document.DocumentElement.SelectNodes("task"))
                    if (task.GetAttribute("folder").TrimEnd('\\').Equals(path, StringComparison.OrdinalIgnoreCase)
                        && task.GetAttribute("name").Equals(name, StringComparison.OrdinalIgnoreCase))
                        return new RegisteredTask(task);
            }
            throw new FileNotFoundException("The system cannot find the file specified.");
        }
    }

    class RegisteredTask : IRegisteredTask
    {
        // A time the task has not reached is reported as 12/30/1899, as the Task Scheduler does.
        static readonly DateTime never = new DateTime(1899, 12, 30);

        readonly XmlElement task;

        internal RegisteredTask(XmlElement task)
        {
            this.task = task;
        }

        public bool Enabled { get { return task.GetAttribute("enabled") != "false"; } }

        public DateTime LastRunTime { get { return Time("lastRunTime"); } }

        public DateTime NextRunTime { get { return Time("nextRunTime"); } }

        DateTime Time(string attribute)
        {
            string text = task.GetAttribute(attribute);
            return text == "" ? never : DateTime.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
