/*
 * Checks that SystemInfo.Display.GetDisplay builds the display mode from two WMI classes and reads
 * the serial number from the EDID value in the registry.
 */
using System.Linq;
using System.Text;
using Xunit;

namespace Business.Tests
{
    public class DisplayTests
    {
        [Fact]
        public void GetDisplayGivesModeAndSerialNumberFromEdid()
        {
            byte[] edid = new byte[128];
            edid[75] = 0xFF;
            // Only byte 75 and the text from byte 77 are set; the expected serial shows that the
            // newline and trailing spaces are cut off.
            Encoding.ASCII.GetBytes("V5W12345\n   ").CopyTo(edid, 77);
            using (new Machine().Cimv2("Win32_DesktopMonitor", "<instance Description='PnP' ScreenWidth='1920' ScreenHeight='1080'/>")
                .Cimv2("Win32_DisplayConfiguration", "<instance BitsPerPel='32' DisplayFrequency='60'/>")
                .Reg(@"SYSTEM\CurrentControlSet\Enum\DISPLAY\LEN61A9\1\Device Parameters", "EDID", edid))
            {
                var row = SystemInfo.Display.GetDisplay().Single();
                Assert.Equal("1920 x 1080 (32-bit)(60 Hz)", row["Mode"]);
                Assert.Equal("V5W12345", row["SerialNumber"]);
            }
        }
    }
}
