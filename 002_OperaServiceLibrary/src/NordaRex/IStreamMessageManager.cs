using System.Linq;

namespace OperaServiceLibrary.NordaRex
{
    /// <summary>
    /// Implements a concrete message stream
    /// </summary>
    public interface IStreamMessageManager
    {
        /// <summary>
        /// Each call wraps the given transport stream in a protocol-specific message stream.
        /// </summary>
        IMessageStream GetStream(System.IO.Stream baseStream);
        // class for framing and decoding incoming bytes sent to the FCC
        // note that it is the responsibility of specific MessageStream implementations to
        // read the appropriate bytes from client streams and agregate them into IStreamMessage
        IMessageReader GetReader();
    }
}
