/*
 * Holds constants for Windows device-change broadcasts, plus the handler signature used to raise
 * them as events. One enum gives the device type in a broadcast header and the other gives the
 * event code that comes with the message.
 */
namespace MsrLib
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.ConstrainedExecution;
    using System.Windows.Forms;
    using LibUsbDotNet.Main;
    using Logging;

    /// <summary>
    /// OEM and None share the value 0, so formatting 0 may show either name.
    /// </summary>
    enum DevBroadcastType : int
    {
        OEM = 0x00000000,
        None = OEM,
        Volume = 0x00000002,
        Port = 0x00000003,
        DeviceInterface = 0x00000005,
        Handle = 0x00000006,
        UserDefined = 0xFFFF,
    }

    /// <summary>
    /// Each value is an exact event code, not a bit. Arrival and removal notices sit in the 0x8000
    /// range, while configuration events are small values.
    /// </summary>
    enum DeviceEventType : int
    {
        ConfigChangeCanceled = 0x0019,
        ConfigChanged = 0x0018,
        CustomEvent = 0x8006,
        DeviceArrival = 0x8000,
        DeviceQueryRemove = 0x8001,
        DeviceQueryRemoveFailed = 0x8002,
        DeviceRemovePending = 0x8003,
        DeviceRemoveComplete = 0x8004,
        DeviceTypeSpecific = 0x8005,
        DevNodesChanged = 0x0007,
        QueryChangeConfig = 0x0017,
        UserDefined = 0xFFFF,
    }

    internal delegate void DevBroadcastEventHandler(object sender, DevBroadcastEventArgs e);
} // end namespace MsrLib
