namespace ObviRia
{
    /// <summary>
    /// Cached is zero, so it is the default value of this enum.
    /// </summary>
    internal enum KeyLoadMode
    {
        Cached, // AKA "Unencrypted"
        KeyExchange, // key exchange to hub
        Transaction
    }
}
