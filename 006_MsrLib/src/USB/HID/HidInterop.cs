using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace USB.HID
{
    /// <summary>
    /// The Range/NotRange union of the native value caps; for a single usage the Min and Max
    /// fields are equal.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct HidReportItemRangeInfo {
        public ushort UsageMin, UsageMax;
        public ushort StringMin, StringMax;
        public ushort DesignatorMin, DesignatorMax;
        public ushort DataIndexMin, DataIndexMax;
    }
}

namespace USB.HID.Interop
{
    /// <summary>
    /// The native HIDD_ATTRIBUTES: Revision is the device's version number.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct HidDevAttributes {
        public int Size;
        public ushort VendorId;
        public ushort ProductId;
        public ushort Revision;
    }

    /// <summary>
    /// The parser data of an open device, freed with HidD_FreePreparsedData.
    /// </summary>
    internal sealed class HidPreparsedData : SafeHandleZeroOrMinusOneIsInvalid {
        public HidPreparsedData(IntPtr preparsed) : base(true) {
            SetHandle(preparsed);
        }

        protected override bool ReleaseHandle() {
            return HidDll.HidD_FreePreparsedData(handle);
        }
    }

    /// <summary>
    /// hid.dll; the string getters return null when the device has no such string.
    /// </summary>
    internal static class HidDll {
        [DllImport("hid.dll", EntryPoint = "HidD_GetHidGuid")]
        static extern void GetHidGuid(out Guid hidGuid);

        public static Guid HidD_GetHidGuid() {
            Guid g;
            GetHidGuid(out g);
            return g;
        }

        [DllImport("hid.dll", SetLastError = true)]
        public static extern bool HidD_GetAttributes(IntPtr device, out HidDevAttributes attributes);

        [DllImport("hid.dll", SetLastError = true)]
        public static extern bool HidD_GetPreparsedData(IntPtr device, out IntPtr preparsedData);

        [DllImport("hid.dll")]
        public static extern bool HidD_FreePreparsedData(IntPtr preparsedData);

        [DllImport("hid.dll")]
        public static extern HidPStatus HidP_GetCaps(HidPreparsedData preparsedData, out HidDevCapabilities capabilities);

        [DllImport("hid.dll", SetLastError = true)]
        public static extern bool HidD_FlushQueue(IntPtr device);

        [DllImport("hid.dll", SetLastError = true)]
        public static extern bool HidD_SetFeature(IntPtr device, byte[] reportBuffer, int reportBufferLength);

        public static bool HidD_SetFeature(IntPtr device, byte[] reportBuffer) {
            return HidD_SetFeature(device, reportBuffer, reportBuffer.Length);
        }

        [DllImport("hid.dll", EntryPoint = "HidD_GetManufacturerString", CharSet = CharSet.Unicode)]
        static extern bool GetManufacturerString(IntPtr device, StringBuilder buffer, int bufferLength);

        [DllImport("hid.dll", EntryPoint = "HidD_GetProductString", CharSet = CharSet.Unicode)]
        static extern bool GetProductString(IntPtr device, StringBuilder buffer, int bufferLength);

        [DllImport("hid.dll", EntryPoint = "HidD_GetSerialNumberString", CharSet = CharSet.Unicode)]
        static extern bool GetSerialNumberString(IntPtr device, StringBuilder buffer, int bufferLength);

        delegate bool StringGetter(IntPtr device, StringBuilder buffer, int bufferLength);

        /// <summary>
        /// USB string descriptors hold at most 126 characters.
        /// </summary>
        static string GetString(StringGetter getter, IntPtr device) {
            var sb = new StringBuilder(127);
            return getter(device, sb, sb.Capacity * 2) ? sb.ToString() : null;
        }

        public static string HidD_GetManufacturerString(IntPtr device) {
            return GetString(GetManufacturerString, device);
        }

        public static string HidD_GetProductString(IntPtr device) {
            return GetString(GetProductString, device);
        }

        public static string HidD_GetSerialNumberString(IntPtr device) {
            return GetString(GetSerialNumberString, device);
        }
    }
}
