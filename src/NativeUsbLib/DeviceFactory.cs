/*
 * Builds the object for one port of a USB hub. It opens the hub's device path and asks the driver
 * for that port's connection information. It returns a UsbHub when a hub is attached, and a
 * UsbDevice for any other device or for a port that is empty or unreadable. It returns null when
 * the path can't be opened, and it releases the handle and buffer before returning.
 */
using System;
using System.Runtime.InteropServices;

namespace NativeUsbLib
{
    public static class DeviceFactory
    {
        /// <summary>
        /// portCount is the connection index of the port being queried, not a count, and devicePath
        /// names the hub itself. The result is null if the handle can't be opened or the hub-name
        /// query fails.
        /// </summary>
        public static Device BuildDevice(Device parent, int portCount, string devicePath)
        {
            IntPtr hostController = IntPtr.Zero;
            Device returnValue = null;
            int nBytes = -1;
            int nBytesReturned = -1;
            bool DoesUsbHubHaveDevicesAttached = false;

            hostController = UsbApi.CreateFile(devicePath, 0x40000000, UsbApi.FILE_SHARE_WRITE, IntPtr.Zero, 
                UsbApi.OPEN_EXISTING, 0, IntPtr.Zero);
            if (hostController.ToInt32() != UsbApi.INVALID_HANDLE_VALUE)
            {
                // One unmanaged buffer serves as both input and output of the query: the driver
                // reads ConnectionIndex from it and writes the rest in place.
                nBytes = Marshal.SizeOf(typeof(UsbApi.USB_NODE_CONNECTION_INFORMATION_EX));
                IntPtr ptrNodeConnectionInfo = Marshal.AllocHGlobal(nBytes);
                UsbApi.USB_NODE_CONNECTION_INFORMATION_EX nodeConnection = new UsbApi.USB_NODE_CONNECTION_INFORMATION_EX();
                nodeConnection.ConnectionIndex = portCount;
                Marshal.StructureToPtr(nodeConnection, ptrNodeConnectionInfo, true);

                if (UsbApi.DeviceIoControl(hostController,
                                           UsbApi.IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX,
                                           ptrNodeConnectionInfo, nBytes,
                                           ptrNodeConnectionInfo, nBytes,
                                           out nBytesReturned,
                                           IntPtr.Zero))
                {
                    // The buffer is read back only on success; if the call fails, nodeConnection
                    // holds just the index and the port is treated as empty below.
                    nodeConnection = (UsbApi.USB_NODE_CONNECTION_INFORMATION_EX)Marshal.PtrToStructure(
                                                                    ptrNodeConnectionInfo,
                                                                    typeof(UsbApi.USB_NODE_CONNECTION_INFORMATION_EX));
                    // Is there a device connected to this port?
                    DoesUsbHubHaveDevicesAttached = (nodeConnection.ConnectionStatus == UsbApi.USB_CONNECTION_STATUS.DeviceConnected);
                }

                // If there is a device connected, see if it is a hub.
                if (DoesUsbHubHaveDevicesAttached == true)
                {
                    // Hubs are recognised only by the class byte in the returned descriptor. A hub
                    // gets a path of its own, while any other device keeps the parent hub's path
                    // and its port index.
                    if (nodeConnection.DeviceDescriptor.bDeviceClass == UsbApi.UsbDeviceClass.HubDevice)
                    {
                        nBytes = Marshal.SizeOf(typeof(UsbApi.USB_NODE_CONNECTION_NAME));
                        Marshal.FreeHGlobal(ptrNodeConnectionInfo);
                        ptrNodeConnectionInfo = Marshal.AllocHGlobal(nBytes);
                        nBytesReturned = -1;
                        UsbApi.USB_NODE_CONNECTION_NAME UsbNameOfHubForPort = new UsbApi.USB_NODE_CONNECTION_NAME();
                        Marshal.StructureToPtr(nodeConnection, ptrNodeConnectionInfo, true);

                        if (UsbApi.DeviceIoControl(hostController,
                                           UsbApi.IOCTL_USB_GET_NODE_CONNECTION_NAME,
                                           ptrNodeConnectionInfo, nBytes, ptrNodeConnectionInfo, nBytes,
                                           out nBytesReturned,
                                           IntPtr.Zero))
                        {
                            // Convert the returned structure from an unmanaged 
                            // to managed type and extract the device name used
                            // to create a node name.
                            UsbNameOfHubForPort = (UsbApi.USB_NODE_CONNECTION_NAME)
                                                  Marshal.PtrToStructure(
                                                             ptrNodeConnectionInfo,
                                                             typeof(UsbApi.USB_NODE_CONNECTION_NAME));
                            // Prefixing the driver's node name gives a string of the same form as
                            // the devicePath this method opens with CreateFile.
                            string path = "\\\\?\\" + UsbNameOfHubForPort.NodeName;
                            returnValue = (new UsbHub(parent,nodeConnection.DeviceDescriptor, path));
                            returnValue.NodeConnectionInfo = nodeConnection;
                        }
               
                    }
                    else
                    {
                        returnValue = new UsbDevice(parent, nodeConnection.DeviceDescriptor, portCount, devicePath);
                        returnValue.NodeConnectionInfo = nodeConnection;
                    }
                }
                else
                {
                    // Get Device Error
                    returnValue = new UsbDevice(parent, null, portCount);
                    // Even an empty or unreadable port carries its connection information, so
                    // callers can read ConnectionStatus despite the null descriptor.
                    returnValue.NodeConnectionInfo = nodeConnection;
                }

             // Once the handle is valid, every branch reaches this, so the buffer in use and the
             // handle are released whatever was found.
             Marshal.FreeHGlobal(ptrNodeConnectionInfo);
                UsbApi.CloseHandle(hostController);
            }
            return returnValue;
        }
    }
}
