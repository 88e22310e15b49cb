using System;

namespace SetupDeviceInstaller {
    /// <summary>
    /// Bits of the interface Flags field; more than one may be set.
    /// </summary>
    [Flags]
    internal enum DeviceInterfaceFlags : uint {
        Active = 0x0001,
        Default = 0x0002,
        Removed = 0x0004
    }

    /// <summary>
    /// Combine these with bitwise OR; Present limits the results to devices that are currently
    /// attached.
    /// </summary>
    [Flags]
    internal enum GetClassDevsFlags : uint {
        //
        // Available in Server 2003 and XP.
        // Return device interfaces for enabled interfaces only.
        //
        Default = 0x00000001,
        Present = 0x00000002,
        AllClasses = 0x00000004,

        //
        // Win XP Only
        // Fail if a class is passed and not installed (if device info set is an OUT param)
        // Valid only if a list of GUIDs are passed, otherwise flag is redundant
        //
        Profile = 0x00000008,

        //
        // Available in Server 2003 and XP.
        // Return device interfaces for all devices, whether they are enabled or disabled.
        //
        DeviceInterface = 0x00000010,
    }
}
