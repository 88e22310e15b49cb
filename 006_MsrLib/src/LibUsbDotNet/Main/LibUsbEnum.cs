/*
 * Holds USB control-transfer and endpoint constants plus SetupAPI device property codes. A control
 * request type byte is built by ORing three parts: direction in bit 7, type in bits 5-6 and
 * recipient in bits 0-4.
 */
namespace LibUsbDotNet.Main
{
    using System;

    /// <summary>
    /// Combine one value from each group. A vendor IN request to an interface is 0x80 | 0x40 | 0x01
    /// = 0xC1. Members that are 0 add nothing when ORed.
    /// </summary>
    [Flags]
    internal enum UsbCtrlFlags : byte
    {
        RequestType_Standard = 0x00,
        RequestType_Class    = 0x20,
        RequestType_Vendor   = 0x40,
        RequestType_Reserved = 0x60,
        Direction_Out        = 0x00,
        Direction_In         = 0x80,
        Recipient_Device    = 0x00,
        Recipient_Interface = 0x01,
        Recipient_Endpoint  = 0x02,
        Recipient_Other     = 0x03,

    } // end enum UsbCtrlFlags

    /// <summary>
    /// These are the two low bits of an endpoint's attributes and are mutually exclusive. Compare
    /// with equality, because HasFlag(Control) is true for every value since Control is 0.
    /// </summary>
    [Flags]
    internal enum EndpointType : byte
    {
        Control = 0x00,
        Isochronous = 0x01,
        Bulk = 0x02,
        Interrupt = 0x03
    }

    /// <summary>
    /// Each value is a distinct property index, not a bit, so values are used one at a time.
    /// </summary>
    [Flags]
    internal enum SPDRP
    {
        DeviceDesc = 0x00000000,
        HardwareId = 0x00000001,
        CompatibleIds = 0x00000002,
        Class = 0x00000007,
        ClassGuid = 0x00000008,
        Driver = 0x00000009,
        Mfg = 0x0000000b,
        FriendlyName = 0x0000000c,
        LocationInformation = 0x0000000d,
        PhysicalDeviceObjectName = 0x0000000e,
        UiNumber = 0x00000010,
        BusTypeGuid = 0x00000013,
        LegacyBusType = 0x00000014,
        BusNumber = 0x00000015,
        EnumeratorName = 0x00000016,
        Address = 0x0000001c,
        RemovalPolicy = 0x0000001f,
        InstallState = 0x00000022,
        LocationPaths = 0x00000023
    }

    [Flags]
    internal enum UsbEndpointDirection : byte
    {
        EndpointOut = 0x00,
        EndpointIn = 0x80
    }

    /// <summary>
    /// The type is shifted into bits 5-6, so TypeVendor = 2 &lt;&lt; 5 = 0x40. That is the same
    /// byte as UsbCtrlFlags.RequestType_Vendor.
    /// </summary>
    [Flags]
    internal enum UsbRequestType : byte
    {
        TypeStandard = (0x00 << 5),
        TypeClass = (0x01 << 5),
        TypeVendor = (0x02 << 5),
        TypeReserved = (0x03 << 5)
    }

    [Flags]
    internal enum UsbRequestRecipient : byte
    {
        RecipDevice = 0x00,
        RecipInterface = 0x01,
        RecipEndpoint = 0x02,
        RecipOther = 0x03
    }

    /// <summary>
    /// 997 is the Win32 ERROR_IO_PENDING code, returned when an overlapped operation is still in
    /// progress.
    /// </summary>
    internal enum UsbStatusClodes : int
    {
        ErrorIoPending = 997,
    }

    /// <summary>
    /// An endpoint address holds the endpoint number in its low four bits and the direction in bit
    /// 7. Write endpoints keep bit 7 clear, while ReadEndpointID sets it, so Ep01 = 0x80 | 0x01 =
    /// 0x81.
    /// </summary>
    internal enum WriteEndpointID : byte
    {
        Ep01 = 0x01,
        Ep02 = 0x02,
        Ep03 = 0x03,
        Ep04 = 0x04,
        Ep05 = 0x05,
        Ep06 = 0x06,
        Ep07 = 0x07,
        Ep08 = 0x08,
        Ep09 = 0x09,
        Ep10 = 0x0a,
        Ep11 = 0x0b,
        Ep12 = 0x0c,
        Ep13 = 0x0d,
        Ep14 = 0x0e,
        Ep15 = 0x0f
    }

    internal enum ReadEndpointID : byte
    {
        Ep01 = 0x81,
        Ep02 = 0x82,
        Ep03 = 0x83,
        Ep04 = 0x84,
        Ep05 = 0x85,
        Ep06 = 0x86,
        Ep07 = 0x87,
        Ep08 = 0x88,
        Ep09 = 0x89,
        Ep10 = 0x8a,
        Ep11 = 0x8b,
        Ep12 = 0x8c,
        Ep13 = 0x8d,
        Ep14 = 0x8e,
        Ep15 = 0x8f
    }
} // end namespace LibUsbDotNet.Main
