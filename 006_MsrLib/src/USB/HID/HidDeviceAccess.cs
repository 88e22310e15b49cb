using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;
using SetupDeviceInstaller;

using MsrLib.Logging;

namespace USB.HID
{
    /// <summary>
    /// The HidDeviceAccess enum specifies the access rights to request when
    /// requesting a handle to a HID device from Windows.
    /// </summary>
    internal enum HidDeviceAccess
    {
        /// <summary>
        /// Read and Write are separate bits, and ReadWrite is their union, 1 | 2 = 3.
        /// </summary>
        None = 0,
        Read = 1,
        Write = 2,
        ReadWrite = 3,
    }
}
