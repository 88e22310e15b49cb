namespace SimpleMsrLib
{
    /// <summary>
    /// The HidCardReaderMode enumerated type specifies the various modes a 
    /// HID card reader can operate in.
    /// </summary>
    internal enum HidCardReaderMode
    {
        /// <summary>
        /// Card reader has not been configured at this time
        /// </summary>
        None = -1,

        /// <summary>
        /// Card reader has not been set at this time
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Card reader uses USB HID protocol
        /// </summary>
        HID,

        /// <summary>
        /// Card reader emulates a USB keyboard
        /// </summary>
        Keyboard
    }
}
