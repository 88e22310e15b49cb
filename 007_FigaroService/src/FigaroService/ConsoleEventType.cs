using System;

namespace FigaroService
{
    /// <summary>
    /// Console events reported by Windows
    /// </summary>
    public enum ConsoleEventType : uint
    {
        /// <summary>
        /// User pressed Ctrl-C
        /// </summary>
        ControlC,

        /// <summary>
        /// User pressed Ctrl-Brk
        /// </summary>
        ControlBreak,

        /// <summary>
        /// User closed the window
        /// </summary>
        CloseButton,

        /// <summary>
        /// User logged off
        /// </summary>
        Logoff = 5,

        /// <summary>
        /// System shutdown in progress
        /// </summary>
        Shutdown,
    }
}
