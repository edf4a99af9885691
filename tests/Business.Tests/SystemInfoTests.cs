/*
 * Checks the SystemInfo readers and SimpleTapBusiness against a fake Machine filled with WMI
 * instances, registry values and files. Each test supplies the data a reader needs. It then
 * asserts how rows are joined across classes, how raw WMI values are formatted, and which
 * incomplete or duplicate entries are dropped. Disk builds one drive with two partitions and one
 * volume, plus the SMART instances the caller passes in.
 */
using System.IO;
using System.Linq;
using System.Xml;
using Business.SystemInfo;
using Xunit;

namespace Business.Tests
{
    public class SystemInfoTests
    {
        /// <summary>
        /// {0} is the DeviceID that ties this driver to a keyboard or sound device; the WMI-format
        /// DriverDate comes back appended to the version as month-day-year.
        /// </summary>
        const string Driver = "<instance DeviceID='{0}' Manufacturer='Maker' DriverVersion='1.2' DriverDate='20200414000000.000000-000'/>";

        /// <summary>
        /// Both partitions are on disk index 0, and only the first is marked boot; C: links to the
        /// second through Win32_LogicalDiskToPartition, and the SMART instances go to root\WMI.
        /// </summary>
        static Machine Disk(params string[] smart)
        {
            return new Machine()
                .Cimv2("Win32_DiskPartition",
                    "<instance DeviceID='Disk #0, Partition #0' Index='0' DiskIndex='0'><property name='BootPartition' type='boolean'>true</property></instance>",
                    "<instance DeviceID='Disk #0, Partition #1' Index='1' DiskIndex='0'><property name='BootPartition' type='boolean'>false</property></instance>")
                .Cimv2("Win32_DiskDrive", "<instance Index='0' InterfaceType='IDE' Caption='Disk' Model='M' PNPDeviceID='IDE\\DISKM' Size='2000398934016'/>")
                .Cimv2("Win32_LogicalDisk", "<instance DeviceID='C:' Caption='C:' FileSystem='NTFS' Size='429496729600' FreeSpace='128849018880'/>")
                .Cimv2("Win32_LogicalDiskToPartition",
                    "<instance Antecedent='\\\\PC\\root\\cimv2:Win32_DiskPartition.DeviceID=\"Disk #0, Partition #1\"' Dependent='\\\\PC\\root\\cimv2:Win32_LogicalDisk.DeviceID=\"C:\"'/>")
                .Wmi(@"root\WMI", "MSStorageDriver_ATAPISmartData", smart);
        }

        [Fact]
        public void HardDriveJoinsPartitionDiskVolumeAndSmart()
        {
            // 362 bytes encode to 724 hex characters, the same length as the zero-filled entry;
            // the labelled entries sit 12 bytes apart from offset 2.
            byte[] smart = new byte[362];
            smart[2] = 9; smart[5] = 98;      // power-on hours
            smart[14] = 12; smart[17] = 77;   // power cycles
            smart[26] = 0xC2; smart[31] = 38; smart[34] = 52; // temperatures, raw bytes 0 and 3
            smart[38] = 0x05; smart[41] = 90; smart[50] = 0xC5; smart[53] = 80; // reallocated, pending sectors
            string hex = string.Concat(smart.Select(b => b.ToString("X2"))), other = new string('0', 724);
            // The expected values come from DiskM's bytes, not the all-zero DiskN entry, so the
            // SMART instance is matched to the drive's PNPDeviceID despite the letter case and the
            // _0 suffix.
            using (Disk("<instance InstanceName='IDE\\DiskN_0'><property name='VendorSpecific' type='uint8[]'>" + other + "</property></instance>",
                "<instance InstanceName='IDE\\DiskM_0'><property name='VendorSpecific' type='uint8[]'>" + hex + "</property></instance>"))
            {
                var drive = HardDrives.GetHardDrive().Single();
                // Size is bytes over 2^30: 2000398934016 / 1073741824 ≈ 1863.02. Marketed size
                // divides by 10^9, giving 2000GB. The volume gives 400 and 120 GB, so used space
                // is 400 − 120 = 280 GB. FirstDisk is OK, with the boot partition on C:'s disk.
                Assert.Equal(new[] { "Disk", "1,863.02", "2000GB", "C:", "400.00GB", "120.00GB", "280.00GB", "OK" },
                    new[] { "Identification", "Size", "MarketedSize", "DriveLetter", "VolumeCapacity", "VolumeFreeSpace", "VolumeUsedSpace", "FirstDisk" }.Select(k => drive[k]));
                // LoadCycleCount stays empty because no entry above is labelled for it.
                Assert.Equal(new[] { "38", "52", "98", "77", "", "80" },
                    new[] { "Temperature", "MaximumTemperaturePowerCycle", "PowerOnHours", "PowerCycles", "LoadCycleCount", "PendingReallocationCount" }.Select(k => drive[k]));
            }
        }

        [Fact]
        public void HardDriveSmartNotSupportedLeavesHealthEmptyAndOtherErrorsGiveErro()
        {
            using (Machine machine = Disk("<instance/>"))
            {
                // Rereads the generated wmi.xml and marks the SMART class with a "Not supported"
                // error; that case leaves Temperature empty and adds no ERRO key.
                machine.File("wmi.xml", File.ReadAllText("wmi.xml").Replace("<class name=\"MSStorageDriver_ATAPISmartData\">", "<class name=\"MSStorageDriver_ATAPISmartData\" error=\"Not supported\">"));
                var drive = HardDrives.GetHardDrive().Single();
                Assert.Equal("", drive["Temperature"]);
                Assert.False(drive.ContainsKey("ERRO"));
                // Any other class error, here Access denied, is surfaced in ERRO.
                machine.File("wmi.xml", File.ReadAllText("wmi.xml").Replace("Not supported", "Access denied"));
                Assert.StartsWith("Access denied", HardDrives.GetHardDrive().Single()["ERRO"]);
            }
        }

        [Fact]
        public void InstalledProgramsReadBothViewsAndDropIncompleteEntries()
        {
            // Native and Wow6432Node Uninstall roots; StdRegProv is registered in root\default for
            // the reader to query them.
            const string native = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\", wow = @"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";
            using (new Machine().Wmi(@"root\default", "StdRegProv")
                .Reg(wow + "a", "DisplayName", "Reader").Reg(wow + "a", "DisplayVersion", "11").Reg(wow + "a", "Publisher", "Fabrikam").Reg(wow + "a", "InstallDate", "20250105")
                .Reg(native + "b", "DisplayName", "Office").Reg(native + "b", "DisplayVersion", "16").Reg(native + "b", "Publisher", "Contoso")
                .Reg(native + "c", "DisplayName", "Update"))
            {
                var programs = InstalledPrograms.GetInstalledPrograms();
                // The Wow6432Node program comes first, then the native one.
                Assert.Equal(new[] { "Reader", "Office" }, programs.Select(p => p["Name"]));
                Assert.Equal("20250105", programs[0]["InstallDate"]);
                Assert.Equal(System.DateTime.Now.ToShortDateString(), programs[1]["InstallDate"]);
            }
        }

        [Fact]
        public void DevicesTakeTheirDriverByDeviceId()
        {
            // Devices match drivers by DeviceID. ACPI\KBD\1 and HDAUDIO\1 get version plus date,
            // and HID\2 has no driver, so it gets no DriverVersion key. HID\3 and HDAUDIO\2 have
            // drivers without a date, so they keep the bare version.
            using (new Machine()
                .Cimv2("Win32_PnPSignedDriver", string.Format(Driver, @"ACPI\KBD\1"), string.Format(Driver, @"HDAUDIO\1"),
                    "<instance DeviceID='HID\\3' DriverVersion='2.0'/>", "<instance DeviceID='HDAUDIO\\2' DriverVersion='3.0'/>",
                    "<instance DeviceID='USB\\FP' DeviceName='FingerPrint Reader' Caption='FP Sensor' Manufacturer='Synaptics' DriverName='fp.inf' DriverProviderName='Synaptics Inc' DriverVersion='6.0'/>")
                .Cimv2("Win32_Keyboard", "<instance DeviceID='ACPI\\KBD\\1' Description='PS/2 Keyboard'/>", "<instance DeviceID='HID\\2' Description='HID Keyboard'/>",
                    "<instance DeviceID='HID\\3' Description='Undated Keyboard'/>")
                .Cimv2("Win32_SoundDevice", "<instance DeviceID='HDAUDIO\\1' Caption='Audio' Manufacturer='Realtek'/>", "<instance DeviceID='HDAUDIO\\2' Caption='Undated'/>"))
            {
                var keyboards = Keyboard.GetKeyboard();
                Assert.Equal(new[] { "Maker", "1.2 04-14-2020" }, new[] { keyboards[0]["Manufacturer"], keyboards[0]["DriverVersion"] });
                Assert.False(keyboards[1].ContainsKey("DriverVersion"));
                Assert.Equal("2.0", keyboards[2]["DriverVersion"]);
                Assert.Equal(new[] { "1.2 04-14-2020", "3.0" }, SoundCard.GetSoundCard().Select(s => s["DriverVersion"]));
                // The fingerprint row takes Name from the driver's Caption rather than its
                // DeviceName, and Driver from DriverName.
                var finger = FingerPrint.GetFingerPrint().Single();
                Assert.Equal(new[] { "FP Sensor", "Synaptics", "fp.inf", "Synaptics Inc", "6.0" },
                    new[] { "Name", "Manufacturer", "Driver", "DriverProvider", "DriverVersion" }.Select(k => finger[k]));
            }
        }

        [Fact]
        public void BoardPrintersStartupUsbAndVideo()
        {
            // Only the first printer is returned, and the two identical startup commands collapse
            // to one. Win32_VideoConfiguration has no instances, so the chip type is empty.
            using (new Machine()
                .Cimv2("Win32_BaseBoard", "<instance Manufacturer='LENOVO' Product='20L5'/>")
                .Cimv2("Win32_BIOS", "<instance Manufacturer='LENOVO' ReleaseDate='20250312000000.000000+000' SMBIOSBIOSVersion='R0PET65W'/>")
                .Cimv2("Win32_Printer", "<instance Caption='HP' DriverName='HP PCL' DeviceID='HP' Default='True'/>", "<instance Caption='Fax'/>")
                .Cimv2("Win32_StartupCommand", "<instance Caption='Sync' Command='s.exe' Description='d'/>", "<instance Caption='Sync' Command='s.exe' Description='d'/>")
                .Cimv2("Win32_USBController", "<instance Name='xHCI' Manufacturer='Intel'/>")
                .Cimv2("Win32_VideoController", "<instance Caption='UHD' DriverVersion='27' DriverDate='20200915000000.000000-000'><property name='AdapterRAM' type='uint32'>1073741824</property></instance>")
                .Cimv2("Win32_VideoConfiguration"))
            {
                // The board's ReleaseDate comes from the Win32_BIOS instance, rewritten
                // month-day-year.
                Assert.Equal("03-12-2025", Motherboard.GetMotherboard().Single()["ReleaseDate"]);
                Assert.Equal("HP", Printers.GetPrinters().Single()["Name"]);
                Assert.Single(StartupPrograms.GetStartupPrograms());
                Assert.Equal("Intel", USBController.GetUSB().Single()["Manufacturer"]);
                var video = VideoCard.GetVideoCard().Single();
                // AdapterRAM 1073741824 / 1048576 = 1024, shown as 1,024.00 MB; the driver version
                // gets its date appended as elsewhere.
                Assert.Equal(new[] { "1,024.00 MB", "27 09-15-2020", "" }, new[] { video["VideoCardMemory"], video["DriverVersion"], video["VideoCardChipType"] });
            }
        }

        [Fact]
        public void SimpleTapWritesTheNineScreens()
        {
            using (Machine machine = new Machine())
            {
                // Writes lscStatus.xml under the machine folder's LSC\Local Store, with nine items
                // all at status None.
                SimpleTapBusiness.CreateSimpleTapXML();
                XmlDocument status = new XmlDocument();
                status.LoadXml(File.ReadAllText(machine.Folder + "\\LSC\\Local Store\\lscStatus.xml"));
                Assert.Equal(9, status.SelectNodes("/items/item[@status='None']").Count);
            }
        }
    }
}
