using System.Runtime.InteropServices;

namespace USB.HID {
    /// <summary>
    /// Sequential layout of the native value capability structure; the size and order of each field
    /// set the offsets of every field after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct HidValueCaps {
        public HidUsagePage UsagePage;
        public byte ReportId;
        /// <summary>
        /// U1 gives each bool one byte in the marshalled layout.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public bool IsAlias;
        public ushort BitField;
        public ushort LinkCollection;   // A unique internal index pointer
        public ushort LinkUsage;
        public HidUsagePage LinkUsagePage;
        [MarshalAs(UnmanagedType.U1)]
        public bool IsRange;
        [MarshalAs(UnmanagedType.U1)]
        public bool IsStringRange;
        [MarshalAs(UnmanagedType.U1)]
        public bool IsDesignatorRange;
        [MarshalAs(UnmanagedType.U1)]
        public bool IsAbsolute;
        [MarshalAs(UnmanagedType.U1)]
        public bool HasNull;   // Does this channel have a null report union
        
        /// <summary>
        /// This unused private field still takes space in the layout, so it must stay.
        /// </summary>
        byte _reserved1;           // Reserved for future use

        public ushort BitSize; // How many bits in each report
        public ushort ReportCount; // How many report 'instances' for this Value Caps structure
                                            // ie: The input report contains 8 bytes of LED data.  If these 8 bytes
                                            // represent 8 separate LED's, then the ReportCount is 8 and the BitSize is 1
                                            // If the 8 bytes represent 1 LED value (ie: LED Color Map) then the
                                            // ReportCount is 1 and the BitSize is 64.

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        ushort[] _reserved2;
            
        public int UnitsExp;
        public uint Units;
        public int LogicalMin, LogicalMax;
        public int PhysicalMin, PhysicalMax;
        public HidReportItemRangeInfo Info;
    }
}
