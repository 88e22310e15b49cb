/*
 * Property shapes that mirror the Windows SetupAPI device interface and device info records, each
 * with a size field, class GUID and reserved pointer.
 */
using System;

namespace SetupDeviceInstaller
{
    internal interface SP_DEVICE_INTERFACE_DATA
    {
        int cbSize { get; set; }
        Guid ClassGuid { get; set; }
        DeviceInterfaceFlags Flags { get; set; }
        UIntPtr Reserved { get; set; }
    }

    internal interface SP_DEVINFO_DATA
    {
        int cbSize { get; set; }
        Guid ClassGuid { get; set; }
        uint DevInst { get; set; }
        UIntPtr Reserved { get; set; }
    }
}
