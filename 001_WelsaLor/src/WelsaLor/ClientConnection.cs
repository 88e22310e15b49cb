/*
 * Serves one accepted TCP client. It reads length-framed requests, decodes each with the codec its
 * framing selects, runs it on the thread pool through IRequestDispatcher and writes the answer
 * back in the same framing. StartReadingNextMessage reads a 4-byte length. MessageLengthReceived
 * then reads the body, or, on CobolLengthMagic, first reads an 8-character text length. Each
 * message callback queues the work and starts the next read at once, so several requests can be in
 * flight. The _rx fields hold the one receive in progress, a reference count keeps the connection
 * alive while work runs, and a drop cancels the token every request carries.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MsrLib.Logging;
using Synolix.Codec;
using WelsaLor.Logging;

namespace WelsaLor
{
    public class ClientConnection
    {
        #region C# wrapper for C++/CLI MessageSender delegate
        
        /// <summary>
        /// Signature shared by SendCobolResponse and SendStandardResponse. Each FramedMessage
        /// carries one, so its worker answers in the framing the request arrived in.
        /// </summary>
        private delegate void MessageSender(byte[] payload);
        #endregion
        #region private stuff

        private Socket _client;
        private bool _dead = false;
        private WelsaLorLogger _logger;
        protected string _clientAddress;
        private readonly Synolix.Codec.Cobol.CobolMessageCodec cobol_codec;
        private readonly Synolix.Codec.Standard.StandardMessageCodex standard_codec;
        private readonly IRequestDispatcher dispatcher;
        /// <summary>
        /// Cancelled by OnDrop. Its token is set on every decoded request, so a long-running
        /// handler can stop once the client is gone.
        /// </summary>
        private readonly CancellationTokenSource _connectionDropped;
        /// <summary>
        /// _rxbuffer, _rxoffset, _rxlength and _rxcallback describe the one receive in progress.
        /// ReceiveComplete gets no state object and works from these fields.
        /// </summary>
        private byte[] _rxbuffer;
        private int _rxoffset;
        private int _rxlength;
        private WaitCallback _rxcallback;

        #region reference counting object deletion

        private int _referenceCount = 0;

        public void AddRef() {
            Interlocked.Increment(ref _referenceCount);
        }

        /// <summary>
        /// When the count reaches zero the connection is killed, and any exception from that is
        /// swallowed.
        /// </summary>
        public void Release() {
            int cnt = Interlocked.Decrement(ref _referenceCount);
            if (cnt == 0) try { KillConnection(); } catch { }
        }

        #endregion

        #region Socket fiddling

        /// <summary>
        /// Records where the bytes go and which callback runs once length bytes have arrived, then
        /// starts the asynchronous receive.
        /// </summary>
        private void StartRead (byte[] buffer, int offset, int length, WaitCallback callback) {
            _rxbuffer = buffer;
            _rxoffset = offset;
            _rxlength = length;
            _rxcallback = callback;

            SocketError sockerr;
            _client.BeginReceive (buffer, offset, length, SocketFlags.None, out sockerr, new AsyncCallback (ReceiveComplete), null);
            // A receive that fails at once runs no callback, so the error is handled here as
            // ReceiveComplete handles one.
            if (sockerr != SocketError.Success) {
                _logger.LogMessage (MsrLogLevel.Warning, "Error reading from {0}: {1}", _clientAddress, sockerr);
                KillConnection ();
            }
        }

        #endregion

        #endregion

        public ClientConnection(Socket client, WelsaLorLogger logger, IRequestDispatcher dispatcher)
        {
            _clientAddress = client.RemoteEndPoint.ToString(); // Avoid trying to get this after the socket's dead
            _client = client;
            _logger = logger;
            this.dispatcher = dispatcher;
            _connectionDropped = new CancellationTokenSource ();
            cobol_codec = new Synolix.Codec.Cobol.CobolMessageCodec (_logger);
            standard_codec = new Synolix.Codec.Standard.StandardMessageCodex (_logger);
            AddRef (); // For this initial call to StartReadingNextMessage() 
        }

        private const int LengthPrefixSize = 4;
        private const int CobolLengthMagic = 0x43424c31;
        /// <summary>
        /// Eight bytes long because the same buffer first takes the 4-byte length and, for COBOL
        /// framing, then the 8-character text length, read again from offset 0.
        /// </summary>
        private readonly byte[] _lengthBuffer = new byte[8];
        /// <summary>
        /// Lengths from both framings must lie in 0..65535, or the connection is killed.
        /// </summary>
        private const int MaxMessageSize = 65535;

        public void StartReadingNextMessage() {
            StartRead (_lengthBuffer, 0, LengthPrefixSize, MessageLengthReceived);
        }

        public bool KillConnection()
        {
            // Only the first call does the work and returns true; later calls return false.
            if (_dead) return false;
            try {
                OnDrop();
            } catch (Exception e) {
                _logger.LogMessage(MsrLogLevel.Critical, "Unhandled exception invoking OnDrop(): {0}", e);
            }
            _client.Close();
            _dead = true;
            return true;
        }

        private void DebugPrint (string message) {
            _logger.LogMessage (MsrLogLevel.Debug, message);
        }

        private void DebugPrint (string format, params Object[] args) {
            _logger.LogMessage (MsrLogLevel.Debug, format, args);
        }

        /// <summary>
        /// Runs on the socket completion thread. A zero-byte read means the peer closed the
        /// connection. An exception from the stage callback or from the receive itself kills the
        /// connection.
        /// </summary>
        private void ReceiveComplete (IAsyncResult iar) {
            try {
                SocketError sockerr;
                int bytes_read = _client.EndReceive (iar, out sockerr);
                if (sockerr != SocketError.Success) {
                    _logger.LogMessage (MsrLogLevel.Warning, "Error reading from {0}: {1}", _clientAddress, sockerr);
                    KillConnection ();
                    return;
                }
                if (bytes_read == 0) {
                    _logger.LogMessage (MsrLogLevel.Debug, "Client {0} closed connection", _clientAddress);
                    KillConnection ();
                    return;
                }
                DebugPrint ("Received {0} bytes from {1}", bytes_read, _clientAddress);

                // Might hear back from them in several parts...
                _rxoffset += bytes_read;

                // If we got a short receive, go around again...
                if (_rxoffset < _rxlength) {
                    DebugPrint ("Incomplete receive, beginning read again");
                    // Short receives are topped up in place: a 300-byte body arriving as 200 then
                    // 100 bytes moves _rxoffset to 200 and asks for the remaining 100. This
                    // overload throws SocketException on failure instead of returning an error
                    // code, and the outer catch handles it.
                    _client.BeginReceive (_rxbuffer, _rxoffset, _rxlength - _rxoffset, SocketFlags.None, new AsyncCallback (ReceiveComplete), null);
                    return;
                }

                try {
                    DebugPrint ("Receive of {0} bytes complete, invoking _rxcallback", _rxlength);
                    // The stage callback runs only once the whole requested length is in the
                    // buffer.
                    _rxcallback(null);
                }
                catch (Exception e) {
                    _logger.LogMessage (MsrLogLevel.Error, "Unhandled exception processing message from {0}: {1}", _clientAddress, e);
                    KillConnection ();
                }
            } catch (Exception e) {
                _logger.LogMessage (MsrLogLevel.Warning, "Unexpected exception reading from {0}: {1}", _clientAddress, e);
                KillConnection ();
            }
        }

        /// <summary>
        /// Example: bytes 00 00 01 2C give 300, so a 300-byte standard body is read next.
        /// </summary>
        void MessageLengthReceived (object state) {
            // Format of length prefix is a 4-byte BIG-ENDIAN value.
            int messagesize = _lengthBuffer [0] << 24 | _lengthBuffer [1] << 16 | _lengthBuffer [2] << 8 | _lengthBuffer [3];
            DebugPrint ("MessageLengthReceived: Length = 0x{0:x8}", messagesize);

            // A prefix equal to CobolLengthMagic is not a length but a marker; the real length
            // follows as 8 ASCII characters.
            if (messagesize == CobolLengthMagic) {
                StartRead (_lengthBuffer, 0, 8, CobolLengthReceived);
            } else if (messagesize < 0 || messagesize > MaxMessageSize) {
                // A first byte of 0x80 or above gives a negative value, since the shift fills the
                // sign bit, so it is rejected here too.
                KillConnection ();
                _logger.LogMessage (MsrLogLevel.Warning, "Invalid message length from {0}: {1}", _clientAddress, messagesize);
            } else {
                byte[] buff = new byte[messagesize];
                StartRead (buff, 0, buff.Length, StandardMessageReceived);
            }
        }

        void CobolLengthReceived (object state) {
            // Cobol allows textual representation of the length
            int messagesize;
            // The 8 bytes read at offset 0 replace the whole buffer, so the text holds only the
            // length characters; for example, "00000250" parses to 250. int.TryParse also accepts
            // surrounding spaces and a sign, and negative results are rejected below.
            string messagelength = Encoding.ASCII.GetString (_lengthBuffer);
            DebugPrint ("CobolLengthReceived: Length='{0}'", messagelength);
    
            if (!int.TryParse (messagelength, out messagesize) || messagesize < 0 || messagesize > MaxMessageSize) {
                KillConnection ();
                _logger.LogMessage (MsrLogLevel.Warning, "Invalid length specification from {0}: '{1}'", _clientAddress,
                    ObviRia.RbaUtil.PrintableString2.CreatePrintableString (_lengthBuffer, 0, 8, false));
            }
            else {
                byte[] buff = new byte[messagesize];
                StartRead (buff, 0, buff.Length, CobolMessageReceived);
            }
        }

        void CobolMessageReceived (object state) {
            DebugPrint ("CobolMessageReceived");
            
            // _rxbuffer must be captured here, before StartReadingNextMessage replaces it with
            // _lengthBuffer; reversing the two steps would hand the worker the wrong buffer.
            FramedMessage fm = new FramedMessage (_rxbuffer, cobol_codec, SendCobolResponse);
            // Taken before queueing, so the worker's Release cannot bring the count to zero before
            // this reference exists.
            AddRef(); // This is for the call to MessageDispatcher()
            DebugPrint ("Queuing call to MessageDispatcher");
            ThreadPool.QueueUserWorkItem (MessageDispatcher, fm);
            DebugPrint ("Waiting for next message");
            StartReadingNextMessage ();
        }

        void StandardMessageReceived (object state) {
            DebugPrint ("StandardMessageReceived");
            // Same steps as CobolMessageReceived, with the standard codec and the 4-byte binary
            // reply framing.
            FramedMessage fm = new FramedMessage (_rxbuffer, standard_codec, SendStandardResponse);
            AddRef(); // This is for the call to MessageDispatcher()
            DebugPrint ("Queuing call to MessageDispatcher");
            ThreadPool.QueueUserWorkItem (MessageDispatcher, fm);
            DebugPrint ("Waiting for next message");
            StartReadingNextMessage ();
        }

        /// <summary>
        /// Bundles the raw bytes with the codec that decodes them and the sender that frames the
        /// reply, so one worker method handles either framing.
        /// </summary>
        private sealed class FramedMessage {
            public readonly byte[] Request;
            public readonly Synolix.Codec.IMessageCodex Codec;
            public readonly MessageSender SendResponse;
            public FramedMessage(byte[] request, Synolix.Codec.IMessageCodex codec, MessageSender sendResponse) {
                this.Request = request;
                this.Codec = codec;
                this.SendResponse = sendResponse;
            }
        }

        /// <summary>
        /// Runs on a pool thread, once per request. The finally block releases the reference added
        /// when the request was queued, whatever happens.
        /// </summary>
        void MessageDispatcher (object arg) {
            FramedMessage fm = (FramedMessage)arg;
            try {
                byte[] rawreq = fm.Request;
                // The card number (a card number, track data or a token) and the card code are
                // masked in the logged request, as the tracks of the response are below.
                _logger.LogMessage (MsrLogLevel.Information, "Q: [{0}]", System.Text.RegularExpressions.Regex.Replace (
                        ObviRia.RbaUtil.PrintableString2.CreatePrintableString (rawreq, 0, rawreq.Length, true), "(cardNumber|cvNumber)=[^\\[]*", "$1=MaskedForSecurity"));
                
                RequestBase req = (RequestBase)fm.Codec.Decode (fm.Request);                
                // Handlers see the connection's token, so a client that drops mid-request cancels
                // work such as a wait for a button press.
                req.CancellationToken = _connectionDropped.Token;

                MessageBase resp;
                try {
                    resp = dispatcher.Dispatch (req);
                } catch (Exception e) {
                    _logger.LogMessage (MsrLogLevel.Error, "Unhandled exception processing request: " + e.ToString ());
                    // A handler exception becomes the codec's error response rather than ending
                    // the connection.
                    resp = fm.Codec.CreateErrorResponse (req, e);
                }
                // A null response sends nothing back to the client.
                if (resp == null) {
                    _logger.LogMessage (MsrLogLevel.Information, "(No response to request)");
                    return;
                }

                // The response carries the request's CodecCookie unless the handler set its own.
                if (resp.CodecCookie == null) resp.CodecCookie = req.CodecCookie;
                MemoryStream responseStream = new MemoryStream ();
                MemoryStream scrubbedStream = new MemoryStream ();
                fm.Codec.Encode (responseStream, resp);
                byte[] allresp = responseStream.ToArray ();
                // The real bytes are sent before the masking below, which changes resp in place;
                // the second encoding exists only for the log line.
                fm.SendResponse(allresp);

                if (resp is TransactionResponse) {
                    TransactionResponse r = (TransactionResponse)resp;
                    if (r.Token != null) r.Token = WelsaLor.Logging.Scrubber.Scrub (r.Token, 6, 4);
                    if (r.Track1 != null) r.Track1 = "MaskedForSecurity";
                    if (r.Track2 != null) r.Track2 = "MaskedForSecurity";
                } else if (resp is WelsaLor.Compatibility.TransactionResponseV1) {
                    WelsaLor.Compatibility.TransactionResponseV1 r = (WelsaLor.Compatibility.TransactionResponseV1)resp;
                    if (r.Token != null) r.Token = WelsaLor.Logging.Scrubber.Scrub (r.Token, 6, 4);
                    if (r.Track1 != null) r.Track1 = "MaskedForSecurity";
                    if (r.Track2 != null) r.Track2 = "MaskedForSecurity";
                }
                fm.Codec.Encode (scrubbedStream, resp);
                byte[] allscrubresp = scrubbedStream.ToArray ();
                _logger.LogMessage (MsrLogLevel.Information, "A: [{0}]", 
                        ObviRia.RbaUtil.PrintableString2.CreatePrintableString (allscrubresp, 0, allscrubresp.Length, true));
            } catch (Exception ex) {
                _logger.LogMessage (MsrLogLevel.Error, "Unhandle-able exception processing request: " + ex.ToString ());
            } finally {
                Release();
            }
        }

        private bool SendResponse (byte[] full_message) {
            SocketError sockerr;
            int sent;
            
            // Locked because several pool threads may answer on this socket at once; the lock
            // keeps each response's bytes together.
            lock (_client) {
                sent = _client.Send (full_message, 0, full_message.Length, SocketFlags.None, out sockerr);
            }

            // Any socket error counts as a failure, and so does a short send; the callers then
            // kill the connection.
            if (sent == full_message.Length && sockerr == SocketError.Success) return true;

            if (sockerr != SocketError.Success)
                _logger.LogMessage (MsrLogLevel.Error, "Error sending to {0}: {1}", _clientAddress, sockerr);
            else
                _logger.LogMessage (MsrLogLevel.Error, "Error sending to {0}: Short send (only {1} of {2})",
                    _clientAddress, sent, full_message.Length);
            return false;
        }

        private void SendCobolResponse(byte[] message) {
            MemoryStream ms = new MemoryStream (message.Length + 12);
            // The framing is "CBL1" followed by the length as 8 zero-padded digits, 12 bytes in
            // all; a 250-byte message goes out as "CBL100000250" followed by the message.
            string framing = "CBL1" + message.Length.ToString ("D8");
            byte[] framingb = Encoding.ASCII.GetBytes (framing);
            ms.Write (framingb, 0, framingb.Length);
            ms.Write (message, 0, message.Length);
            byte[] full_message = ms.ToArray ();

            try {
                if (SendResponse (full_message)) return;
            } catch (Exception e) {
                _logger.LogMessage (MsrLogLevel.Error, "Unexpected exception sending to {0}: {1}", _clientAddress, e);
            }

            KillConnection ();
            _logger.LogMessage (MsrLogLevel.Error, "SendCobolResponse(): Something went wrong, killing connection to {0}", _clientAddress);
        }

        void SendStandardResponse(byte[] message) {
            MemoryStream ms = new MemoryStream (message.Length + 4);
            // HostToNetworkOrder makes BitConverter emit big-endian bytes whatever the host order,
            // matching MessageLengthReceived; for example, 300 goes out as 00 00 01 2C.
            int messagesize_nbo = IPAddress.HostToNetworkOrder (message.Length);
            byte[] framing = BitConverter.GetBytes (messagesize_nbo);
            ms.Write (framing, 0, framing.Length);
            ms.Write (message, 0, message.Length);
            byte[] full_message = ms.ToArray ();

            try {
                if (SendResponse (full_message)) return;
            }
            catch (Exception e) {
                _logger.LogMessage (MsrLogLevel.Error, "Unexpected exception sending to {0}: {1}", _clientAddress, e);
            }

            KillConnection ();
            _logger.LogMessage (MsrLogLevel.Error, "SendStandardResponse(): Something went wrong, killing connection to {0}", _clientAddress);
        }

        /// <summary>
        /// Tells the device UI the operation was cancelled and then closed, ignoring any failure
        /// there. The connection token is cancelled even when the UI calls throw.
        /// </summary>
        protected virtual void OnDrop()
        {                        
            try
            {
                ISynolixCallBacks dispatcher = SynolixAgent.getDispatcher();
                if (dispatcher != null)
                {
                    dispatcher.UpdateDeviceState(DeviceState.OperatorCancel);
                    dispatcher.UpdateDeviceState(DeviceState.Closed);
                }
            }
            catch { }
            _connectionDropped.Cancel ();
        }
    }
}
