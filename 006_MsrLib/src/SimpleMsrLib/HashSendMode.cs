namespace SimpleMsrLib
{
    /// <summary>
    /// Specifies whether hash values are to be emitted when a card is swiped
    /// and, if so, whether only track 1 or track 2 is hashed.
    /// </summary>
    internal enum HashSendMode
    {
        /// <summary>
        /// Values act as track bits, so BothTracks is 3, Track1Only | Track2Only.
        /// </summary>
        None = 0,
        Track1Only = 1,
        Track2Only = 2,
        BothTracks = 3
    }
}
