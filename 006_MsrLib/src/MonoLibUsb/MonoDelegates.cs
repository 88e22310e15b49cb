/*
 * Declares callback signatures that native libusb code calls through function pointers, using the
 * C calling convention. A delegate handed to native code must stay referenced while native code
 * may still call it.
 */
namespace MonoLibUsb
{
    using System;
    using System.Runtime.InteropServices;
    using Transfer;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void PollfdAddedDelegate(int fd, short events, IntPtr user_data);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void PollfdRemovedDelegate(int fd, IntPtr user_data);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void MonoUsbTransferDelegate(MonoUsbTransfer transfer);
} // end namespace MonoLibUsb
