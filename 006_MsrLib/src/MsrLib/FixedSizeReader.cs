/*
 * Reads a fixed number of bytes from a socket asynchronously, reissuing BeginReceive for whatever
 * remains until the buffer is full, the peer closes the connection, or a receive throws. In each
 * of those cases the callback given to the constructor is invoked with the reader itself, and the
 * callback inspects Succeeded, then Data or Exception. The owner calls StartRead to begin; the
 * completion handler calls it again for each partial receive.
 */
using System;
using System.Net.Sockets;

namespace MsrLib
{
    internal class FixedSizeReader
    {
        private readonly Socket _s;
        private readonly byte[] _data;
        /// <summary>
        /// Bytes received so far; it is also the offset where the next receive writes.
        /// </summary>
        private int _rxCount;

        private Exception _exception;
        private ReadFinishedCallback _cb;

        public FixedSizeReader( ReadFinishedCallback cb, Socket s, int length )
        {
            _cb = cb;
            _s = s;
            _data = new byte[ length ];
        }

        public void StartRead()
        {
            _s.BeginReceive( _data, _rxCount, _data.Length - _rxCount, SocketFlags.None, new AsyncCallback( ReadComplete ), null );
        }

        public bool Succeeded
        {
            // True only with no exception and a completely filled buffer; a closed connection
            // leaves it false.
            get { return ( _exception == null && _rxCount == _data.Length ); }
        }

        public byte[] Data
        {
            get { return _data; }
        }

        public int ReceivedLength
        {
            get { return _rxCount; }
        }

        public int ExpectedLength
        {
            get { return _data.Length; }
        }

        public Exception Exception
        {
            get { return _exception; }
        }

        private void ReadComplete( IAsyncResult iar )
        {
            try {
                int rd = _s.EndReceive( iar );
                // A zero-byte receive means the peer closed; the callback then sees ReceivedLength
                // below ExpectedLength.
                if ( rd <= 0 ) {	// connection closed
                    ReadFinished();
                }
                else {
                    _rxCount += rd;
                    if ( _data.Length > _rxCount ) {
                        StartRead();
                    }
                    else {
                        ReadFinished();
                    }
                }
            }
            catch ( Exception ex ) {
                // Any receive failure is stored rather than rethrown, so the callback is the only
                // place it surfaces.
                _exception = ex;
                ReadFinished();
            }
        }

        protected void ReadFinished()
        {
            _cb.Invoke( this );
        }


        #region Nested type: ReadFinishedCallback

        public delegate void ReadFinishedCallback( FixedSizeReader r );

        #endregion
    }
}
