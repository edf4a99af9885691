/*
 * Checks that DeviceFactory.BuildDevice turns a port's line in a fake hub listing, written to
 * devices/ROOT, into a UsbDevice, a UsbHub or null.
 */
using NativeUsbLib;
using Xunit;

namespace Business.Tests
{
    public class UsbTests
    {
        /// <summary>
        /// One line per port: number, state, a two-digit field, then hex vendor and product ids; a
        /// trailing name such as HUB2 becomes a hub's node name.
        /// </summary>
        const string Hub = "1 connected 00 046d c52b\n2 connected 09 05e3 0610 HUB2\n3 empty\n4 connected 09 05e3 0610\n";

        [Fact]
        public void BuildDeviceGivesTheDeviceOnAPort()
        {
            using (new Machine().File("devices/ROOT", Hub))
            {
                UsbDevice device = Assert.IsType<UsbDevice>(DeviceFactory.BuildDevice(null, 1, @"\\?\ROOT"));
                Assert.Equal(0x046d, device.DeviceDescriptor.Value.idVendor);
                Assert.Equal(0xc52b, device.DeviceDescriptor.Value.idProduct);
                Assert.Equal(@"\\?\ROOT", device.DevicePath);
            }
        }

        [Fact]
        public void BuildDeviceHandlesHubsEmptyPortsAndHubsThatDoNotOpen()
        {
            using (new Machine().File("devices/ROOT", Hub))
            {
                // A \\.\ prefix reaches the same listing, and the hub's path is \\?\ plus its node
                // name.
                Assert.Equal(@"\\?\HUB2", Assert.IsType<UsbHub>(DeviceFactory.BuildDevice(null, 2, @"\\.\ROOT")).DevicePath);
                Assert.Null(Assert.IsType<UsbDevice>(DeviceFactory.BuildDevice(null, 3, @"\\?\ROOT")).DeviceDescriptor);
                // A hub whose node name can't be read, and a hub path that does not open.
                Assert.Null(DeviceFactory.BuildDevice(null, 4, @"\\?\ROOT"));
                Assert.Null(DeviceFactory.BuildDevice(null, 1, @"\\?\HUB2"));
            }
        }
    }
}
