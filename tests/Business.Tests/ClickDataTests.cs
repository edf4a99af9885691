/*
 * Tests ClickData.SaveClickData against a fake Machine: the visitor and machine ids come from the
 * Customer Feedback registry key, the event goes to an events.log under the machine folder, and a
 * failed write turns the result into an ERRO row without DIV.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Business.Tests
{
    public class ClickDataTests
    {
        [Fact]
        public void SaveClickDataPostsTheIdsAndLogsTheEvent()
        {
            using (Machine machine = new Machine().Reg(@"SOFTWARE\Evritra\Customer Feedback", "UserId", "U1").Reg(@"SOFTWARE\Evritra\Customer Feedback", "MachineId", "M1"))
            {
                var row = ClickData.SaveClickData("event7", "Backup", "Start").Single();
                Assert.Equal(new[] { "U1", "M1", "event7", "Backup", "Start", "DIV" }, new[] { row["visitorID"], row["eVar12"], row["events"], row["eVar4"], row["eVar5"], row["DIV"] });
                // Throws, and so fails the test, if the timestamp is not a readable date.
                DateTime.Parse(row["timestamp"]);
                string log = File.ReadAllText(Path.Combine(machine.Folder, "local", "CustomerFeedback", "events.log"));
                Assert.True(log.Contains("visitorID=U1&eVar12=M1") && log.Contains("events=event7&eVar4=Backup&eVar5=Start"), log);
            }
        }

        [Fact]
        public void SaveClickDataGivesAnErrorRowWhenTheEventCannotBeLogged()
        {
            // A file named CustomerFeedback sits where the log folder must go, so logging fails
            // with an "already exists" message.
            using (new Machine().File(Path.Combine("local", "CustomerFeedback"), ""))
            {
                var row = ClickData.SaveClickData("event7", "Backup", "Start").Single();
                Assert.True(row["ERRO"].Contains("already exists"), row["ERRO"]);
                Assert.False(row.ContainsKey("DIV"));
            }
        }
    }
}
