/*
 * Runs a framed byte protocol with a terminal over a TeliumStreamBase. WriteMessage frames a
 * payload as STX, payload, ETX and an XOR LRC, then waits for an ACK, retransmitting on NAK or
 * timeout. ReadMessage runs a byte-level state machine that answers each frame with ACK or NAK and
 * drops repeated frames. It also passes ACK/NAK bytes to the waiting writer through wasAcked and
 * _ackEvent, so a write can only complete while another thread is reading. When P2PEFailsafe is
 * on, the traced copy of each received message is masked by a scrubber chosen from its first two
 * characters. BeginReadMessage/EndReadMessage run ReadMessage on the thread pool.
 */
using System;
using System.Threading;
using System.IO;
using System.Collections.Generic;

namespace ObviRia
{
    class RbaCommManager : IDisposable
    {
        /// <summary>
        /// Single-byte replies: 0x15 is NAK and 0x06 is ACK, the same bytes ReadMessage recognizes.
        /// </summary>
        static readonly byte[] NakBuf = { 0x15 };
        static readonly byte[] AckBuf = { 0x06 };

        TeliumStreamBase _is;

        MsrLib.LogShim logger;

        /// <summary>
        /// Whether _is_DeviceRemoved is attached to the stream; changed only under lock(this) in
        /// the DeviceRemoved accessors.
        /// </summary>
        bool deviceRemovedHooked;
        EventHandler deviceRemovedHandlers;

        public MsrLib.LogShim Logger
        {
            get { return logger; }
            set { logger = value; }
        }

        public TeliumStreamBase UnderlyingStream
        {
            get { return _is; }
        }

        /// <summary>
        /// Attaches to the stream's DeviceRemoved when the first handler is added and detaches when
        /// the last is removed, so the stream is hooked only while someone listens.
        /// </summary>
        public event EventHandler DeviceRemoved
        {
            add
            {
                lock (this)
                {
                    deviceRemovedHandlers += value;
                    if (!deviceRemovedHooked)
                    {
                        _is.DeviceRemoved += _is_DeviceRemoved;
                        deviceRemovedHooked = true;
                    }
                }
            }
            remove
            {
                lock (this)
                {
                    deviceRemovedHandlers -= value;
                    if (deviceRemovedHandlers == null)
                    {
                        _is.DeviceRemoved -= _is_DeviceRemoved;
                        deviceRemovedHooked = false;
                    }
                }
            }
        }

        /// <summary>
        /// The delegate is copied to a local before the test, so a concurrent remove cannot null it
        /// between check and call. Handlers receive this manager as sender, not the stream.
        /// </summary>
        void _is_DeviceRemoved(object sender, EventArgs e)
        {
            var del = deviceRemovedHandlers;
            if (del != null)
            { del(this, e); }
        }

        public void Dispose()
        {
            _is.Close();
        }
        /// <summary>
        /// Nonzero means the failsafe is on; starting at -1, it is on by default.
        /// </summary>
        int _p2peFailsafe = -1;

        /// <summary>
        /// WriteMessageLock serializes whole writes, including their ACK wait. AckDestructLock
        /// guards _ackEvent and wasAcked between the writer and the reader thread.
        /// </summary>
        readonly object WriteMessageLock = new object();
        readonly object AckDestructLock = new object();

        public RbaCommManager(MsrLib.LogShim logger, TeliumStreamBase stream)
        {
            this.Logger = logger;
            this._is = stream;
        }

        /// <summary>
        /// Queues ReadMessage on the thread pool and returns the operation as the IAsyncResult. The
        /// callback runs on that pool thread when the read finishes or fails.
        /// </summary>
        public IAsyncResult BeginReadMessage(AsyncCallback callback, object state)
        {
            AsyncReadMessageOperation opres = new AsyncReadMessageOperation(callback, state, null, false);
            ThreadPool.QueueUserWorkItem(AsyncReadMessage, opres);
            return opres;
        }

        private void AsyncReadMessage(object data)
        {
            AsyncReadMessageOperation opres = (AsyncReadMessageOperation)data;
            try
            {
                byte[] message = ReadMessage();
                opres.SetCompleted(message, null);
            }
            catch (Exception ex)
            {
                // The exception is logged and stored, then rethrown from EndReadMessage.
                Logger.LogMessage(MsrLib.Logging.MsrLogLevel.Error, "Error in ReadMessage(): {0}", ex);
                opres.SetCompleted(null, ex);
            }
        }

        /// <summary>
        /// Blocks until the queued read finishes, then returns its message or rethrows its
        /// exception.
        /// </summary>
        public byte[] EndReadMessage(IAsyncResult result)
        {
            if (result == null)
                throw new ArgumentNullException("result");

            AsyncReadMessageOperation opres = (AsyncReadMessageOperation)result;
            return opres.WaitForResult();
        }

        /// <summary>
        /// Returns true once the device ACKs, and false after three attempts that each end in a NAK
        /// or a 15-second ACK timeout. The ACK arrives only through ReadMessage, so a reader must
        /// be running on another thread during the call.
        /// </summary>
        public bool WriteMessage(byte[] buffer, int offset, int count, SendMessageOptions opts)
        {
            byte[] fbuf = new byte[count + 3];
            fbuf[0] = 0x02;
            Array.Copy(buffer, offset, fbuf, 1, count);
            fbuf[count + 1] = 0x03;

            // The LRC is the XOR of the payload and ETX, with STX excluded; starting from 0x03
            // folds in ETX. For payload 0x41 0x42 it is 0x41^0x42^0x03 = 0x00, so the frame is 02
            // 41 42 03 00.
            byte lrc = 0x03;
            for (int i = 1; i < count + 1; i++)
            {
                lrc ^= fbuf[i];
            }
            fbuf[count + 2] = lrc;

            lock (WriteMessageLock)
            {
                try
                {
                    // The event is created before the first write, so an ACK arriving right after
                    // Write is not lost. wasAcked is cleared so a value left from an earlier
                    // exchange is not read as success.
                    lock (AckDestructLock)
                    {
                        wasAcked = false;
                        _ackEvent = new ManualResetEvent(false);
                    }

                    for (int retries = 3; retries > 0; retries--)
                    {
                        if ((opts & SendMessageOptions.NoTrace) == 0)
                            DebugOut("Tx: {0}", new RbaUtil.PrintableString(fbuf, 1, fbuf.Length - 3));

                        _is.Write(fbuf, 0, fbuf.Length);
                        // Set by ProcessAckNak; wasAcked tells an ACK from a NAK.
                        if (_ackEvent.WaitOne(AckTimeout, false))
                        {
                            if (wasAcked)
                                return true;

                            // Reset so the next attempt waits for a new reply instead of returning
                            // at once.
                            _ackEvent.Reset();
                            DebugOut("Got NAK, retransmitting");
                            continue;
                        }

                        DebugOut("Timeout waiting for ACK, retransmitting");
                    }

                    return false;
                }
                finally
                {
                    // Closed and nulled under the lock, so ProcessAckNak never sets a closed
                    // event. A reply arriving after this finds null and only updates wasAcked.
                    lock (AckDestructLock)
                    {
                        _ackEvent.Close();
                        _ackEvent = null;
                    }
                }
            }
        }

        TextWriter _debugOutput;

        public TextWriter DebugOutput
        {
            get { return _debugOutput; }
            // TextWriter.Null is stored as null, so DebugOut skips it as if no writer were set.
            set { _debugOutput = (value == TextWriter.Null) ? null : value; }
        }

        /// <summary>
        /// Sends the text to the debug writer and, at Debug2 level, to the logger; either may be
        /// absent.
        /// </summary>
        private void DebugOut(string message)
        {
            var dOut = _debugOutput;
            if (dOut != null)
                dOut.WriteLine(message);
            if (logger != null)
                logger.LogMessage(MsrLib.Logging.MsrLogLevel.Debug2, message);
        }

        private void DebugOut(string format, params object[] args)
        {
            var dOut = _debugOutput;
            if (dOut != null)
                dOut.WriteLine(format, args);
            if (logger != null)
                logger.LogMessage(MsrLib.Logging.MsrLogLevel.Debug2, format, args);
        }

        /// <summary>
        /// Equal when both references are the same (including both null), or when the lengths and
        /// every byte match.
        /// </summary>
        static bool ArraysEqual(byte[] a, byte[] b)
        {
            if (a == b)
                return true;

            if (a == null || b == null)
                return false;

            if (a.Length != b.Length)
                return false;

            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Runs on the reading thread: records the reply and wakes a WriteMessage waiting on
        /// _ackEvent, if one is waiting.
        /// </summary>
        void ProcessAckNak(bool isAck)
        {
            DebugOut("Got {0}", isAck ? "ACK" : "NAK");
            lock (AckDestructLock)
            {
                wasAcked = isAck;
                if (_ackEvent != null)
                    _ackEvent.Set();
            }
        }

        /// <summary>
        /// Reused across calls and sized once from the stream's PreferredReceiveBufferLength.
        /// </summary>
        byte[] readbuf;

        /// <summary>
        /// Returns the next complete frame's payload without STX, ETX or LRC, or null when the
        /// stream read returns 0 or less. Parser state lives in fields, so a frame split across
        /// reads resumes where it stopped. ACK and NAK bytes between frames are consumed here.
        /// Concurrent callers would share those fields, so only one thread should call this at a
        /// time.
        /// </summary>
        public byte[] ReadMessage()
        {
            if (readbuf == null)
                readbuf = new byte[_is.PreferredReceiveBufferLength];

            for (; ; )
            {
                byte[] readBuffer;
                int readCount;
                // Bytes left over after the previously returned frame are processed before any new
                // stream read.
                if (_peekBuf != null)
                {
                    readBuffer = _peekBuf;
                    _peekBuf = null;
                    readCount = readBuffer.Length;
                }
                else
                {
                    readBuffer = readbuf;
                    readCount = _is.Read(readBuffer, 0, readBuffer.Length);
                    if (readCount <= 0)
                        return null;
                }

                byte[] newMessage = null;

                for (int i = 0; i < readCount; i++)
                {
                    byte b = readBuffer[i];

                    switch (_readState)
                    {
                        case ReadMessageState.WaitSTX:
                            switch (b)
                            {
                                // An ACK also forgets the last received message, so an identical
                                // message after it is no longer dropped as a duplicate.
                                case 0x06: ProcessAckNak(true); _lastRxMsg = null; continue;
                                case 0x15: ProcessAckNak(false); continue;
                                // Any other byte opens a frame. That byte itself is not stored or
                                // counted in the LRC, matching WriteMessage, which leaves STX out
                                // of its LRC.
                                default:
                                    _curMessage = new List<byte>();
                                    _curMessageLrc = 0;
                                    _readState = ReadMessageState.WaitETX;
                                    continue;
                            }
                        case ReadMessageState.WaitETX:
                            // An STX inside a frame discards the partial frame and starts a new
                            // one.
                            if (b == 0x02)
                            {
                                // Start of new message in middle of message...shouldn't happen
                                DebugOut("Got unexpected STX while reading a message ({0} bytes)", _curMessage.Count);

                                _curMessage = new List<byte>();
                                _curMessageLrc = 0;
                                _readState = ReadMessageState.WaitETX;
                                continue;
                            }

                            // ETX is folded into the running LRC before the check below, as
                            // WriteMessage does.
                            _curMessageLrc ^= b;

                            if (b == 0x03)
                            {
                                _readState = ReadMessageState.WaitLRC;
                                continue;
                            }

                            _curMessage.Add(b);
                            continue;
                        case ReadMessageState.WaitLRC:
                            // The next state is set first, so both the bad-LRC path and the good
                            // path return to waiting for a new frame.
                            _readState = ReadMessageState.WaitSTX;

                            _curMessageLrc ^= b;
                            // The XOR of payload, ETX and received LRC is zero exactly when the
                            // LRC matches.
                            if (_curMessageLrc != 0)
                            {
                                DebugOut("Received message with invalid LRC");

                                // Send a NAK and discard the message
                                _is.Write(NakBuf, 0, 1);
                                continue;
                            }

                            byte[] msg = _curMessage.ToArray();
                            // Only dmsg, the trace copy, is scrubbed; P2PEScrub may swap it for a
                            // masked copy, while the returned msg keeps the original bytes.
                            byte[] dmsg = msg;
                            if (P2PEFailsafe)
                                P2PEScrub(ref dmsg);
                            DebugOut("Rx: {0}", new RbaUtil.PrintableString(dmsg));

                            // Send an ACK and process the message
                            _is.Write(AckBuf, 0, 1);
                            DebugOut("Tx: ACK");

                            // Dedup: Block an exact duplicate message for 30 seconds
                            if (ArraysEqual(msg, _lastRxMsg) && _lastRxExpires > DateTime.UtcNow)
                            {
                                DebugOut("Dropping duplicate message");
                                continue;
                            }

                            newMessage = msg;
                            _lastRxMsg = (byte[])msg.Clone();
                            _lastRxExpires = DateTime.UtcNow.AddSeconds(30);

                            // Steps past the LRC byte; anything after it in this read is saved in
                            // _peekBuf for the next call.
                            if (++i < readCount)
                            {
                                byte[] tmpBuf = new byte[readCount - i];
                                Array.Copy(readBuffer, i, tmpBuf, 0, readCount - i);
                                _peekBuf = tmpBuf;
                            }

                            return newMessage;
                    }
                }
            }
        }

        /// <summary>
        /// The setter stores 0 or -1, and the getter treats any nonzero value as on.
        /// </summary>
        public bool P2PEFailsafe
        {
            get { return (_p2peFailsafe != 0); }
            set { _p2peFailsafe = value ? -1 : 0; }
        }

        private delegate void ScrubFunc(RbaMessageScrubber scrubber);

        /// <summary>
        /// Picks a scrubber from the first two ASCII characters of the message: "19" and "86" share
        /// one, as do "23" and "87", and "29", "33" and "50" have their own. Any other prefix gets
        /// null and the message is left as is. A message shorter than two bytes throws here, which
        /// P2PEScrub catches.
        /// </summary>
        private static ScrubFunc GetScrubFunc(byte[] msg)
        {
            switch (msg[0])
            {
                case (byte)'1':
                    switch (msg[1])
                    {
                        case (byte)'9': return Scrub19_86;
                    }
                    break;
                case (byte)'2':
                    switch (msg[1])
                    {
                        case (byte)'3': return Scrub23_87;
                        case (byte)'9': return Scrub29;
                    }
                    break;
                case (byte)'3':
                    switch (msg[1])
                    {
                        case (byte)'3': return Scrub33;
                    }
                    break;
                case (byte)'5':
                    switch (msg[1])
                    {
                        case (byte)'0': return Scrub50;
                    }
                    break;
                case (byte)'8':
                    switch (msg[1])
                    {
                        case (byte)'6': return Scrub19_86;
                        case (byte)'7': return Scrub23_87;
                    }
                    break;
            }

            return null;
        }

        /// <summary>
        /// Track1 starts after the first 0x1C byte; without one, nothing is masked.
        /// </summary>
        private static void Scrub19_86(RbaMessageScrubber scrubber)
        {
            int pos = scrubber.IndexOf(0x1C, 0);
            if (pos < 0)
                return;

            DoScrubTrack1FSTrack2(scrubber, pos + 1);
        }

        /// <summary>
        /// Track data starts at index 5. Messages shorter than six bytes are skipped, and ones
        /// starting with '8' must contain a 0x1C byte.
        /// </summary>
        private static void Scrub23_87(RbaMessageScrubber scrubber)
        {
            if (scrubber.Length < 6)
                return;

            if (scrubber.ScrubbedMessage[0] == (byte)'8' && scrubber.IndexOf(0x1C, 0) < 0)
                return;

            DoScrubTrack1FSTrack2(scrubber, 5);
        }

        /// <summary>
        /// Needs at least 21 bytes, a payload of 10 after the first 11. Bytes 5 to 10 name the
        /// field. Track1 data from index 11 is always masked, and track2 only when its payload is
        /// under 45 bytes.
        /// </summary>
        private static void Scrub29(RbaMessageScrubber scrubber)
        {
            byte[] msg = scrubber.ScrubbedMessage;

            int paylen = msg.Length - 11;
            if (paylen < 10)
                return;

            string fieldType = RbaMsrDevice.RbaEncoding.GetString(msg, 5, 6);
            if (fieldType == RbaMsrDevice.RbaVar_Track1)
            {
                scrubber.ScrubTrack1(11, msg.Length);
                return;
            }

            if (fieldType == RbaMsrDevice.RbaVar_Track2 && paylen < 45)
            {
                scrubber.ScrubTrack2(11, msg.Length);
                return;
            }
        }

        /// <summary>
        /// Track1 runs from t1_start to the end GetFieldEnd reports and is masked only if longer
        /// than 10 bytes. Track2 begins one byte after that end and is masked only if 11 to 45
        /// bytes long. For example, t2_start 30 and t2_end 67 give 37 bytes, which is masked.
        /// </summary>
        private static void DoScrubTrack1FSTrack2(RbaMessageScrubber scrubber, int t1_start)
        {
            int t1_end = scrubber.GetFieldEnd(t1_start);
            if (t1_end > t1_start + 10)
                scrubber.ScrubTrack1(t1_start, t1_end);

            int t2_start = t1_end + 1;
            int t2_end = scrubber.GetFieldEnd(t2_start);
            if (t2_end > t2_start + 10 && t2_end <= t2_start + 45)
                scrubber.ScrubTrack2(t2_start, t2_end);
        }

        /// <summary>
        /// The character after the first '@' picks the data type, and the data begins one byte
        /// after that character. 'H', 'X' and 'h' mask the data as track1. 'D', 'T' and 'd' mask it
        /// as track2 only if it is shorter than 45 bytes, otherwise nothing is masked. Any other
        /// character masks the whole field as a range.
        /// </summary>
        private static void Scrub50(RbaMessageScrubber scrubber)
        {
            byte[] msg = scrubber.ScrubbedMessage;

            int pos = scrubber.IndexOf(0x40, 0);      //'@'
            if (pos < 0)
                return;

            pos++;

            int start = pos + 1;
            int end = scrubber.GetFieldEnd(start);
            switch (msg[pos])
            {
                case (byte)'H':
                case (byte)'X':
                case (byte)'h':
                    scrubber.ScrubTrack1(start, end);
                    return;
                case (byte)'D':
                case (byte)'T':
                case (byte)'d':
                    if (end - start < 45)
                    {
                        scrubber.ScrubTrack2(start, end);
                        return;
                    }
                    break;
                default:
                    scrubber.ScrubRange(start, end);
                    break;
            }

        }

        /// <summary>
        /// Skips the first field, then walks each following field. A field of at least 18 bytes
        /// whose second byte is 0x35 is masked from after its first 'h' to the field end. It is
        /// masked as track2 (passing 0x44) when its third byte is 0x37, or as a PAN when it is
        /// 0x41.
        /// </summary>
        private static void Scrub33(RbaMessageScrubber scrubber)
        {
            byte[] msg = scrubber.ScrubbedMessage;

            int i = scrubber.GetFieldEnd(0) + 1;

            int end = msg.Length;
            while (i < msg.Length)
            {
                end = scrubber.GetFieldEnd(i);
                int tlen = end - i;
                if (tlen >= 18)
                {
                    if (msg[i + 1] == 0x35)
                    {
                        int loff = scrubber.IndexOf((byte)'h', i);
                        switch (msg[i + 2])
                        {
                            case 0x37:
                                scrubber.ScrubTrack2(loff + 1, end, 0x44);
                                break;
                            case 0x41:
                                scrubber.ScrubPan(loff + 1, end);
                                break;
                        }
                    }
                }

                // Continues after the separator that ended this field.
                i = end + 1;
            }
        }

        /// <summary>
        /// Replaces msg with the scrubber's copy and returns true only when the scrubber forked the
        /// message. If scrubbing throws, the error is logged at Critical level and msg becomes a
        /// copy with every byte from index 3 on set to '*', so a failed scrub still yields a masked
        /// trace.
        /// </summary>
        bool P2PEScrub(ref byte[] msg)
        {
            bool shortckt = false;

            try
            {
                var scrubFunc = GetScrubFunc(msg);
                if (scrubFunc == null)
                    return false;

                var scrubber = new RbaMessageScrubber(msg);

                scrubFunc(scrubber);

                if (scrubber.Forked)
                {
                    msg = scrubber.ScrubbedMessage;
                    return true;
                }

                return false;
            }
            catch (Exception e)
            {
                Logger.LogMessage(MsrLib.Logging.MsrLogLevel.Critical, "Unhandled exception in P2PE failsafe scrub: {0}", e);

                // Now do the redaction
                if (!shortckt)
                    msg = (byte[])msg.Clone();
                for (int i = 3; i < msg.Length; i++)
                {
                    msg[i] = (byte)'*';
                }
                return true;
            }
        }

        private bool wasAcked;

        ManualResetEvent _ackEvent;

        /// <summary>
        /// Milliseconds WriteMessage waits for an ACK on each attempt.
        /// </summary>
        const int AckTimeout = 15000;

        /// <summary>
        /// IAsyncResult for BeginReadMessage: the pool thread completes it through SetCompleted,
        /// and EndReadMessage waits on it through WaitForResult.
        /// </summary>
        private class AsyncReadMessageOperation : IAsyncResult
        {
            AsyncCallback _callback;
            object _asyncState;
            ManualResetEvent _asyncWaitHandle;
            bool _completedSynchronously;
            bool _isCompleted;

            Exception _exception;
            byte[] _result;

            /// <summary>
            /// With isCompleted true, the operation completes at once and reports
            /// CompletedSynchronously; BeginReadMessage passes false.
            /// </summary>
            public AsyncReadMessageOperation(AsyncCallback callback, object asyncState, byte[] result, bool isCompleted)
            {
                _callback = callback;
                _asyncState = asyncState;
                if (isCompleted)
                {
                    _completedSynchronously = true;
                    SetCompleted(result, null);
                }
            }

            public byte[] Result
            {
                get { return _result; }
            }

            /// <summary>
            /// Result and exception are stored before the lock, so a waiter woken by the handle
            /// sees them. The handle is set and _isCompleted raised under the same lock
            /// EnsureWaitHandle uses, so a handle created concurrently either starts signalled or
            /// is set here. The callback runs inside that lock.
            /// </summary>
            public void SetCompleted(byte[] result, Exception ex)
            {
                _result = result;
                _exception = ex;
                lock (this)
                {
                    if (_asyncWaitHandle != null)
                        _asyncWaitHandle.Set();
                    _isCompleted = true;
                    if (_callback != null)
                        _callback(this);
                }
            }

            /// <summary>
            /// Creates the handle lazily with a double check. It starts signalled if the operation
            /// has already completed, so a late waiter does not block.
            /// </summary>
            private WaitHandle EnsureWaitHandle()
            {
                if (_asyncWaitHandle != null)
                    return _asyncWaitHandle;

                lock (this)
                {
                    if (_asyncWaitHandle != null)
                        return _asyncWaitHandle;
                    _asyncWaitHandle = new ManualResetEvent(_isCompleted);
                }

                return _asyncWaitHandle;
            }

            #region IAsyncResult Members

            public object AsyncState
            {
                get { return _asyncState; }
                set { _asyncState = value; }
            }

            public WaitHandle AsyncWaitHandle
            {
                get { return EnsureWaitHandle(); }
            }

            public bool CompletedSynchronously
            {
                get { return _completedSynchronously; }
                set { _completedSynchronously = value; }
            }

            public bool IsCompleted
            {
                get { return _isCompleted; }
                set { _isCompleted = value; }
            }

            #endregion

            /// <summary>
            /// Returns at once when complete; otherwise waits on the handle, creating it if needed.
            /// </summary>
            private void DoWaitForResult()
            {
                if (_isCompleted)
                    return;

                lock (this)
                {
                    if (_isCompleted)
                        return;
                }

                AsyncWaitHandle.WaitOne();
            }

            public byte[] WaitForResult()
            {
                DoWaitForResult();
                if (_exception != null)
                    throw _exception;
                return Result;
            }
        }

        private enum ReadMessageState
        {
            WaitSTX,
            WaitETX,
            WaitLRC,
        }

        /// <summary>
        /// The last delivered message and the time its duplicate block ends, 30 seconds after
        /// receipt.
        /// </summary>
        private byte[] _lastRxMsg;
        private DateTime _lastRxExpires;

        private ReadMessageState _readState;

        /// <summary>
        /// Bytes that followed the last returned frame in the same read; the next ReadMessage
        /// consumes them first.
        /// </summary>
        private byte[] _peekBuf;

        private List<Byte> _curMessage;
        /// <summary>
        /// Running XOR of the current frame's payload bytes and ETX.
        /// </summary>
        private byte _curMessageLrc;
    }
}
