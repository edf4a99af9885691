using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Business
{
    /// <summary>
    /// A client of the Native Wifi API (wlanapi.dll): the wireless interfaces and their current
    /// connections.
    /// </summary>
    public class WlanClient
    {
        const int WlanIntfOpcodeCurrentConnection = 7;

        [DllImport("wlanapi.dll")]
        static extern int WlanOpenHandle(uint clientVersion, IntPtr reserved, out uint negotiatedVersion, out IntPtr clientHandle);

        [DllImport("wlanapi.dll")]
        static extern int WlanCloseHandle(IntPtr clientHandle, IntPtr reserved);

        [DllImport("wlanapi.dll")]
        static extern int WlanEnumInterfaces(IntPtr clientHandle, IntPtr reserved, out IntPtr interfaceList);

        [DllImport("wlanapi.dll")]
        static extern int WlanQueryInterface(IntPtr clientHandle, ref Guid interfaceGuid, int opCode, IntPtr reserved, out int dataSize, out IntPtr data, out int opcodeValueType);

        [DllImport("wlanapi.dll")]
        static extern void WlanFreeMemory(IntPtr memory);

        /// <summary>
        /// WLAN_INTERFACE_INFO.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WlanInterfaceInfo
        {
            public Guid interfaceGuid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string interfaceDescription;
            public int isState;
        }

        /// <summary>
        /// DOT11_SSID.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Dot11Ssid
        {
            public uint SSIDLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] SSID;
        }

        /// <summary>
        /// WLAN_ASSOCIATION_ATTRIBUTES.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WlanAssociationAttributes
        {
            public Dot11Ssid dot11Ssid;
            public int dot11BssType;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] dot11Bssid;
            public int dot11PhyType;
            public uint dot11PhyIndex;
            public uint wlanSignalQuality;
            public uint rxRate;
            public uint txRate;
        }

        /// <summary>
        /// WLAN_SECURITY_ATTRIBUTES.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WlanSecurityAttributes
        {
            [MarshalAs(UnmanagedType.Bool)]
            public bool securityEnabled;
            [MarshalAs(UnmanagedType.Bool)]
            public bool oneXEnabled;
            public int dot11AuthAlgorithm;
            public int dot11CipherAlgorithm;
        }

        /// <summary>
        /// WLAN_CONNECTION_ATTRIBUTES.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WlanConnectionAttributes
        {
            public int isState;
            public int wlanConnectionMode;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string profileName;
            public WlanAssociationAttributes wlanAssociationAttributes;
            public WlanSecurityAttributes wlanSecurityAttributes;
        }

        /// <summary>
        /// One wireless interface.
        /// </summary>
        public class WlanInterface
        {
            readonly WlanClient client;

            internal WlanInterface(WlanClient client, Guid interfaceGuid)
            {
                this.client = client;
                InterfaceGuid = interfaceGuid;
            }

            public Guid InterfaceGuid { get; private set; }

            /// <summary>
            /// The attributes of the interface's current connection.
            /// </summary>
            public WlanConnectionAttributes CurrentConnection
            {
                get
                {
                    Guid guid = InterfaceGuid;
                    int size, valueType;
                    IntPtr data;
                    Check(WlanQueryInterface(client.clientHandle, ref guid, WlanIntfOpcodeCurrentConnection, IntPtr.Zero, out size, out data, out valueType));
                    try
                    {
                        return (WlanConnectionAttributes)Marshal.PtrToStructure(data, typeof(WlanConnectionAttributes));
                    }
                    finally
                    {
                        WlanFreeMemory(data);
                    }
                }
            }
        }

        readonly IntPtr clientHandle;

        public WlanClient()
        {
            uint negotiatedVersion;
            Check(WlanOpenHandle(2, IntPtr.Zero, out negotiatedVersion, out clientHandle));
        }

        ~WlanClient()
        {
            WlanCloseHandle(clientHandle, IntPtr.Zero);
        }

        /// <summary>
        /// The wireless interfaces of the machine.
        /// </summary>
        public WlanInterface[] Interfaces
        {
            get
            {
                IntPtr list;
                Check(WlanEnumInterfaces(clientHandle, IntPtr.Zero, out list));
                try
                {
                    // WLAN_INTERFACE_INFO_LIST: dwNumberOfItems and dwIndex, then the items.
                    int count = Marshal.ReadInt32(list);
                    int itemSize = Marshal.SizeOf(typeof(WlanInterfaceInfo));
                    WlanInterface[] interfaces = new WlanInterface[count];
                    for (int i = 0; i < count; i++)
                    {
                        WlanInterfaceInfo info = (WlanInterfaceInfo)Marshal.PtrToStructure(new IntPtr(list.ToInt64() + 8 + i * itemSize), typeof(WlanInterfaceInfo));
                        interfaces[i] = new WlanInterface(this, info.interfaceGuid);
                    }
                    return interfaces;
                }
                finally
                {
                    WlanFreeMemory(list);
                }
            }
        }

        static void Check(int errorCode)
        {
            if (errorCode != 0)
                throw new Win32Exception(errorCode);
        }
    }
}
