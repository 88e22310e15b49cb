/*
 * Sequential-layout mirror of the Windows HIDP_CAPS record, which native HID calls fill in. It
 * returns the top-level usage, each report's byte length, and counts of button caps, value caps
 * and data indices per report kind. Field order and sizes must match the native record exactly.
 */
using System.Runtime.InteropServices;

namespace USB.HID {
    [StructLayout(LayoutKind.Sequential)]
    internal struct HidDevCapabilities {
        public ushort Usage;
        public HidUsagePage UsagePage;
        /// <summary>
        /// Report byte lengths include the leading report ID byte, so buffers for reads and writes
        /// should be sized to these values.
        /// </summary>
        public ushort InputReportByteLength;
        public ushort OutputReportByteLength;
        public ushort FeatureReportByteLength;

        /// <summary>
        /// Exactly 17 reserved ushorts sit between the report lengths and the counts; changing
        /// SizeConst shifts every later field and misreads the marshalled values.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        private ushort[] Reserved;

        public ushort NumberLinkCollectionNodes;

        public ushort NumberInputButtonCaps;
        public ushort NumberInputValueCaps;
        public ushort NumberInputDataIndices;

        public ushort NumberOutputButtonCaps;
        public ushort NumberOutputValueCaps;
        public ushort NumberOutputDataIndices;

        public ushort NumberFeatureButtonCaps;
        public ushort NumberFeatureValueCaps;
        public ushort NumberFeatureDataIndices;
    }
}
