using System.Collections.Generic;
using System.Globalization;
using TaskScheduler;

namespace TaskSchdlr
{
    /// <summary>
    /// Reads a scheduled task through the Task Scheduler.
    /// </summary>
    public static class Task
    {
        /// <summary>
        /// Enabled (True/False), LastRunTime and NextRunTime of the task, in that order; the times
        /// in en-US MM/dd/yyyy HH:mm:ss.
        /// </summary>
        public static Dictionary<string, string> GetTaskInformation(string folder, string name)
        {
            CultureInfo culture = new CultureInfo("en-US");
            TaskScheduler.TaskScheduler scheduler = new TaskScheduler.TaskScheduler();
            scheduler.Connect();
            IRegisteredTask task = scheduler.GetFolder(folder).GetTask(name);
            Dictionary<string, string> information = new Dictionary<string, string>();
            information.Add("Enabled", task.Enabled.ToString());
            information.Add("LastRunTime", task.LastRunTime.ToString("MM/dd/yyyy HH:mm:ss", culture));
            information.Add("NextRunTime", task.NextRunTime.ToString("MM/dd/yyyy HH:mm:ss", culture));
            return information;
        }
    }
}
