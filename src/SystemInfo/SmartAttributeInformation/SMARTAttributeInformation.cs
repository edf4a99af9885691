/*
 * Decodes the VendorSpecific byte array of MSStorageDriver_ATAPISmartData into SMART attributes.
 * The array is read as a 2-byte version followed by 12-byte records. SmartData walks those
 * records, marshals each one into a packed SmartAttribute struct through FromBytes, and keeps them
 * in a dictionary keyed by attribute id. SmartAttributeType gives names to those id bytes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using Business.SystemInfo.SmartAttributeInformation;

namespace Business.SystemInfo.SmartAttributeInformation
{
    /// <summary>
    /// Backed by byte, so a record's first byte marshals straight into it. Several names share a
    /// value (196, 197, 254), so those names are aliases and compare equal.
    /// </summary>
    public enum SmartAttributeType : byte
    {
        [Description("Blank")]
        Blank = 0,
        [Description("Read Error Rate")]
        ReadErrorRate = 1,
        [Description("Throughput Performance")]
        ThroughputPerformance = 2,
        [Description("Spin Up Time")]
        SpinUpTime = 3,
        [Description("Start/Stop Count")]
        StartStopCount = 4,
        [Description("Reallocated Sector Count")]
        ReallocatedSectorsCount = 5,
        [Description("Read Channel Margin")]
        ReadChannelMargin = 6,
        [Description("Seek Error Rate")]
        SeekErrorRate = 7,
        [Description("Seek Time Performance")]
        SeekTimePerformance = 8,
        [Description("Power-On Hours (POH)")]
        PowerOnHoursPOH = 9,
        [Description("Spin-Up Retry Count")]
        SpinUpRetryCount = 10,
        [Description("Calibration Retry Count")]
        CalibrationRetryCount = 11,
        [Description("Power Cycle Count")]
        PowerCycleCount = 12,
        [Description("Soft Read Error Rate")]
        SoftReadErrorRate = 13,
        [Description("Airflow Temperature (WDC)")]
        AirflowTemperatureWDC = 190,
        [Description("G-sense Error Rate")]
        GSenseErrorRate = 191,
        [Description("Power Off Retract Count")]
        PowerOffRetractCount = 192,
        [Description("Load/Unload Cycle Count")]
        LoadCycleCount = 193,
        [Description("Temperature")]
        Temperature = 194,
        [Description("Load 'In'/Out Time")]
        LoadInTime = 195,
        [Description("Off-Track Errors")]
        OfflineScanUncorrectableErrors = 196,
        [Description("Data Address Mark errors")]
        UltraDMACRCErrorCount = 197,
        [Description("Run Out Cancel")]
        UncorrectableSectorCount = 198,
        [Description("Command Timeout")]
        CommandTimeout = 199,
        [Description("Shock During write")]
        ShockDuringWrite = 200,
        [Description("Shock During Read")]
        ShockDuringRead = 201,
        [Description("FreeFall Protection")]
        FreeFallProtection = 254,

        [Description("Reallocation Event Count")]
        ReallocationEventCount = 196,
        /// <summary>
        /// Same value as UltraDMACRCErrorCount, so lookups for either name hit the same attribute.
        /// </summary>
        [Description("Current Pending Sector Count")]
        CurrentPendingSectorCount = 197,
        [Description("Off-Line Reallocation")]
        OffLineReallocation = 215,
        /// <summary>
        /// Equals FreeFallProtection, so SmartData's filter on 254 drops it as well.
        /// </summary>
        [Description("Free Fall Protection")]
        OffLineReallocation2 = 254
    }
}

namespace Business.SystemInfo
{
    // Smart attribute taken from the MSStorageDriver_ATAPISmartData wmi class.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SmartAttribute
    {
        /// <summary>
        /// The fields add up to 12 bytes (1 + 2 + 1 + 8) with Pack = 1, which is the record size
        /// SmartData reads on each pass.
        /// </summary>
        public SmartAttributeType AttributeType;
        public UInt16 Flags;
        public Byte Value;
        /// <summary>
        /// ByValArray with SizeConst 8 makes the marshaller read eight bytes inline into a new
        /// array.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public Byte[] VendorData;

        /// <returns>0 = Device has problem in near future</returns>
        public Boolean Advisory { get { return (Flags & 0x1) == 0; } }
        /// <returns>1 = Device has problem now!</returns>
        public Boolean FailureImminent { get { return (Flags & 0x1) == 0x1; } }
        /// <summary>
        /// Tests bit 1 of Flags, while Advisory and FailureImminent above both test bit 0.
        /// </summary>
        public Boolean OnlineDataCollection { get { return (Flags & 0x2) == 0x2; } }
    }

    // Smart data
    public class SmartData
    {
        /// <summary>
        /// Keyed by attribute id, so a later record with the same id replaces an earlier one.
        /// </summary>
        readonly Dictionary<SmartAttributeType, SmartAttribute> attributes;
        readonly UInt16 structureVersion;

        public SmartData(Byte[] arrVendorSpecific)
        {
            attributes = new Dictionary<SmartAttributeType, SmartAttribute>();

            // Smart structure {version, attributes[] }
            Int32 offset = 2;
            // Each pass consumes 12 bytes, starting after the 2-byte header. A tail shorter than
            // 12 bytes makes Marshal.Copy throw ArgumentException.
            while (offset < arrVendorSpecific.Length)
            {
                SmartAttribute attr = FromBytes<SmartAttribute>(arrVendorSpecific, ref offset, 12);

                // Records with id 0, 254 or 0xFF are skipped and never reach the dictionary.
                if (attr.AttributeType != SmartAttributeType.Blank &&
                    attr.AttributeType != SmartAttributeType.FreeFallProtection &&
                    attr.AttributeType != (SmartAttributeType)0xFF)
                {
                    attributes[attr.AttributeType] = attr;
                }
            }
            // Bytes 0 and 1 form the version big-endian: 0x00 then 0x0A gives 0 * 256 + 10 = 10.
            structureVersion = (UInt16)(arrVendorSpecific[0] * 256 + arrVendorSpecific[1]);
        }

        public UInt16 StructureVersion { get { return structureVersion; } }
        /// <summary>
        /// Throws KeyNotFoundException for an id that was not stored.
        /// </summary>
        public SmartAttribute this[SmartAttributeType v] { get { return attributes[v]; } }
        /// <summary>
        /// Values come from the dictionary, whose order is not guaranteed, so callers search by
        /// type rather than by position.
        /// </summary>
        public IEnumerable<SmartAttribute> Attributes { get { return attributes.Values; } }

        /// <summary>
        /// Copies count bytes at offset into an unmanaged block, advances offset past them and
        /// marshals the block into T. The finally block frees the memory both on success and when
        /// Copy or PtrToStructure throws.
        /// </summary>
        static T FromBytes<T>(byte[] bytearray, ref Int32 offset, Int32 count)
        {
            IntPtr memBlock = IntPtr.Zero;
            try
            {
                memBlock = Marshal.AllocHGlobal(count);
                Marshal.Copy(bytearray, offset, memBlock, count);
                offset += count;
                return (T)Marshal.PtrToStructure(memBlock, typeof(T));
            }
            finally
            {
                if (memBlock != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(memBlock);
                }
            }
        }
    }
}
