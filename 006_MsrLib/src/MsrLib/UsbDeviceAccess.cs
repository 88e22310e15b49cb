/*
 * Bit values for USB device access; ReadWrite combines Read and Write (0x03).
 */
using Microsoft.Win32.SafeHandles;

namespace MsrLib
{
    enum UsbDeviceAccess : uint
    {
        None = 0x00,
        Read = 0x01,
        Write = 0x02,
        ReadWrite = Read | Write,
    }
}
