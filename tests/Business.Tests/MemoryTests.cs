/*
 * Tests MemoryPerformanceBusiness and SystemInfo.Memory against a Machine whose Diagnosis-Pla
 * event log file is built from XML events and whose WMI memory classes hold given values. The
 * alert tests start each log with a collector start for process 7. They then add memory alert
 * events placed at fixed offsets from yesterday, so the expected rows depend only on those
 * offsets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Business.Tests
{
    public class MemoryTests
    {
        /// <summary>An event of the stand-in event log, its time given in local time.</summary>
        internal static string Event(int id, DateTime local, int processId, string userData = "")
        {
            // The local time is converted to UTC and written with a Z suffix, so a reader
            // converting back to local time gets the time passed in.
            return "<Event><System><EventID>" + id + "</EventID><TimeCreated SystemTime='" + local.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ") +
                "'/><Execution ProcessID='" + processId + "' ThreadID='1'/></System>" + userData + "</Event>";
        }

        static string Start(string name, int processId)
        {
            // Event 1003 at midnight yesterday names the collector set started by the given
            // process.
            return Event(1003, DateTime.Today.AddDays(-1), processId, "<UserData><DataCollectorSetStart><Name>" + name + "</Name></DataCollectorSetStart></UserData>");
        }

        /// <summary>A machine whose Diagnosis-Pla log holds the start of the memory collector (process 7) and these events.</summary>
        static Machine Pla(IEnumerable<string> events)
        {
            return new Machine().File("events/Microsoft-Windows-Diagnosis-Pla%4Operational.xml", "<Events>" + Start("LSC Memory", 7) + string.Join("", events) + "</Events>");
        }

        /// <summary>Memory alerts of process 7, 10 seconds apart, from yesterday 10:00 plus start seconds.</summary>
        static IEnumerable<string> Alerts(int start, int count)
        {
            // Event i falls at yesterday 10:00 plus start + 10·i seconds; Alerts(0, 14) spans
            // 10:00:00 to 10:02:10, and Alerts(3600, 1) falls at 11:00:00.
            return Enumerable.Range(0, count).Select(i => Event(2031, DateTime.Today.AddDays(-1).AddHours(10).AddSeconds(start + 10 * i), 7));
        }

        [Fact]
        public void GetEventAlertsMemoryKeepsYesterdaysAlertsOfTheMemoryCollector()
        {
            DateTime yesterday = DateTime.Today.AddDays(-1);
            // Of these, only the 23:00 alert of process 7 should survive: process 8 ran the
            // "Other" collector, the third alert is at 23:00 the day before yesterday, and the
            // last is just after midnight today.
            using (Pla(new[] { Start("Other", 8), Event(2031, yesterday.AddHours(23), 7), Event(2031, yesterday.AddHours(23), 8), Event(2031, yesterday.AddHours(-1), 7), Event(2031, DateTime.Today.AddMinutes(1), 7) }))
            {
                Assert.Equal("7", MemoryPerformanceBusiness.GetEventAlertsMemory().Single()["ProcessId"]);
            }
        }

        [Fact]
        public void GetAlertsMemoryRaisesBothAlertsOnAThreeMinuteRun()
        {
            using (Pla(Alerts(0, 14).Concat(Alerts(3600, 1))))
            {
                var row = MemoryPerformanceBusiness.GetAlertsMemory().Single();
                Assert.Equal("true", row["AlertMemory5x"]);
                Assert.Equal("true", row["AlertMemoryInterval"]);
            }
            using (Pla(Alerts(0, 14)))
            {
                Assert.Equal("true", MemoryPerformanceBusiness.GetAlertsMemory().Single()["AlertMemoryInterval"]);
            }
        }

        [Fact]
        public void GetAlertsMemoryDoesNotJoinRunsSplitByAGap()
        {
            // Two runs of seven alerts, 10:00:00–10:01:00 and 10:10:00–10:11:00, are nine minutes
            // apart, which is expected to keep the interval alert off.
            using (Pla(Alerts(0, 7).Concat(Alerts(600, 7)).Concat(Alerts(3600, 1))))
            {
                Assert.Equal("false", MemoryPerformanceBusiness.GetAlertsMemory().Single()["AlertMemoryInterval"]);
            }
        }

        [Fact]
        public void GetAlertsMemoryWithoutTheLogGivesAnError()
        {
            using (new Machine())
            {
                Assert.True(MemoryPerformanceBusiness.GetAlertsMemory().Single().ContainsKey("ERRO"));
            }
        }

        [Fact]
        public void GetMaxMemoryGivesBytes()
        {
            using (new Machine().Cimv2("Win32_PhysicalMemoryArray", "<instance MaxCapacity='16777216'/>"))
            {
                // MaxCapacity is taken as kilobytes: 16777216 × 1024 = 17179869184 bytes.
                Assert.Equal("17179869184", MemoryPerformanceBusiness.GetMaxMemory().Single()["MaxCapacity"]);
            }
        }

        [Fact]
        public void GetMemoryGivesEachModuleWithTotalsAndPageFile()
        {
            string module = "<instance Capacity='4294967296' FormFactor='12' MemoryType='21'/>";
            using (new Machine().Cimv2("Win32_PhysicalMemoryArray", "<instance MaxCapacity='16777216'/>").Cimv2("Win32_PhysicalMemory", module, module)
                .Cimv2("Win32_PageFileUsage", "<instance Caption='C:\\pagefile.sys' AllocatedBaseSize='2048' PeakUsage='512'/>"))
            {
                var rows = SystemInfo.Memory.GetMemory();
                Assert.Equal(2, rows.Count);
                Assert.Equal("4096 MB SODIMM - DDR 2", rows[1]["Name"]);
                // Totals: two 4294967296-byte modules make 8.00 GB, and 16777216 KB of maximum
                // capacity makes 16.00 GB.
                Assert.Equal("8.00 GB", rows[1]["TotalPhysicalMemory"]);
                Assert.Equal("16.00 GB", rows[1]["MaximumSupportedMemory"]);
                Assert.Equal("2.50 GB", rows[1]["RecommendedTotalSize"]);
            }
        }
    }
}
