using System;

namespace SimpleMsrLib
{
    /// <summary>
    /// Bit flags that can be combined; for example, 0x01 | 0x04 = 0x05.
    /// </summary>
    [Flags]
    internal enum IDTechFormat
    {
        None = 0x00,

        /// <summary>
        /// ASCII (Key Value) only.  Uses special keydown and keyup sequences for control characters.
        /// </summary>
        SendSentinels = 0x01,

        Track2AccountNumberOnly = 0x02,

        ErrorNotification = 0x04,

        AltKey = 0x08

    }
}
