namespace OperaServiceLibrary.NordaRex
{
    /// <summary>
    /// A message directly associated with a stream
    /// </summary>
    public interface IStreamMessage : IMessage
    {
        /// <summary>
        /// Settable so a reader can tag a message with the stream it arrived on, letting replies go
        /// back to the same stream.
        /// </summary>
        IMessageStream SourceStream { get; set; }
    }
}
