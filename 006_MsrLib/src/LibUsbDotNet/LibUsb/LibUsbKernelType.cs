/*
 * Names the kernel driver backends. Unknown is 0, the value an unset field holds.
 */
namespace LibUsbDotNet.LibUsb
{
    using Internal.LibUsb;
    using Main;
    using MonoLibUsb;
    using WinUsb;

    internal enum LibUsbKernelType
    {
        Unknown     = 0,
        NativeLibUsb = 1,
        LegacyLibUsb = 2,
        MonoLibUsb   = 3,
    }
}
