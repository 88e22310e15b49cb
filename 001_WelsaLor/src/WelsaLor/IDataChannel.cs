using System;

namespace WelsaLor
{
    public delegate void ConnectionClosedCallback(IDataChannel sender);

    public delegate void DataReceivedCallback(IDataChannel sender, byte[] buffer, int offset, int count);

    /// <summary>
    /// A connected two-way byte stream to a Figaro server: writes go straight out, reads are
    /// asynchronous, and Closed is raised once when the link ends.
    /// </summary>
    public interface IDataChannel : IDisposable
    {
        void Close();
        bool IsClosed { get; }
        event ConnectionClosedCallback Closed;
        void Write(byte[] buffer, int offset, int count);
        void WriteEof();
        IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state);
        int EndRead(IAsyncResult asyncResult);
    }
}
