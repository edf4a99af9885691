/*
 * Tests PowershellScript against a powershell.xml file that supplies the objects a script yields.
 * Run returns them as PSObjects, and Run with a converter maps each one or gives null if the
 * converter throws.
 */
using System;
using System.Linq;
using System.Management.Automation;
using Business.Powershell;
using Xunit;

namespace Business.Tests
{
    public class PowershellTests
    {
        /// <summary>
        /// The output is tagged with match='QueryHistory', the call the scripts below make, and the
        /// type attribute makes Date a DateTime rather than a string.
        /// </summary>
        const string Searcher = "<powershell><output match='QueryHistory'><object><property name='Title'>KB1</property><property name='Date' type='datetime'>2026-11-20T08:00:00</property></object></output></powershell>";

        [Fact]
        public void RunReturnsTheObjectsOfTheScript()
        {
            using (new Machine().File("powershell.xml", Searcher))
            {
                PSObject result = new PowershellScript("$wu.QueryHistory(0,1)").Run().Single();
                Assert.Equal(new DateTime(2026, 11, 20, 8, 0, 0), result.Properties.Single(p => p.Name == "Date").Value);
            }
        }

        [Fact]
        public void RunOfTConvertsEachObjectAndGivesNullWhenAConversionThrows()
        {
            using (new Machine().File("powershell.xml", Searcher))
            {
                PowershellScript script = new PowershellScript("$wu.QueryHistory(0,1)");
                Assert.Equal(new[] { "KB1" }, script.Run(o => (string)o.Properties.First().Value));
                Assert.Null(script.Run<string>(o => { throw new InvalidCastException(); }));
            }
        }
    }
}
