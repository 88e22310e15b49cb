/*
 * Holds native interop constants and layouts for the USB layer. There are Win32-style file
 * creation dispositions and share-mode bits, and single-purpose structs packed to byte alignment.
 * Each struct carries one request's fields, and a small enum numbers named match groups.
 */
namespace LibUsbDotNet.Internal
{
    using System;

    /// <summary>
    /// Values count up from 1, so CREATE_ALWAYS=2, OPEN_EXISTING=3, OPEN_ALWAYS=4 and
    /// TRUNCATE_EXISTING=5. These are exclusive choices, not bits, and must not be combined.
    /// </summary>
    internal enum NativeFileMode : uint
    {
        CREATE_NEW = 1,
        CREATE_ALWAYS,
        OPEN_EXISTING,
        OPEN_ALWAYS,
        TRUNCATE_EXISTING,
    }

    /// <summary>
    /// Bits may be ORed, for example read plus write gives 0x3. NONE (0) asks for no sharing at
    /// all.
    /// </summary>
    [Flags]
    internal enum NativeFileShare : uint
    {
        NONE = 0x00000000,
        FILE_SHARE_READ = 0x00000001,
        FILE_SHARE_WRITE = 0x00000002,
        FILE_SHARE_DEELETE = 0x00000004,
    }
}

namespace LibUsbDotNet.Internal.LibUsb
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Pack = 1 with sequential layout leaves no padding, so each struct's unmanaged size is the
    /// sum of its fields. Endpoint is 8 bytes and Feature is 12.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct BusQueryID
    {
        public ushort IDType;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct Config
    {
        public int ID;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct Debug
    {
        public int Level;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct DeviceProperty
    {
        public int ID;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct Endpoint
    {
        public int ID;
        public int PacketSize;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct Feature
    {
        public int Recipient;
        public int ID;
        public int Index;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct Iface
    {
        public int ID;
        public int AlternateID;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct Status
    {
        public int Recipient;
        public int Index;
        public int ID;
    }
} // end namespace LibUsbDotNet.Internal.LibUsb

namespace LibUsbDotNet.Internal.UsbRegex
{
    /// <summary>
    /// Numbering starts at 1, so a default zero value is not a valid group type.
    /// </summary>
    internal enum NamedGroupType
    {
        Vid = 1,
        Pid = 2,
        Rev = 3,
        ClassGuid = 4,
        String = 5
    }
} // end namespace LibUsbDotNet.Internal.UsbRegex
