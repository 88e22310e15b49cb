namespace USB.HID
{
    /// <summary>
    /// Types of HID reports
    /// </summary>
    internal enum HidReportType : ushort
    {
        /// <summary>
        /// Stored as a ushort; keep the values 0, 1 and 2 fixed.
        /// </summary>
        Input = 0,
        Output = 1,
        Feature = 2
    }
}
