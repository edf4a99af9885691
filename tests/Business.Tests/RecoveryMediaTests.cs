/*
 * Tests RecoveryMediaBusiness, whose single row names the recovery tool to use, for different OS
 * versions, product families and recovery volumes.
 */
using System.Linq;
using Xunit;

namespace Business.Tests
{
    public class RecoveryMediaTests
    {
        static string Path()
        {
            // Flattens the single row to "Key=Value" pairs in row order, so one string compares
            // the whole row.
            return string.Join(" ", RecoveryMediaBusiness.getRecoveryMediaPath().Single().Select(e => e.Key + "=" + e.Value));
        }

        [Fact]
        public void RecoveryMediaPathFollowsOSAndFamily()
        {
            using (new Machine().Cimv2("Win32_OperatingSystem", "<instance Caption='Microsoft Windows 8.1 Pro' Version='6.3'/>").Cimv2("Win32_BIOS").Cimv2("Win32_ComputerSystemProduct", "<instance Version='ThinkPad T14'/>"))
                Assert.Equal("RecoveryPath=RecoveryDrive.exe DIV=DIV", Path());
            // With OS version "10.0" and a OneKey InstallPath in the registry, the path is that
            // folder joined with the tool name by "/".
            using (SoftwareUpdateTests.Pc("10.0", "IdeaPad 5").Reg(BackupBusiness.KeyWindowsRegistryOneKey, "InstallPath", "OKR"))
                Assert.Equal("RecoveryPath=OKR/OneKey Recovery.exe DIV=DIV", Path());
            // Without that registry value or a recovery volume, the row carries an empty
            // ThinkFamilyRecovery.
            using (SoftwareUpdateTests.Pc("10.0", "Desktop 1"))
                Assert.Equal("ThinkFamilyRecovery= DIV=DIV", Path());
        }

        [Fact]
        public void ThinkFamilyRecoveryIsTheQDriveOfTheRecoveryVolume()
        {
            using (Machine machine = SoftwareUpdateTests.Pc("10.0", "ThinkPad T14")
                .Cimv2("Win32_LogicalDisk", "<instance DeviceID='C:' Caption='C:' VolumeName='Windows'/>", "<instance DeviceID='Q:' Caption='Q:' VolumeName='Evritra_Recovery'/>")
                .Cimv2("Win32_DiskPartition", "<instance DeviceID='P1'/>", "<instance DeviceID='P2'/>")
                .Cimv2("Win32_LogicalDiskToPartition", "<instance Antecedent='DeviceID=\"P1\"' Dependent='DeviceID=\"C:\"'/>", "<instance Antecedent='DeviceID=\"P2\"' Dependent='DeviceID=\"Q:\"'/>"))
            {
                // Q: is linked to partition P2 through Win32_LogicalDiskToPartition, but until the
                // executable exists on it the result is empty.
                Assert.Equal("", RecoveryMediaBusiness.getThinkFamilyRecovery());
                machine.File(@"Q:\EvritraQDrive.exe", "");
                Assert.Equal(@"RecoveryPath=Q:\EvritraQDrive.exe DIV=DIV", Path());
            }
        }
    }
}
