namespace NativeUsbLib
{
    /// <summary>
    /// A hub, with the device path that opens it.
    /// </summary>
    public class UsbHub : Device
    {
        public UsbHub(Device parent, UsbApi.USB_DEVICE_DESCRIPTOR? deviceDescriptor, string devicePath)
            : base(parent, deviceDescriptor, devicePath)
        {
        }
    }
}
