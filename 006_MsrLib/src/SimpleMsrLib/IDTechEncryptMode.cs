namespace SimpleMsrLib
{
    /// <summary>
    /// Specifies whether encryption is to be used and, if so, which encryption
    /// algorithm to use.
    /// </summary>
    internal enum IDTechEncryptMode
    {
        /// <summary>
        /// No encryption is to be performed
        /// </summary>
        None = 0,

        /// <summary>
        /// Use DUKPT style encryption based on TDES keys
        /// </summary>
        TDES = 1,

        /// <summary>
        /// Use DUKPT style encryption based on AES keys
        /// </summary>
        AES = 2
    }
}
