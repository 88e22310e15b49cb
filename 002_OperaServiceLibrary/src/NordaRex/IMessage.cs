/*
 * Describes one framed message with its protocol, origin, status flags, identifiers and raw text.
 */
using System.Linq;

namespace OperaServiceLibrary.NordaRex
{
    /// <summary>
    /// A message read from / written to a message stream IMessageStream
    /// </summary>
    public interface IMessage
    {
        MessageProtocolType ProtocolType { get; }
        int ProtocolVariantId { get; }
        string ProtocolVariantName { get; }

        string RemoteHost { get; }
        bool RetransmitFlag { get; }
        bool IsComplete { get; }
        bool IsBogus { get; }
        string Id { get; }
        byte AppSeqNumber { get; }
        int TerminalNumber { get; }
        string InterfaceName { get; }

        /// <summary>
        /// The only settable member, so a trace id can be stamped on a message after it is built.
        /// </summary>
        long TraceId { get; set; }
        string GetTraceString();
        
        bool DisableCaching { get;  }

        IMessage GetRetransmitVersion();
        string RawMessage { get; } // message as read/written
    }
}
