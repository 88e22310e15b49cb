/*
 * Bytes from a stream are pushed in through PumpData or PumpEndRead, and decoded results arrive
 * through EventReceived.
 */
using System;

namespace OperaServiceLibrary.NordaRex
{
    public interface IMessageReader
    {
        bool IsMidMessage { get; }
        void PumpEndRead(IMessageStream s, IAsyncResult iar, byte[] buffer, int offset);
        void PumpData(IMessageStream s, byte[] buffer, int offset, int length);
        event ISLMessageEventHandler EventReceived;
    }
}
