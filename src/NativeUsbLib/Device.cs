namespace NativeUsbLib
{
    /// <summary>
    /// A USB device or hub found on a port of a hub.
    /// </summary>
    public abstract class Device
    {
        protected Device(Device parent, UsbApi.USB_DEVICE_DESCRIPTOR? deviceDescriptor, string devicePath)
        {
            Parent = parent;
            DeviceDescriptor = deviceDescriptor;
            DevicePath = devicePath;
        }

        public Device Parent { get; private set; }

        /// <summary>
        /// The device descriptor, null when nothing could be read from the port.
        /// </summary>
        public UsbApi.USB_DEVICE_DESCRIPTOR? DeviceDescriptor { get; private set; }

        public string DevicePath { get; private set; }

        /// <summary>
        /// What the hub reported for the port.
        /// </summary>
        public UsbApi.USB_NODE_CONNECTION_INFORMATION_EX NodeConnectionInfo { get; set; }
    }
}
