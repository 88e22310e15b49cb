/*
 * Result codes from Windows HID parsing routines, stored as uint so that values with the high bit
 * set fit without a sign change.
 */
using System.Windows.Forms;

using Microsoft.Win32.SafeHandles;

namespace USB.HID
{
    internal enum HidPStatus : uint
    {
        /// <summary>
        /// Success is 0x110000, not zero, so compare against this member rather than testing for 0.
        /// </summary>
        Success = 0x110000,
        /// <summary>
        /// Null (0x80110001) is a warning-class code; every failure code below it begins with
        /// 0xC011.
        /// </summary>
        Null =  0x80110001,
        InvalidPreparsedData = 0xC0110001,
        InvalidReportType = 0xC0110002,
        InvalidReportLength = 0xC0110003,
        UsageNotFound = 0xC0110004,
        ValueOutOfRange = 0xC0110005,
        BadLogPhyValues = 0xC0110006,
        BufferTooSmall = 0xC0110007,
        InternalError = 0xC0110008,
        I8242TransUnknown = 0xC0110009,
        IncompatibleReportId = 0xC011000A,
        NotValueArray = 0xC011000B,
        IsValueArray = 0xC011000C,
        DataIndexNotFound = 0xC011000D,
        DataIndexOutOfRange = 0xC011000E,
        ButtonNotPressed = 0xC011000F,
        ReportDoesNotExist = 0xC0110010,
        NotImplemented = 0xC0110020,
    }
}
