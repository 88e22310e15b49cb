/*
 * Frames, sends and receives messages over a device byte stream using STX/ETX framing with an XOR
 * check byte and single-byte ACK/NAK replies. Incoming chunks arrive through the pump into
 * FrameDecoder. Its state machine assembles a frame, checks it and answers ACK or NAK. It then
 * drops repeats, joins multipart H messages, and either hands each message to SynchronousHandler
 * or posts it to an event queue that calls the StartReading callback. WriteMessage frames outgoing
 * data and blocks until the receive side signals through _ackEvent and _acked. Dispose shares
 * _disposeLock with device writes and with signalling the event.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using MsrLib.Logging;
using Atlas.Utilities;

using MessageThunk = System.Threading.WaitCallback;

using MsrLib;

namespace FpeLib {
    internal class FpeCommManager : IDisposable {
        private const MsrLogLevel RAW_PACKET_DEBUG_LEVEL = MsrLogLevel.Debug4;
        /// <summary>
        /// Upper bound on a received payload; a frame that grows past 65536 bytes before its ETX is
        /// discarded.
        /// </summary>
        private const int MAX_MESSAGE_SIZE = 65536;
        private const byte ACK = 0x06;
        private const byte NAK = 0x15;
        private const byte STX = 0x02;
        private const byte ETX = 0x03;
        /// <summary>
        /// Milliseconds WriteMessage waits for each ACK or NAK before retrying or giving up.
        /// </summary>
        private const int AckTimeout = 5000;

        private readonly IGenericStreamDevice _stream;
        private readonly IStreamPump _pump;
        private readonly LogShim _logger;
        private readonly EventQueue<FpeMessageInfo> _eventQueue;

        private bool _disposed;
        /// <summary>
        /// Taken by Dispose, WriteToDevice and ProcessAckNakFrame, so writes and signalling never
        /// overlap closing the stream and the event.
        /// </summary>
        private readonly Object _disposeLock = new Object();

        #region P2PE failsafe code
        /// <summary>
        /// Gets or sets a value indicating whether this stream has the "failsafe" P2PE mode enabled.
        /// </summary>
        public bool P2PEFailsafe {
            get { return _p2peFailsafe != 0; }
            set { _p2peFailsafe = value ? -1 : 0; }
        }

        /// <summary>
        /// Stored as an int, -1 for true and 0 for false; it starts at -1, so masking of logged
        /// received messages is on by default.
        /// </summary>
        private int _p2peFailsafe = -1; // 0 means false, !0 means true

        private delegate ScrubbedMessage ScrubFunc(ScrubbedMessage message);
        #endregion

        #region ACK/NAK handling

        /// <summary>
        /// Set by ProcessAckNakFrame on every ACK or NAK; WriteMessage resets it before each send
        /// and then waits on it.
        /// </summary>
        readonly AutoResetEvent _ackEvent = new AutoResetEvent(false);

        /// <summary>
        /// The result of P2PEScrub is used only for this log line; RetransmitCheck and
        /// ProcessHMessage pass their own array on for processing.
        /// </summary>
        private void LogReceivedMessage(byte[] message) {
            var message_to_log = P2PEScrub(message);
            LogMessage(MsrLogLevel.Debug4, "Rx: {0}", ObviRia.RbaUtil.PrintableString2.CreatePrintableString(message_to_log, 0, message_to_log.Length, true));
        }

        /// <summary>
        /// With failsafe off the message is logged as is. Otherwise the scrubber chosen by the
        /// first byte runs, and if it throws, the digit-masking default is applied instead, so the
        /// log line is still masked.
        /// </summary>
        private byte[] P2PEScrub(byte[] message) {
            if (!P2PEFailsafe) return message;
            var scrubber = GetScrubFunc(message);
            if (scrubber == null) return message;

            var scrubbed = new ScrubbedMessage(message);
            try {
                scrubbed = scrubber(scrubbed);
            } catch (Exception e) {
                LogMessage(MsrLogLevel.Critical, "Unhandled exception in P2PE failsafe scrub: {0}", e);
                scrubbed = DefaultScrub(scrubbed);
            }
            return scrubbed.GetScrubbedMessage();
        }

        /// <summary>
        /// Maps ASCII '0' to '9' to '*' and leaves every other byte, e.g. "A12" logs as "A**".
        /// </summary>
        private static byte ScrubDigits(byte b) {
            return (b >= '0' && b <= '9') ? (byte)'*' : b;
        }

        private static ScrubbedMessage DefaultScrub(ScrubbedMessage msg) {
            msg.FullMessage.Scrub(ScrubDigits);
            return msg;
        }

        private static ScrubbedMessage ScrubHMessage(ScrubbedMessage msg) {
            // H messages longer than five bytes are logged as their first five bytes only; five
            // bytes or fewer are logged unchanged.
            return msg.Length <= 5 ? msg : new ScrubbedMessage(msg.GetScrubbedMessage().GetSlice(0, 5));
        }

        /// <summary>
        /// 'H' as the first byte gets the truncating scrubber; every other first byte gets the
        /// digit mask.
        /// </summary>
        private static ScrubFunc GetScrubFunc(byte[] message) {
            switch (message[0]) {
                default: return DefaultScrub;
                case (byte)'H': return ScrubHMessage;
            }
        }

        /// <summary>
        /// Called on each ACK or NAK, so a later repeat of the last received message is processed
        /// again instead of being dropped as a duplicate.
        /// </summary>
        private void ClearRetransBuffer() {
            _lastRxMsg = null;
        }

        /// <summary>
        /// A message equal to the previous one and arriving within 30 seconds of it is logged but
        /// not processed; ProcessStxEtxFrame still answers it with ACK. Any other message becomes
        /// the new comparison copy with a fresh 30-second window.
        /// </summary>
        private void RetransmitCheck(byte[] message) {
            bool drop = _lastRxMsg.ArraysEqual(message) && _lastRxExpires > DateTime.UtcNow;

            LogReceivedMessage(message);

            if (drop) {
                LogMessage(MsrLogLevel.Verbose, "Dropping duplicate message");
            } else {
                // Cloned, so later changes to the array passed on do not alter the comparison
                // copy.
                _lastRxMsg = (byte[])message.Clone();
                _lastRxExpires = DateTime.UtcNow.AddSeconds(30.0);
                ProcessNewMessage(message);
            }
        }

        /// <summary>
        /// FrameDecoder calls this only for ACK or NAK bytes, so anything not ACK is a NAK. _acked
        /// is set before the event so WriteMessage reads it after waking, and the event is set only
        /// while not disposed because Dispose closes it.
        /// </summary>
        void ProcessAckNakFrame(byte b) {
            var isAck = (b == FpeCommManager.ACK);
            if (isAck) _acked = true;
            LogMessage(MsrLogLevel.Debug4, isAck ? "Got ACK" : "Got NAK!");
            lock (_disposeLock) if (!_disposed) _ackEvent.Set();

            ClearRetransBuffer();
        }

        private byte[] _lastRxMsg;
        private DateTime _lastRxExpires;
        #endregion

        #region H message assembly
        private void ClearHBuffer() {
            _h_message = null;
        }

        /// <summary>
        /// Each H segment adds its bytes after a five-byte header, e.g. a 12-byte segment adds 7. A
        /// segment whose byte 1 is 'N' is the last: the joined bodies are logged and routed again
        /// as one message.
        /// </summary>
        private void ProcessHMessage(byte[] message) {
            if (_h_message == null)
                _h_message = new MemoryStream();

            _h_message.Write(message, 5, message.Length - 5);
            if (message[1] == 'N') {
                var full = _h_message.ToArray();
                ClearHBuffer();
                LogReceivedMessage(full);
                ProcessNewMessage(full);
            }
        }

        /// <summary>
        /// The delegate is copied to a local before the null check and call; true means the handler
        /// consumed the message and it skips the queue.
        /// </summary>
        private bool TryHandleSynchronously(byte[] message) {
            var handler = SynchronousHandler;
            return handler != null && handler(message);
        }
        /// <summary>
        /// Optional; returning true keeps a message out of the event queue and away from the
        /// StartReading callback.
        /// </summary>
        public Predicate<byte[]> SynchronousHandler;

        /// <summary>
        /// Any non-H message discards a partly assembled H message, so an interrupted multipart
        /// sequence is lost rather than joined with later segments.
        /// </summary>
        private void ProcessNewMessage(byte[] message) {
            switch (message[0]) {
                case (byte)'H':
                    ProcessHMessage(message);
                    break;
                default:
                    ClearHBuffer();
                    if (!TryHandleSynchronously(message))
                        _eventQueue.PostEvent(new FpeMessageInfo(message));
                    break;
            }
        }
        #endregion

        #region Internal types

        /// <summary>
        /// Queue item that holds either a received message or a scheduled callback with its
        /// argument; DispatchMessageEvent tells them apart by ApcThunk being null.
        /// </summary>
        private class FpeMessageInfo {
            public readonly byte[] Message;

            public readonly MessageThunk ApcThunk;
            public readonly object ApcArgument;

            public FpeMessageInfo(byte[] message) {
                this.Message = message;
            }

            public FpeMessageInfo(MessageThunk apcThunk, object apcState) {
                ApcThunk = apcThunk;
                ApcArgument = apcState;
            }
        }

        public delegate void MessageReceivedCallback(byte[] message);

        /// <summary>
        /// Receiver states: waiting for the start byte, collecting payload until the end byte, then
        /// reading the check byte.
        /// </summary>
        private enum ReadMessageState {
            WaitSTX,
            WaitETX,
            WaitLRC,
        }
        #endregion

        public FpeCommManager(IGenericStreamDevice stream, IStreamPump pump, LogShim logger) {
            this._stream = stream;
            this._pump = pump;
            this._logger = logger ?? new LogShim();
            // The queue is given DispatchMessageEvent to handle each posted item and
            // HandleFatalError for when handling one throws.
            this._eventQueue = new EventQueue<FpeMessageInfo>(DispatchMessageEvent, HandleFatalError);
        }

        private void DispatchMessageEvent(FpeMessageInfo msg) {
            if (msg.ApcThunk != null)
                msg.ApcThunk(msg.ApcArgument);
            else
                this.MessageReceived(msg.Message);
        }

        /// <summary>
        /// Logs which kind of item failed and raises FatalReceiveError with empty arguments.
        /// </summary>
        private void HandleFatalError(FpeMessageInfo msg, Exception ex, EventQueue<FpeMessageInfo> queue) {
            LogMessage(MsrLogLevel.Error, "An unhandled exception occurred while processing {0}: {1}",
                msg.ApcThunk == null ? "a message from the device" : "a queued APC", ex);
            this.OnFatalReceiveError(EventArgs.Empty);
        }

        public event EventHandler FatalReceiveError {
            add { _FatalReceiveError += value; }
            remove { _FatalReceiveError -= value; }
        }
        public LogShim Logger {
            get { return this._logger; }
        }

        /// <summary>
        /// Holding _disposeLock keeps WriteToDevice and ProcessAckNakFrame from using the stream or
        /// the event while they are released.
        /// </summary>
        public void Dispose() {
            lock (_disposeLock) {
                _disposed = true;
                _stream.Dispose();
                _ackEvent.Close();
            }
        }

        /// <summary>
        /// The callback is posted to the same queue as received messages and is run by
        /// DispatchMessageEvent with state as its argument.
        /// </summary>
        public void ScheduleApc(WaitCallback callback, object state) {
            if (callback == null)
                throw new ArgumentNullException("callback");
            _eventQueue.PostEvent(new FpeMessageInfo(callback, state));
        }

        /// <summary>
        /// The callback is stored before pumping starts, because every queued message is dispatched
        /// to it.
        /// </summary>
        public void StartReading(MessageReceivedCallback cb) {
            if (cb == null)
                throw new ArgumentNullException("cb");

            this.MessageReceived = cb;
            _pump.Pump(_logger, FrameDecoder);
        }

        private void LogMessage(MsrLogLevel logLevel, string message) {
            this._logger.LogMessage(logLevel, message);
        }
        private void LogMessage(MsrLogLevel logLevel, string format, params object[] args) {
            this._logger.LogMessage(logLevel, format, args);
        }

        /// <summary>
        /// The pump calls this with each chunk read; a count of zero or less means the read ended,
        /// and false is returned. The read state lives in fields, so a frame may span chunks.
        /// Outside a frame, bytes other than STX, ACK and NAK are ignored.
        /// </summary>
        private bool FrameDecoder(byte[] buffer, int offset, int count) {
            if (count <= 0) {
                LogMessage(MsrLogLevel.Verbose, "Device disconnected or other error ({0})", count);
                return false;
            }

            // Rejects a count larger than the bytes remaining after offset.
            if (buffer.Length - offset < count)
                throw new System.ArgumentException();

            for (int i = offset; i < offset + count; ++i) {
                switch (this._readState) {
                    default:
                    case ReadMessageState.WaitSTX:
                        // The size hint is the rest of this chunk counting the STX, used only as
                        // the list's starting capacity.
                        if (buffer[i] == STX)
                            ProcessStx(offset + count - i);
                        else if (buffer[i] == ACK || buffer[i] == NAK)
                            ProcessAckNakFrame(buffer[i]);
                        break;
                    case ReadMessageState.WaitETX:
                        // A second STX inside a frame abandons the partial one and starts a new
                        // frame with no size hint.
                        if (buffer[i] == STX) {
                            LogMessage(MsrLogLevel.Warning,
                                "Unexpected STX while reading a message ({0} bytes)",
                                this._curMessage.Count
                            );
                            ProcessStx(0);
                        } else {
                            // The LRC covers every byte after STX up to and including ETX, and the
                            // check byte is folded in at WaitLRC, so a valid frame ends at zero.
                            // Example: payload 0x41, ETX 0x03, LRC 0x42 gives 0x41^0x03^0x42 = 0.
                            _curMessageLrc ^= buffer[i];
                            if (buffer[i] == ETX)
                                _readState = ReadMessageState.WaitLRC;
                            else {
                                _curMessage.Add(buffer[i]);
                                // Past 65536 bytes the frame is dropped, and bytes are ignored
                                // until the next STX.
                                if (_curMessage.Count > MAX_MESSAGE_SIZE) {
                                    LogMessage(MsrLogLevel.Warning, "Improbably long message received, discarding message");
                                    _readState = ReadMessageState.WaitSTX;
                                    _curMessage = null;
                                }
                            }
                        }
                        break;
                    case ReadMessageState.WaitLRC:
                        // Whatever byte follows ETX is taken as the LRC, even STX, ACK or NAK.
                        _curMessageLrc ^= buffer[i];
                        ProcessStxEtxFrame();
                        break;
                }
            }
            return true;
        }

        private void ProcessStx(int size_hint) {
            _curMessage = new List<byte>(size_hint < 0 ? 0 : size_hint);
            _curMessageLrc = 0;
            _readState = ReadMessageState.WaitETX;
        }

        /// <summary>
        /// Returns to WaitSTX first. A bad LRC gets a NAK and nothing is delivered. A good frame
        /// goes through duplicate checking and routing before the ACK is written.
        /// </summary>
        private void ProcessStxEtxFrame() {
            _readState = ReadMessageState.WaitSTX;

            if (_curMessageLrc != 0) {
                LogMessage(MsrLogLevel.Warning, "Received message with invalid LRC");
                LogMessage(MsrLogLevel.Debug4, "Tx: NAK");
                WriteToDevice(NakMessage, 0, NakMessage.Length);
            } else {
                RetransmitCheck(_curMessage.ToArray());

                LogMessage(MsrLogLevel.Debug4, "Tx: ACK");
                WriteToDevice(AckMessage, 0, AckMessage.Length);
            }

            _curMessage = null;
        }

        /// <summary>
        /// Takes _disposeLock, the lock Dispose holds while disposing the stream; the receive side
        /// sends its ACK and NAK replies through here too.
        /// </summary>
        private void WriteToDevice(byte[] buffer, int offset, int count) {
            lock (_disposeLock)
                _stream.Write(buffer, offset, count);
        }

        /// <summary>
        /// Set only on ACK by ProcessAckNakFrame; tells ACK from NAK after _ackEvent wakes
        /// WriteMessage.
        /// </summary>
        private bool _acked;

        /// <summary>
        /// Returns true once an ACK arrives, false after three attempts each ending in NAK or a
        /// 5000 ms timeout; throws ArgumentException if count runs past the buffer.
        /// </summary>
        public bool WriteMessage(byte[] buffer, int offset, int count, ObviRia.SendMessageOptions opts) {

            if (buffer.Length - offset < count)
                throw new System.ArgumentException();

            // Frame layout is STX, payload, ETX, LRC, where LRC is ETX XOR every payload byte,
            // e.g. payload 0x41 gives 02 41 03 42.
            var fullMessage = new byte[count + 3];
            fullMessage[0] = STX;
            Array.Copy(buffer, offset, fullMessage, 1, count);
            fullMessage[count + 1] = ETX;

            byte lrc = ETX;
            for (int i = 1; i < count + 1; i++)
                lrc ^= fullMessage[i];
            fullMessage[count + 2] = lrc;

            // Locking _ackEvent lets only one sender wait for an acknowledgement at a time, so one
            // ACK cannot be taken by two writers.
            lock (_ackEvent) {
                // Try to send the packet up to three times.
                for (int l = 3; l > 0; --l) {
                    // The trace shows only the payload, leaving out STX, ETX and LRC, unless
                    // NoTrace is set.
                    if ((opts & ObviRia.SendMessageOptions.NoTrace) == 0)
                        LogMessage(MsrLogLevel.Debug4, "Tx: {0}", ObviRia.RbaUtil.PrintableString2.CreatePrintableString(fullMessage, 1, fullMessage.Length-3, true));
                    // Both are reset before the write, so a stale ACK or NAK from earlier cannot
                    // satisfy this attempt.
                    _acked = false;
                    _ackEvent.Reset();
                    this.WriteToDevice(fullMessage, 0, fullMessage.Length);
                    if (_ackEvent.WaitOne(FpeCommManager.AckTimeout, false)) {
                        if (_acked)
                            return true;

                        LogMessage(MsrLogLevel.Verbose, "Got NAK, retransmitting");
                    } else {
                        LogMessage(MsrLogLevel.Verbose, "Timeout waiting for ACK, " + (l > 1 ? "retransmitting" : "giving up"));
                    }
                }
            }
            return false;
        }

        private static readonly byte[] AckMessage = new byte[] { ACK };
        private static readonly byte[] NakMessage = new byte[] { NAK };

        private ReadMessageState _readState;
        private List<byte> _curMessage;
        private byte _curMessageLrc;
        /// <summary>
        /// Set by StartReading; DispatchMessageEvent calls it for each received message taken from
        /// the queue.
        /// </summary>
        private MessageReceivedCallback MessageReceived;
        private EventHandler _FatalReceiveError;
        private void OnFatalReceiveError(EventArgs e) {
            var h = _FatalReceiveError;
            if (h != null) h(this, e);
        }

        /// <summary>
        /// Holds the joined H segment bodies; null when no multipart message is in progress.
        /// </summary>
        private MemoryStream _h_message;
    }
}
