/*
 * HID usage page numbers held in 16 bits. Only the named pages have members, so values such as
 * 0x0E or 0x11 convert to unnamed values.
 */
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;
using SetupDeviceInstaller;

using MsrLib.Logging;

namespace USB.HID
{
    internal enum HidUsagePage : ushort
    {
        Undefined = 0x00,
        GenericDesktopControls = 0x01,
        SimulationControls = 0x02,
        VRControls = 0x03,
        SportControls = 0x04,
        GameControls = 0x05,
        GenericDeviceControls = 0x06,
        Keyboard = 0x07,
        LED = 0x08,
        Button = 0x09,
        Ordinal = 0x0A,
        Telephony = 0x0B,
        Consumer = 0x0C,
        Digitizer = 0x0D,
        ForceFeedback = 0x0F,
        Unicode = 0x10,
        AlphaNumericDisplay = 0x14,
        Medical = 0x40,
        BarCodeScanner = 0x8C,
        Scale = 0x8D,
        Magstripe = 0x8E,
        CameraControl = 0x90,
        Arcade = 0x91,
        /// <summary>
        /// Vendor-defined pages span 0xFF00 to 0xFFFF. These two members mark the range bounds, and
        /// values inside it have no names of their own.
        /// </summary>
        VendorDefinedFirst = 0xFF00,
        VendorDefinedLast = 0xFFFF,
    }
}
