/*
 * Holds WinUsb codes for querying device information and setting power policy. DeviceSpeedTypes
 * gives the speed values, with Undefined as 0.
 */
namespace LibUsbDotNet.WinUsb
{
    internal enum DeviceInformationTypes : byte
    {
        DeviceSpeed = 0x01,
    }

    internal enum DeviceSpeedTypes : byte
    {
        Undefined = 0x00,
        LowSpeed = 0x01,
        FullSpeed = 0x02,
        HighSpeed = 0x03,
    }

    internal enum PowerPolicyType : byte
    {
        AutoSuspend = 0x81,
        EnableWake = 0x82,
        SuspendDelay = 0x83,
    }
} // end namespace LibUsbDotNet.WinUsb
