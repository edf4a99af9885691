using System.Linq;
using Xunit;

namespace Business.Tests
{
    public class PrinterTests
    {
        [Fact]
        public void GetPrintersLeavesOutFax()
        {
            using (new Machine().Cimv2("Win32_Printer", "<instance Caption='HP' DriverName='HP PCL' DeviceID='HP' Default='True'/>", "<instance Caption='Fax'/>"))
            {
                var rows = SystemInfo.Printers.GetPrinters();
                Assert.Equal("HP", rows.Single()["Name"]);
            }
        }
    }
}
