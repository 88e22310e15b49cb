/*
 * Wraps a Stream to read and send whole messages; GetMessage is handed a shutdown WaitHandle, and
 * acknowledgements go through SendAck and WaitAck.
 */
using System.Threading;
using System.IO;

namespace OperaServiceLibrary.NordaRex
{
    /// <summary>
    /// A stream of messages
    /// </summary>
    public interface IMessageStream
    {
        string RemoteHost { get; set; }
        Stream Stream { get; }
        bool SendAcks { get; set; }
        IStreamMessage GetMessage(WaitHandle shutdownSignal);
        bool SendMessage(IMessage msg);
        void SendAck();
        bool WaitAck();
    }
}
