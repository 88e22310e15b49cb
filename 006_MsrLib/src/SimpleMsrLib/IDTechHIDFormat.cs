namespace SimpleMsrLib
{
    /// <summary>
    /// Differentiates the types of HID devices
    /// </summary>
    internal enum IDTechHIDFormat
    {
        /// <summary>
        /// The VID PID pair indicate an ID Tech HID device
        /// </summary>
        IDTechHID = 0,

        /// <summary>
        /// The VID PID pair indicate a MagTek style HID device (used by ID Tech devices)
        /// </summary>
        MagTekHID = 1,

        /// <summary>
        /// The hardware acts as a keyboard device
        /// </summary>
        Keyboard = 8,
    }
}
