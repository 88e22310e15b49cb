namespace MsrLib 
{
    static class MsrErrors
    {
        /// <summary>
        /// The 0x20000001 value is fixed, so any caller that compares against it keeps working only
        /// while it stays unchanged.
        /// </summary>
        public const int MsrDeviceNotAttached = 0x20000001;

        /// <summary>
        /// Win32 codes the drivers keep as their last error: no reply in time, and no ACK.
        /// </summary>
        public const int DeviceTimedOut = 258;
        public const int WriteFailed = 31;
    }
}
