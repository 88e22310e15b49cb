/*
 * Runs a framed byte protocol over a TeliumStreamBase. Outgoing payloads are wrapped as STX,
 * payload, ETX and an XOR check byte, and are resent up to three times until they are ACKed.
 * PumpInput reads bytes, rebuilds incoming frames with a state machine, answers each frame with
 * ACK or NAK and hands new frames to MessageReceived. The writer and the reader meet through
 * _ackEvent and wasAcked: WriteMessage waits on the event and PumpInput sets it when ACK, CAN or
 * NAK arrives, so WriteMessage can only succeed while another thread keeps PumpInput running.
 * Payloads that begin with the F0/F1 prefix carry a length and are read by count rather than up to
 * ETX.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using static ObviRia.RbaUtil;
using MsrLib.Logging;

namespace ObviRia
{
    internal class CpxCommManager {
        const byte STX = 0x02;
        const byte ETX = 0x03;
        const byte ACK = 0x06;
        const byte NAK = 0x15;
        const byte CAN = 0x18;
        const byte ENQ = 0x05;

        /// <summary>
        /// Milliseconds allowed between reads once a length-prefixed frame has reached its length
        /// field; past that, the partial frame is dropped.
        /// </summary>
        const int MidMessageTimeout = 1000;
        /// <summary>
        /// How long each of WriteMessage's three send attempts waits for ACK or NAK, in
        /// milliseconds.
        /// </summary>
        const int AckTimeout = 750;
        protected const int EmvAckTimeout = 1250;

        public const int CommandTimeout = 1500;
        public const int EmvCommandTimeout = 3500;

        IMsrLogger logger;

        bool deviceRemovedHooked = false;
        event EventHandler deviceRemovedHandlers;

        /// <summary>
        /// Set by the reader under AckDestructLock and read by WriteMessage once its event fires.
        /// </summary>
        bool wasAcked = false;
        ManualResetEvent _ackEvent;
        /// <summary>
        /// Command byte of the latest SmartCard-type message built by WriteF0Message; 0 until one
        /// is sent.
        /// </summary>
        byte _lastSmartCardCommand = 0;

        /// <summary>
        /// WriteMessageLock serializes whole transmissions, including their retry loop.
        /// AckDestructLock guards creating, setting and closing _ackEvent, so the reader never sets
        /// an event that WriteMessage has already closed.
        /// </summary>
        readonly object WriteMessageLock = new object();
        readonly object AckDestructLock = new object();

        System.IO.TextWriter _debugOutput = null;
        bool _enableDebugOutput = true;
        static readonly byte[] NakBuf = { NAK };
        static readonly byte[] AckBuf = { ACK };

        /// <summary>
        /// Copy of the last accepted incoming payload, and the moment (30 seconds after receipt)
        /// when it stops counting for duplicate detection.
        /// </summary>
        byte[] _lastRxMsg = null;
        DateTime _lastRxExpires = DateTime.MinValue;
        /// <summary>
        /// Parser state is kept across reads and PumpInput calls, so one frame may span several
        /// reads.
        /// </summary>
        ReadMessageState _readState = ReadMessageState.WaitSTX;
        private TeliumStreamBase _is;
        /// <summary>
        /// Volatile because another thread sets it while PumpInput loops.
        /// </summary>
        private volatile bool _abortReadPump;
        /// <summary>
        /// _fxTimeoutTime is a TickCount deadline; _fxPayloadLeft counts the payload bytes still to
        /// read in a length-prefixed frame.
        /// </summary>
        int _fxTimeoutTime = 0;
        int _fxPayloadLeft = 0;

        /// <summary>
        /// _curMessage collects the payload of the frame in progress, without STX, ETX or the check
        /// byte. _curMessageLrc XORs every byte after STX, including ETX and the check byte, so an
        /// intact frame ends at zero.
        /// </summary>
        List<byte> _curMessage = null;
        byte _curMessageLrc = 0;
        byte[] readbuf = null;

        /// <summary>
        /// WaitETX_F, WaitETX_01 and WaitETX_Dot match the three-byte prefix at the start of a
        /// payload. The length and payload states come last, so a single &gt;= WaitFxLength1
        /// comparison tells whether a length-prefixed frame is in progress.
        /// </summary>
        private enum ReadMessageState
        {
            WaitSTX = 0,
            WaitETX = 1,
            WaitLRC = 2,
            WaitETX_F = 3,
            WaitETX_01 = 4,
            WaitETX_Dot = 5,
            WaitFxLength1 = 6,
            WaitFxLength2 = 7,
            WaitFxPayload = 8,
        }

        protected enum ReadMessageType {
            Normal = 0,
            SingleByte = 1,
            F0 = 2,
            F1 = 3,
        }
        /// <summary>
        /// Set while the prefix is parsed and passed to the ACK, NAK and delivery hooks.
        /// </summary>
        ReadMessageType _msgType = ReadMessageType.Normal;

        TeliumMessageReceivedCallback _messageReceived;

        public enum PumpInputResult
        {
            EOF = 1,
            Aborted = 2,
            IOError = 3,
        }

        /// <summary>
        /// Written as the type byte of an F0 message; SmartCard also records the command in
        /// LastSmartCardCommand.
        /// </summary>
        public enum F0MessageType : byte
        {
            Msr = 4,
            MsrSmartCard = 5,
            SmartCard = 7,
        }

        public CpxCommManager(IMsrLogger logger, TeliumStreamBase stream)
        {
            this.Logger = logger;
            this._is = stream;
        }

        /// <summary>
        /// PumpInput checks this flag only before each read. A read that is already blocked
        /// therefore finishes, and its bytes are parsed, before the pump returns Aborted. Nothing
        /// in this class clears the flag.
        /// </summary>
        public void AbortReadPumpAfterNextRead() {
            _abortReadPump = true;
        }

        void WriteToStream(byte[] buffer, int offset, int count) {
            _is.Write(buffer, offset, count);
        }
        int ReadFromStream(byte[] buffer, int offset, int count) {
            return _is.Read(buffer, offset, count);
        }


        public IMsrLogger Logger
        {
            get { return logger; }
            set { logger = value; }
        }

        public TeliumStreamBase UnderlyingStream {
            get { return _is; }
        }

        /// <summary>
        /// Subscribes to the stream's DeviceRemoved only when the first handler is added and
        /// unsubscribes when the last one is removed, so the stream is hooked only while someone
        /// listens.
        /// </summary>
        public event EventHandler DeviceRemoved {
            add {
                lock (this) {
                    deviceRemovedHandlers += value;
                    if (!deviceRemovedHooked) {
                        this._is.DeviceRemoved += _is_DeviceRemoved;
                        deviceRemovedHooked = true;
                    }
                }
            }
            remove {
                lock (this) {
                    deviceRemovedHandlers -= value;
                    if (deviceRemovedHandlers == null) {
                        this._is.DeviceRemoved -= _is_DeviceRemoved;
                        deviceRemovedHooked = false;
                    }
                }
            }
        }
        /// <summary>
        /// Re-raises the event with this manager as the sender; copying the delegate first avoids
        /// calling null if the last handler is removed at the same moment.
        /// </summary>
        void _is_DeviceRemoved(object sender, EventArgs e) {
            var evt = deviceRemovedHandlers;
            if (evt != null)
                evt(this, e);
        }
        public void Dispose() {
            _is.Close();
        }

        /// <summary>
        /// Contains the command number for the last smart card related command
        /// </summary>
        public byte LastSmartCardCommand {
            get { return this._lastSmartCardCommand; }
        }

        /// <summary>
        /// Builds the payload that PumpInput's length-prefixed parsing expects: prefix bytes 0x46
        /// 0x30 0x2E, a big-endian 16-bit length covering the type, timeout and command bytes plus
        /// data_e, the type byte, the timeout as big-endian 16 bits with higher bits dropped, the
        /// command byte, then data_e. Example: two data bytes give an 11-byte payload with length 6
        /// (msg[3]=0, msg[4]=6), and a timeout of 3500 gives 0x0D 0xAC. WriteMessage adds the
        /// framing.
        /// </summary>
        public bool WriteF0Message(F0MessageType msgType, int timeout, byte cmd, byte[] data_e) {
            // Null data is sent as an empty data part.
            if (data_e == null) data_e = new byte[0];

            byte[] msg = new byte[9 + data_e.Length];
            int payloadLength = 4 + data_e.Length;
            msg[0] = 0x46;
            msg[1] = 0x30;
            msg[2] = 0x2E;
            msg[3] = (byte)(payloadLength >> 8);
            msg[4] = (byte)(payloadLength);
            msg[5] = (byte)(msgType);
            msg[6] = (byte)(timeout >> 8);
            msg[7] = (byte)(timeout);
            msg[8] = (byte)(cmd);
            data_e.CopyTo(msg, 9);

            // Recorded before sending, so it changes even if the write is never acknowledged.
            if (msgType == F0MessageType.SmartCard)
                this._lastSmartCardCommand = cmd;

            return WriteMessage(msg, 0, msg.Length);
        }
        public bool WriteMessage(string message) {
            byte[] msgChars = CpxEncoding.Instance.GetBytes(message);
            return WriteMessage(msgChars, 0, msgChars.Length);
        }
        public bool WriteMessage(byte[] buf) {
            return WriteMessage(buf, 0, buf.Length);
        }
        /// <summary>
        /// Frame layout: STX, payload, ETX, then a check byte that XORs ETX with every payload
        /// byte, leaving STX out. Example: payload 0x31 gives 02 31 03 32, because 0x03^0x31 =
        /// 0x32.
        /// </summary>
        protected static byte[] CreateFramedMessage(byte[] buffer, int offset, int count) {
            byte[] message = new byte[count + 3];

            message[0] = STX;
            System.Array.Copy(buffer, offset, message, 1, count);
            message[count + 1] = ETX;
            byte messageLRC = ETX;

            for (int i = 1; i < count + 1; i++) {
                messageLRC ^= message[i];
            }
            message[count + 2] = messageLRC;

            return message;
        }
        /// <summary>
        /// Shows only the payload when the buffer looks like a frame (it starts with STX and has at
        /// least three bytes); otherwise it shows the whole buffer, so single ACK or NAK bytes
        /// print as they are.
        /// </summary>
        string FormatTxMessage(byte[] message, int offset, int count) {
            if (count < 3 || message[offset] != 0x02) {
                return PrintableString2.CreatePrintableString(message, offset, count, true);
            }
            return PrintableString2.CreatePrintableString(message, offset + 1, count - 3, true);
        }
        /// <summary>
        /// Strips STX, ETX and the check byte for display only when the buffer starts with STX and
        /// is longer than three bytes.
        /// </summary>
        string FormatRxMessage(byte[] message, int offset, int count) {
            if (count > 3 && message[offset] == 0x02) {
                offset++;
                count -= 3;
            }
            return PrintableString2.CreatePrintableString(message, offset, count, true);
        }

        /// <summary>
        /// Callers must hold WriteMessageLock; WriteMessage calls this inside its own lock on each
        /// attempt.
        /// </summary>
        void WriteRawMessageUnlocked(byte[] message) {
            DebugOut("{0,8} Tx: {1}", "", this.FormatTxMessage(message, 0, message.Length));
            WriteToStream(message, 0, message.Length);
        }
        protected void WriteRawMessage(byte[] message) {
            lock (WriteMessageLock) {
                WriteRawMessageUnlocked(message);
            }
        }
        /// <summary>
        /// Frames the payload and sends it once without waiting for any ACK, still serialized with
        /// other writes.
        /// </summary>
        protected void WriteMessageNoAck(byte[] buffer, int offset, int count) {
            byte[] message = CreateFramedMessage(buffer, offset, count);
            WriteRawMessage(message);
        }

        /// <summary>
        /// Sends the frame and waits AckTimeout for the reader thread to signal. A NAK resets the
        /// event and resends; a timeout just resends. Returns true as soon as an attempt is
        /// acknowledged (an incoming CAN counts as an ACK) and false after three failed attempts.
        /// </summary>
        public bool WriteMessage(byte[] buffer, int offset, int count) {
            byte[] message = CreateFramedMessage(buffer, offset, count);
            int remainingTries;

            lock (WriteMessageLock) {
                try {
                    lock (AckDestructLock) {
                        this.wasAcked = false;
                        // A fresh, unsignaled event on each call, so an ACK that arrived before
                        // this write cannot satisfy it.
                        this._ackEvent = new ManualResetEvent(false);
                    }

                    for (remainingTries = 3; remainingTries > 0; remainingTries--) {
                        this.WriteRawMessageUnlocked(message);
                        if (_ackEvent.WaitOne(CpxCommManager.AckTimeout, false)) {
                            if (this.wasAcked)
                                return true;
                            DebugOut("Got NAK, retransmitting");
                            // Only needed after a NAK; after a timeout the event was never set.
                            _ackEvent.Reset();
                        } else {
                            DebugOut("Timeout waiting for ACK, retransmitting");
                        }
                    }
                } finally {
                    // Closed under AckDestructLock so ProcessAckNak cannot set it after Close.
                    // Nulling it means later ACKs that arrive with no write pending change only
                    // wasAcked.
                    lock (AckDestructLock) {
                        this._ackEvent.Close();
                        this._ackEvent = null;
                    }
                }
            }
            return false;
        }
        
        public bool EnableDebugOutput {
            get { return this._enableDebugOutput; }
            set { this._enableDebugOutput = value; }
        }
        public System.IO.TextWriter DebugOutput {
            get { return this._debugOutput; }
            // TextWriter.Null is stored as null, so DebugOut falls back to the logger instead of
            // writing to nowhere.
            set { this._debugOutput = (value == System.IO.TextWriter.Null) ? null : value; }
        }

        /// <summary>
        /// A set DebugOutput takes precedence. The logger is used only when no writer is set, and
        /// only at Debug4. Nothing is written while EnableDebugOutput is false.
        /// </summary>
        protected void DebugOut(string message) {
            if (!EnableDebugOutput) return;
            System.IO.TextWriter tw = this._debugOutput;
            if (tw != null) {
                tw.WriteLine(message);
                return;
            }
            if (logger != null && logger.WillLog(MsrLogLevel.Debug4)) {
                logger.LogMessage(MsrLogLevel.Debug4, message);
            }
        }
        /// <summary>
        /// Formats only for the TextWriter; the logger receives the format and the arguments as
        /// they are.
        /// </summary>
        protected void DebugOut(string format, params object[] args) {
            if (!EnableDebugOutput) return;
            System.IO.TextWriter tw = this._debugOutput;
            if (tw != null) {
                string message = string.Format(format, args);
                tw.WriteLine(message);
                return;
            }
            if (logger != null && logger.WillLog(MsrLogLevel.Debug4)) {
                logger.LogMessage(MsrLogLevel.Debug4, format, args);
            }
        }

        /// <summary>
        /// Equal when both are the same reference (including both null), or when they have the same
        /// length and bytes.
        /// </summary>
        static bool ArraysEqual(byte[] a, byte[] b) {
            if (a == b) return true;
            if (a == null || b == null) return false;
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) {
                if (a[i] != b[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Called only from PumpInput. With no write pending, _ackEvent is null and only wasAcked
        /// changes.
        /// </summary>
        void ProcessAckNak(bool isAck) {
            lock (AckDestructLock) {
                this.wasAcked = isAck;
                if (_ackEvent != null) _ackEvent.Set();
            }
        }

        protected virtual void OnDuplicateMessageReceived(ReadMessageType msgType, byte[] message) {
            DebugOut("Dropping duplicate message");
        }

        /// <summary>
        /// The default delivery drops msgType and passes only the payload bytes to the callback;
        /// for CAN this is a one-byte array.
        /// </summary>
        protected virtual void OnMessageReceived(ReadMessageType msgType, byte[] message) {
            TeliumMessageReceivedCallback cb = this.MessageReceived;
            if (cb != null) cb(this, message);
        }

        public TeliumMessageReceivedCallback MessageReceived {
            get { return this._messageReceived; }
            set { this._messageReceived = value; }
        }

        /// <summary>
        /// A message equal to the last accepted one within its 30-second window is a duplicate.
        /// Incoming ACK and CAN bytes clear the stored message, so a repeat after either of them is
        /// delivered again.
        /// </summary>
        protected virtual bool IsDuplicateMessage(ReadMessageType msgType, byte[] message) {
            return ArraysEqual(message, this._lastRxMsg) && this._lastRxExpires > DateTime.UtcNow;
        }

        /// <summary>
        /// Writes the ACK straight to the stream without WriteMessageLock. WriteMessage holds that
        /// lock while it waits for this reader to see an ACK, so taking the lock here would stall
        /// the reader behind that wait.
        /// </summary>
        void SendStandardAck() {
            WriteToStream(CpxCommManager.AckBuf, 0, 1);
            DebugOut("{0,8} Tx: {1}", "", FormatTxMessage(CpxCommManager.AckBuf, 0, 1));
        }

        /// <summary>Send an ACK in response to a message.</summary>
        protected virtual void SendAck(ReadMessageType msgType, byte[] message) {
            SendStandardAck();
        }

        /// <summary>
        /// Sent outside WriteMessageLock for the same reason as SendStandardAck.
        /// </summary>
        protected virtual void SendNak(ReadMessageType msgType, byte[] message) {
            WriteToStream(CpxCommManager.NakBuf, 0, 1);
            DebugOut("{0,8} Tx: {1}", "", FormatTxMessage(CpxCommManager.NakBuf, 0, 1));
        }

        /// <summary>
        /// Blocks the calling thread, reading and parsing until the pump is aborted, the stream
        /// returns 0 (EOF) or a negative count (IOError). The ACKs and NAKs that WriteMessage waits
        /// for are only noticed here.
        /// </summary>
        public PumpInputResult PumpInput()
        {
            // Allocated once, at the stream's preferred size, and reused across calls.
            if (this.readbuf == null) this.readbuf = new byte[_is.PreferredReceiveBufferLength];

            int curReadPos, nextReadMax;
            while (true)
            {
                if (_abortReadPump) return PumpInputResult.Aborted;
                nextReadMax = this.readbuf.Length;
                int readRet = ReadFromStream(this.readbuf, 0, nextReadMax);
                if (readRet <= 0) {
                    if (readRet == 0) return PumpInputResult.EOF;
                    return PumpInputResult.IOError;
                }

                // The mid-message timeout applies only to length-prefixed frames that have reached
                // their length field. It is checked once per read, before the new bytes are
                // parsed, and each read that arrives in time moves the deadline 1000 ms later.
                if(this._readState >= ReadMessageState.WaitFxLength1)
                {
                    // Comparing the difference rather than the raw values keeps the check right
                    // when TickCount wraps past int.MaxValue.
                    int now = System.Environment.TickCount;
                    // Check for a timeout in the middle of a message
                    // Timeout if TickCount a *later* time than the end of our timeout period
                    if(now - this._fxTimeoutTime >= 0)
                    {

                        if (logger != null)
                            logger.LogMessage(MsrLogLevel.Information, "Timeout mid-message in state {0} / payloadLeft {1}", this._readState, this._fxPayloadLeft);

                        // Drops the partial frame; the bytes of this read are then parsed from
                        // WaitSTX.
                        this._readState = ReadMessageState.WaitSTX;
                        this._curMessage = null;

                    }
                    else
                    {
                        // Update timeout point
                        this._fxTimeoutTime = System.Environment.TickCount + MidMessageTimeout;
                    }
                }

                for (curReadPos = 0; curReadPos < readRet; curReadPos++)
                {
                    byte curByte = this.readbuf[curReadPos];


                    // Every byte is XORed in, including STX, ETX and the check byte. The STX value
                    // is cleared when a new frame starts below, so an intact frame leaves zero
                    // after its check byte.
                    this._curMessageLrc ^= curByte;

                    switch (_readState)
                    {
                        // Between frames, ACK, NAK, CAN and ENQ are handled as single bytes. Any
                        // other byte, not only STX, leaves the switch and starts a new frame.
                        case ReadMessageState.WaitSTX:
                            // ENQ is answered with ACK and otherwise ignored.
                            if (curByte == ENQ)
                            {
                                DebugOut("{0,8} Rx: [ENQ]", "");
                                SendStandardAck();
                                continue;
                            }
                            else if (curByte == CAN)
                            {
                                // CAN completes a pending write the way an ACK does, and is also
                                // reported to MessageReceived as a one-byte message.
                                DebugOut("{0,8} Rx: [CAN]", "");
                                this.ProcessAckNak(true);
                                this._lastRxMsg = null;
                                this.OnMessageReceived(ReadMessageType.SingleByte, new byte[] { curByte });
                                continue;
                            }
                            else if (curByte == ACK)
                            {
                                DebugOut("{0,8} Rx: [ACK]", "");
                                this.ProcessAckNak(true);
                                this._lastRxMsg = null;
                                continue;
                            }
                            else if (curByte == NAK)
                            {
                                DebugOut("{0,8} Rx: [NAK]", "");
                                this.ProcessAckNak(false);
                                continue;
                            }
                            else break;

                        // Right after the start byte: a payload that begins 0x46, then 0x30 or
                        // 0x31, then 0x2E is read as a length-prefixed F0 or F1 frame. Any
                        // mismatch falls back to plain ETX-terminated parsing of that same byte.
                        case ReadMessageState.WaitETX_F:
                            if (curByte == 0x46) {
                                _readState = ReadMessageState.WaitETX_01;
                                _curMessage.Add(curByte);
                                continue;
                            } else {
                                _readState = ReadMessageState.WaitETX;
                                goto case ReadMessageState.WaitETX;
                            }
                        case ReadMessageState.WaitETX_01:
                            if (curByte >= 0x30 && curByte <= 0x31) {
                                if (curByte == 0x30) this._msgType = ReadMessageType.F0;
                                else this._msgType = ReadMessageType.F1;
                                this._readState = ReadMessageState.WaitETX_Dot;
                                this._curMessage.Add(curByte);
                                continue;
                            } else {
                                _readState = ReadMessageState.WaitETX;
                                goto case ReadMessageState.WaitETX;
                            }
                        case ReadMessageState.WaitETX_Dot:
                            if (curByte == 0x2E) {
                                _readState = ReadMessageState.WaitFxLength1;
                                this._fxTimeoutTime = System.Environment.TickCount + MidMessageTimeout;
                                this._curMessage.Add(curByte);
                                continue;
                            } else {
                                // Undoes the F0/F1 type set one byte earlier, because the prefix
                                // did not complete.
                                this._msgType = ReadMessageType.Normal;
                                _readState = ReadMessageState.WaitETX;
                                goto case ReadMessageState.WaitETX;
                            }

                        // Two length bytes, high byte first, give the number of payload bytes that
                        // follow; for example, 0x00 0x06 means six bytes.
                        case ReadMessageState.WaitFxLength1:
                            this._fxPayloadLeft = (curByte << 8);
                            _readState = ReadMessageState.WaitFxLength2;
                            this._fxTimeoutTime = System.Environment.TickCount + MidMessageTimeout;
                            this._curMessage.Add(curByte);
                            continue;

                        case ReadMessageState.WaitFxLength2:
                            this._fxPayloadLeft |= curByte;
                            _readState = ReadMessageState.WaitFxPayload;
                            // Grows the list once so it can hold the whole payload.
                            if (this._curMessage.Capacity < this._curMessage.Count + this._fxPayloadLeft) this._curMessage.Capacity = this._curMessage.Count + this._fxPayloadLeft;
                            this._curMessage.Add(curByte);
                            continue;

                        // Payload bytes are taken by count, so STX or ETX values inside them are
                        // stored as data. Once the count runs out, the frame ends at the next ETX.
                        // A declared length of 0 still takes one byte here, since the first byte
                        // drops the count to -1.
                        case ReadMessageState.WaitFxPayload:
                            this._fxPayloadLeft--;
                            if (this._fxPayloadLeft <= 0) _readState = ReadMessageState.WaitETX;
                            this._curMessage.Add(curByte);
                            continue;

                        // In a plain frame, STX drops the frame in progress and starts a new one,
                        // and ETX moves on to reading the check byte.
                        case ReadMessageState.WaitETX:
                            if (curByte == STX)
                            {
                                DebugOut("Got unexpected STX while reading a message ({0} bytes)", this._curMessage.Count);
                            }
                            else if (curByte == ETX)
                            {
                                _readState = ReadMessageState.WaitLRC;
                                continue;
                            }
                            else
                            {
                                this._curMessage.Add(curByte);
                                continue;
                            }
                            
                            // Reached only on STX; it goes on to the frame-start code after the
                            // switch.
                            break;



                        // The check byte is already XORed into _curMessageLrc, so zero means the
                        // frame is intact. Example: frame 02 31 03 32 gives 0x31^0x03^0x32 = 0.
                        case ReadMessageState.WaitLRC:
                            _readState = ReadMessageState.WaitSTX;
                            byte[] message = this._curMessage.ToArray();

                            if (this._curMessageLrc != 0)
                            {
                                DebugOut("Received message with invalid LRC");
                                // A corrupt frame is NAKed and not delivered.
                                SendNak(this._msgType, message);
                            }
                            else
                            {
                                DebugOut("{0,8} Rx: {1}", "", FormatRxMessage(message, 0, message.Length));
                                // Frames are ACKed before the duplicate check, so a resent copy is
                                // still acknowledged even when it is dropped.
                                SendAck(this._msgType, message);
                                this._curMessage = null;

                                if (IsDuplicateMessage(this._msgType, message))
                                {
                                    OnDuplicateMessageReceived(this._msgType, message);
                                }
                                else
                                {
                                    // Stores a copy, so changes a handler makes to message do not
                                    // affect later comparisons.
                                    this._lastRxMsg = (byte[])message.Clone();
                                    this._lastRxExpires = DateTime.UtcNow.AddSeconds(30);
                                    OnMessageReceived(this._msgType, message);
                                }
                            }
                            continue;

                        default:
                            continue;
                    }

                    // Start of a new frame, reached from a start byte in WaitSTX or from STX
                    // inside a plain frame: the buffer and check are reset, and the F0/F1 prefix
                    // is looked for first.
                    this._curMessage = new List<byte>(32);
                    this._curMessageLrc = 0;
                    this._readState = ReadMessageState.WaitETX_F;
                    this._msgType = ReadMessageType.Normal;
                }
            }
        }
    }
}
