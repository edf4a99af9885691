namespace NativeUsbLib
{
    /// <summary>
    /// A device that is not a hub, on a port of the hub at DevicePath.
    /// </summary>
    public class UsbDevice : Device
    {
        public UsbDevice(Device parent, UsbApi.USB_DEVICE_DESCRIPTOR? deviceDescriptor, int port, string devicePath = null)
            : base(parent, deviceDescriptor, devicePath)
        {
            Port = port;
        }

        public int Port { get; private set; }
    }
}
