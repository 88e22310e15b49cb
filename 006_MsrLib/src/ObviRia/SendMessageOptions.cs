/*
 * Bit flags that control message sending; NoTrace is the only option bit.
 */
using System;

namespace ObviRia
{
    [Flags]
    internal enum SendMessageOptions
    {
        None = 0,
        NoTrace = 1
    }
}
