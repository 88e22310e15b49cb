/*
 * Adapts a connected TCP socket to IDataChannel with two read styles. BeginReceive pushes each
 * chunk from a shared 1500-byte buffer to the registered data callback. BeginRead and EndRead
 * follow the asynchronous result pattern and read into the caller's buffer. Close, a zero-byte
 * receive and a receive error all lead to SetDisconnected, which raises Closed only while _wasOpen
 * is still set.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Diagnostics;
using WelsaLor.Logging;
using MiscUtil;

namespace WelsaLor
{
    public class SocketDataChannel : IDataChannel, IDisposable
    {
        public Socket _sock { get; set; }
        /// <summary>
        /// Reused by every BeginReceive, so data handed to the callback stays valid only until the
        /// next receive is started.
        /// </summary>
        private byte[] _rxBuffer = new byte[1500];              // 1500 = typical MTU size

        /// <summary>
        /// _closed records that Close ran. _wasOpen starts from sock.Connected and is cleared
        /// before Closed is raised, so a socket that was not connected at construction reports
        /// IsClosed at once and never raises Closed.
        /// </summary>
        private bool _closed;
        private bool _wasOpen;
        private readonly WelsaLorLogger _logger;

        public SocketDataChannel(Socket sock, WelsaLorLogger logger)
        {
            _logger = logger;
            _wasOpen = sock.Connected;
            _sock = sock;
        }

        void LogMessage(string s)
        {
            _logger.LogMessage(MsrLib.Logging.MsrLogLevel.Trace, "SocketDataChannel: " + s);
        }

        void LogMessage(string f, params object[] a)
        {
            _logger.LogMessage(MsrLib.Logging.MsrLogLevel.Trace, "SocketDataChannel: " + f, a);
        }

        public void SetDisconnected()
        {
            LogMessage("SetDisconnected()");
            // Clearing the flag before raising the event makes later calls only log.
            if (_wasOpen)
            {
                _wasOpen = false;
                OnClosed();
            }
        }

        void OnClosed()
        {
            LogMessage("OnClosed()");
            // Copies the event into a local so an unsubscribe between the check and the call
            // cannot leave a null delegate; exceptions from handlers are swallowed.
            var cb = Closed;
            try
            {
                if (cb != null)
                {
                    cb(this);
                }
            }
            catch
            {
                // Client code isn't our responsibility
            }
        }

        public void Close()
        {
            LogMessage("Close() (closed = {0})", _closed);
            if (!_closed)
            {
                // _closed is set before the socket closes, so a pending ReceiveComplete that fails
                // because of this Close returns quietly.
                _closed = true;
                // Close the socket we have open to the device, and we're through.
                _sock.Close();
                SetDisconnected();
            }
        }

        public bool IsClosed { get { return !_wasOpen; } }

        public event ConnectionClosedCallback Closed;

        /// <summary>
        /// Write a certain number of bytes from an array (all at once)
        /// </summary>
        public void Write(byte[] buffer, int offset, int count)
        {
            // Send may accept fewer bytes than requested, so the loop advances offset and shrinks
            // count until everything is sent; a count of 0 sends nothing.
            while (count > 0)
            {
                int amt = _sock.Send(buffer, offset, count, SocketFlags.None);
                offset += amt;
                count -= amt;
            }
        }

        public void WriteEof()
        {
            // Shuts down only the sending half, so the peer sees end of stream while this side can
            // still receive.
            _sock.Shutdown(SocketShutdown.Send);
        }

        private DataReceivedCallback _dataReceived;
        public void SetDataReceivedCallback(DataReceivedCallback callback)
        {
            _dataReceived = callback;
        }

        public void BeginReceive()
        {
            // Starts exactly one receive; nothing here starts another, so the caller must call
            // BeginReceive again after each callback to keep reading.
            _sock.BeginReceive(_rxBuffer, 0, _rxBuffer.Length, SocketFlags.None,
                               ReceiveComplete, null);
        }
        private void ReceiveComplete(IAsyncResult iar)
        {
            try
            {
                int count = _sock.EndReceive(iar);
                LogMessage("ReceiveComplete(): count = {0}", count);
                if (count == 0)
                {
                    // Cable being disconnected physically, or device purposefully closed connection
                    SetDisconnected();
                }
                else
                {
                    var cb = _dataReceived;
                    if (cb != null)
                        cb(this, _rxBuffer, 0, count);
                }
            }
            catch (Exception e)
            {
                // After Close the pending receive fails on the closed socket; by then Close has
                // already raised Closed, so there is nothing more to do.
                if (_closed)
                    return;
                LogMessage("ReceiveComplete(): Exception: {0}", e);
                // Make sure that ConnectionStream.ChannelClosed gets called:
                SetDisconnected();
            }
        }

        public void Dispose()
        {
            // Close runs first so Closed is raised while the socket still exists; after Dispose,
            // writes and reads meet a null socket.
            Close();
            _sock = null;
            _rxBuffer = null;
        }

        /// <summary>
        /// Carries the outcome of one BeginRead from the socket's callback thread to EndRead:
        /// either a byte count or the exception from EndReceive.
        /// </summary>
        class SocketDataChannelAsyncRead : PublicAsyncResultBase
        {
            public int ReadCount;
            public Exception Exception;

            public SocketDataChannelAsyncRead(object owner, AsyncCallback callback, object state)
                : base(owner, callback, state)
            {
            }
        }

        public IAsyncResult BeginRead(byte[] buffer, int offset, int count,
            AsyncCallback callback, object state)
        {
            SocketDataChannelAsyncRead asyncResult = new SocketDataChannelAsyncRead
                (this, callback, state);

            // The async result is passed as the socket's state object so that
            // SocketReceiveCompleted can retrieve it.
            _sock.BeginReceive(buffer, offset, count, SocketFlags.None, SocketReceiveCompleted,
                (object)asyncResult);

            return asyncResult;
        }
        void SocketReceiveCompleted(IAsyncResult iar)
        {
            SocketDataChannelAsyncRead adata = (SocketDataChannelAsyncRead)iar.AsyncState;
            try
            {
                adata.ReadCount = _sock.EndReceive(iar);
            }
            catch (Exception ex)
            {
                // Store the error to be returned from EndRead
                adata.Exception = ex;
            }
            // Marks completion even when EndReceive threw, so a waiting EndRead is released and
            // can rethrow the error.
            adata.SetCompleted(iar.CompletedSynchronously);
        }

        public int EndRead(IAsyncResult asyncResult)
        {
            // The cast throws for a result that BeginRead did not create. The call blocks until
            // the receive completes, then returns the byte count, where 0 means the peer closed
            // its sending side.
            SocketDataChannelAsyncRead adata = (SocketDataChannelAsyncRead)asyncResult;
            adata.VerifyOwner(this);
            adata.WaitUntilCompleted();
            // Propagate any exception that occurred in BeginRead's callback
            if (adata.Exception != null)
                throw adata.Exception;
            return adata.ReadCount;
        }

        public override string ToString()
        {
            return "SocketDataChannel";
        }
        
    }
}
