/*
 * Exposes a LibUsbDeviceWrapper as an enumerated device, filling new properties with its path and
 * its vendor and product IDs as four-digit lowercase hex.
 */
namespace MsrLib
{
    internal class EnumeratedLibUsbDevice : EnumeratedDevice
    {
        public EnumeratedLibUsbDevice( LibUsbDeviceWrapper device ) : base( new MsrDeviceProperties(), device )
        {
            Properties.DevicePath = device.DevicePath;
            Properties.UsbVid = device.VendorId.ToString( "x4" );
            Properties.UsbPid = device.ProductId.ToString( "x4" );
        }
    }
}
