// Stand-in for the customer feedback manager that sends usage events: the user and machine ids
// are read from the registry of the machine, and each event is appended to a local log instead of
// being sent. Only the members that ClickData calls are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Evritra.TVT.CustomerFeedback.Manager
{
    public static class CustomerFeedbackManager
    {
        private static readonly string[] Keys =
        {
            @"SOFTWARE\Evritra\Customer Feedback",
            @"SOFTWARE\Wow6432Node\Evritra\Customer Feedback"
        };

        /// <summary>
        /// The UserId value of the customer feedback key, null when it is missing.
        /// </summary>
        public static string UserId
        {
            get { return ReadId("UserId"); }
        }

        /// <summary>
        /// The MachineId value of the customer feedback key, null when it is missing.
        /// </summary>
        public static string MachineId
        {
            get { return ReadId("MachineId"); }
        }

        /// <summary>
        /// Appends the event, one line, to CustomerFeedback/events.log under the local application data.
        /// </summary>
        public static void LogEvent(string suite, Dictionary<string, string> fields)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CustomerFeedback");
            Directory.CreateDirectory(folder);
            string line = suite + "?" + string.Join("&", fields.Select(f => f.Key + "=" + Uri.EscapeDataString(f.Value ?? "")));
            File.AppendAllText(Path.Combine(folder, "events.log"), line + Environment.NewLine);
        }

        /// <summary>
        /// The value from the first key that holds it.
        /// </summary>
        private static string ReadId(string name)
        {
            foreach (string key in Keys)
            {
                using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(key))
                {
                    object value = subKey == null ? null : subKey.GetValue(name);
                    if (value != null)
                    {
                        return value.ToString();
                    }
                }
            }
            return null;
        }
    }
}
