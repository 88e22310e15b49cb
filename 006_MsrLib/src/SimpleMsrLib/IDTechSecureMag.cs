/*
 * Drives an ID TECH magnetic stripe reader over HID: it recognizes supported devices by vendor and
 * product ID, reads card swipes, and reads or writes the reader's configuration. Swipes arrive
 * through a self-restarting asynchronous input-report read. Each report is dispatched by its
 * version byte to one of several parsers, and the result is raised as inserted, swiped and removed
 * events. Configuration commands are framed as STX, payload, ETX and an XOR LRC, then sent in
 * feature-report chunks. The reply is read back through a byte-level state machine whose parse
 * mode depends on the command. Successful field writes are cached in FieldCache so that repeated
 * identical writes are skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using MsrLib;

namespace SimpleMsrLib
{
	internal class IDTechSecureMag : HidCardReader
	{
		/// <summary>
		/// Per-device facts derived only from vendor and product ID: the reader's mode, and whether
		/// enhanced SecureKey report formats should be accepted.
		/// </summary>
		private struct IDTechReaderMetadata
		{
			public readonly HidCardReaderMode Mode;
			public readonly bool IsSecureKey;

			public IDTechReaderMetadata(HidCardReaderMode mode, bool isSecureKey)
			{
				this.Mode = mode;
				this.IsSecureKey = isSecureKey;
			}
		}

		/// <summary>
		/// Travels as the AsyncState of each input-report read, so the completion callback gets the
		/// device and the exact buffer that was filled.
		/// </summary>
		private class StripeReadAsyncState
		{
			public IHidDevice Dev;
			public byte[] Buffer;

			public StripeReadAsyncState()
			{
			}

			public StripeReadAsyncState(IHidDevice dev, byte[] buffer)
			{
				this.Dev = dev;
				this.Buffer = buffer;
			}
		}

		/// <summary>
		/// Result of one command exchange. Success is true only when the first reply byte is ACK
		/// (0x06), and StatusCode holds that raw byte either way. Data holds whatever
		/// ReadFeatureReport kept, which GetField later trims to the field value.
		/// </summary>
		public class ReaderReply
		{
			public bool Success;
			public int StatusCode;
			public byte[] Data;

			public ReaderReply()
			{
			}
		}

		[Flags]
		private enum EncryptionFlags : byte
		{
			CipherModeNone = 0,
			// AES and TDES are mutually exclusive cipher types.
			// Both may be combined with the hashed track mask bits and/or the KSN present bit
			CipherModeTDES = 0x01,
			CipherModeAES = 0x02,
			/// <summary>
			/// The low nibble selects the cipher. The high bits are independent presence flags
			/// tested one by one in ParseInputReport_Level3_0x87.
			/// </summary>
			CipherModeMask = 0x0f,
			Track1HashPresent = 0x10,
			Track2HashPresent = 0x20,
			KSNPresent = 0x40
		}

		private readonly IDTechReaderMetadata _metadata;

		/// <summary>
		/// Selects how ReadFeatureReport walks the reply after STX. ReadFeature expects id, length
		/// and data groups; SetFeature only collects bytes until ETX; RawString keeps everything up
		/// to ETX.
		/// </summary>
		protected class ReadFeatureReportOptions
		{
			public FeatureReportFormat ParseMode;
			public bool NoStatusResponse;

			public ReadFeatureReportOptions()
			{
			}

			public ReadFeatureReportOptions(FeatureReportFormat parseMode, bool noStatusResponse)
			{
				this.ParseMode = parseMode;
				this.NoStatusResponse = noStatusResponse;
			}

			public static readonly ReadFeatureReportOptions ReadFeature = new ReadFeatureReportOptions(FeatureReportFormat.ReadFeature, true);
			public static readonly ReadFeatureReportOptions SetFeature = new ReadFeatureReportOptions(FeatureReportFormat.SetFeature, false);
			public static readonly ReadFeatureReportOptions RawString = new ReadFeatureReportOptions(FeatureReportFormat.RawString, true);
		}
		/// <summary>
		/// States of the reply parser. Halt ends both the byte loop and the report-reading loop.
		/// </summary>
		private enum ResponseReadState
		{
			Halt,
			AckNak,
			ReadStx,
			ReadFuncId,
			ReadFuncLen,
			ReadFuncData,
			ReadEtx,
			ReadEtxRaw,
			ReadLrc
		}

		/// <summary>
		/// Matches vendor 0x0acd with any product ID in the 0x25xx range. OpenReader uses this to
		/// choose IDTechMOIR instead of this class.
		/// </summary>
		private static bool IsMOIRReader(IHidDevice dev)
		{
			return dev.VendorId == 0x0acd && (dev.ProductId & 0xff00) == 0x2500;
		}

		/// <summary>
		/// Any other vendor, or an unlisted product ID, yields mode None. The IsKnownReader checks
		/// treat None as "not a supported reader".
		/// </summary>
		private static IDTechReaderMetadata GetReaderMetadata(IHidDeviceCommon dev)
		{
			if (dev.VendorId != 0xacd)
			{
				return new IDTechReaderMetadata(HidCardReaderMode.None, false);
			}
			switch (dev.ProductId)
			{
			// VID: 0ACD - ID TECH
			case 0x2010:
				return new IDTechReaderMetadata(HidCardReaderMode.HID, false);
			case 0x2030:
				return new IDTechReaderMetadata(HidCardReaderMode.Keyboard, false);

			// PID: 2500 (Secure Mag)
			case 0x2510:
				return new IDTechReaderMetadata(HidCardReaderMode.HID, false);
			case 0x2520:
				return new IDTechReaderMetadata(HidCardReaderMode.Keyboard, false);

			// PID: 2600 (Secure Key)
			case 0x2610:	//SK07	(USB/USB HID)	
				return new IDTechReaderMetadata(HidCardReaderMode.HID, true);
			case 0x2620:	//SK07	(USB KB)
				return new IDTechReaderMetadata(HidCardReaderMode.Keyboard, true);
			case 0x2810:	//SK08	(USB/USB HID/BT)
				return new IDTechReaderMetadata(HidCardReaderMode.HID, true);

			default:
				return new IDTechReaderMetadata(HidCardReaderMode.None, false);
			}
		}

		public static HidCardReaderMode GetReaderMode(IHidDeviceCommon dev)
		{
			return GetReaderMetadata(dev).Mode;
		}
		public static bool IsHidModeReader(IHidDeviceCommon dev)
		{
			return IsKnownReader(dev, HidCardReaderMode.HID);
		}
		public static bool IsKeyboardModeReader(IHidDeviceCommon dev)
		{
			return IsKnownReader(dev, HidCardReaderMode.Keyboard);
		}
		public static bool IsKnownReader(IHidDeviceCommon dev)
		{
			return IsKnownReader(dev, HidCardReaderMode.Unknown);
		}
		/// <summary>
		/// Unknown works as a wildcard here: it accepts any device whose mode is not None. Any
		/// other mode must match exactly, so a Keyboard device fails an HID check.
		/// </summary>
		public static bool IsKnownReader(IHidDeviceCommon dev, HidCardReaderMode mode)
		{
			HidCardReaderMode devMode = GetReaderMode(dev);
			if (mode == HidCardReaderMode.Unknown)
			{
				return devMode != HidCardReaderMode.None;
			}
			return devMode == mode;
		}

		/// <summary>
		/// Indexed by the field ID byte, so all 256 possible IDs fit. An entry holds the bytes last
		/// acknowledged through SetFieldBytes, and it is cleared whenever a write to that field is
		/// attempted.
		/// </summary>
		private byte[][] FieldCache = new byte[256][];

		protected IDTechSecureMag(IHidDevice dev, bool startStripeRead, TextWriter debugWriter) : base(dev, debugWriter)
		{
			// _metadata is set before the first read starts, because ProcessInputReport reads
			// _metadata.IsSecureKey on the callback thread.
			_metadata = GetReaderMetadata(dev);
			if (startStripeRead) StartStripeRead();
		}

		private bool _gotSecurityParams;
		private int _securityLevel;
		private IDTechEncryptMode _encryptMode;
		/// <summary>
		/// Queries the reader at most once per instance and caches the encryption mode and security
		/// level. Only the low nibble of the security-level field is kept. When called from the
		/// swipe path, this performs feature-report exchanges on the read callback thread before
		/// the next read is started.
		/// </summary>
		void EnsureSecurityParams()
		{
			if (!_gotSecurityParams)
			{
				DebugWriter.WriteLine("EnsureSecurityParams(): Getting encryption mode...");
				_encryptMode = (IDTechEncryptMode)GetNumericField(IDTechFields.EncryptMode);
				DebugWriter.WriteLine("EnsureSecurityParams(): Encryption mode is {0}. Getting security level...", _encryptMode);
				_securityLevel = GetNumericField(IDTechFields.SecurityLevel) & 0x0f;
				DebugWriter.WriteLine("EnsureSecurityParams(): Security level is {0}", _securityLevel);
				_gotSecurityParams = true;
			}
		}

		#region Stripe read
		private IAsyncResult stripeReadAsyncResult;

		/// <summary>
		/// Each read gets a fresh buffer sized to the input report, so a buffer being parsed is
		/// never reused by the next read. With no device open, nothing is started and no swipes are
		/// delivered.
		/// </summary>
		private void StartStripeRead()
		{
			if (this.dev == null)
				return;
			byte[] inBuffer = new byte[this.dev.InputReportByteLength];
			StripeReadAsyncState state = new StripeReadAsyncState(this.dev, inBuffer);
			stripeReadAsyncResult = this.dev.BeginReadInputReport(inBuffer, 0, inBuffer.Length, StripeReadCompleted, state);
		}

		/// <summary>
		/// Completes one read, parses it if any bytes arrived, then re-arms the loop by calling
		/// StartStripeRead. Cancellation or disposal returns without re-arming, which ends the
		/// loop. Any other exception, including one thrown by a parser or an event handler, is
		/// swallowed, and reading continues.
		/// </summary>
		private void StripeReadCompleted(IAsyncResult _asyncResult)
		{
			stripeReadAsyncResult = null;
			var asyncResult = _asyncResult;
			var state = (StripeReadAsyncState)asyncResult.AsyncState;
			try
			{
				int bytesRead = state.Dev.EndReadInputReport(asyncResult);

				if (bytesRead > 0)
				{
					ProcessInputReport(state.Buffer);
				}
			}
			catch (OperationCanceledException) { return; }
			catch (ObjectDisposedException) { return; }
			catch (Exception) { }

			StartStripeRead();
		}
		#endregion

		public override void Dispose()
		{
			base.Dispose();
		}

		public static IDTechSecureMag OpenReader(IHidDevice dev, bool startStripeRead, TextWriter debugWriter)
		{
			if (IsMOIRReader(dev))
			{
				return new IDTechMOIR(dev, startStripeRead, debugWriter);
			}
			return new IDTechSecureMag(dev, startStripeRead, debugWriter);
		}

		/// <summary>
		/// Returns the XOR of length bytes starting at start, or 0 when length is 0. For example, a
		/// firmware request 02 52 22 03 gives 02^52=50, 50^22=72 and 72^03=71, so 71 becomes the
		/// trailing LRC byte.
		/// </summary>
		public static byte GetLrc(byte[] array, int start, int length)
		{
			byte lrc = 0x00;
			while (length-- > 0)
			{
				lrc ^= array[start++];
			}
			return lrc;
		}

		/// <summary>
		/// Polls feature reports and feeds each payload byte through the ResponseReadState machine
		/// until Halt or until GetFeatureReport returns false. For a GetField reply 06 02 41 01 30
		/// 03 ..., the ACK sets Success and STX moves the state to ReadFuncId. Then 41, 01 and 30
		/// are kept as id, length and data. ETX switches to ReadEtx, the next byte moves the state
		/// to ReadLrc, and the byte after that halts. Data is 41 01 30. A NAK halts at once,
		/// leaving Data empty.
		/// </summary>
		protected virtual ReaderReply ReadFeatureReport(int reportId, ReadFeatureReportOptions options)
		{
			byte[] inBuffer = new byte[dev.FeatureReportByteLength];
            MemoryStream dataBuffer = new MemoryStream(inBuffer.Length);

			// The first byte of the response is a status byte (ACK or NAK),
			// to indicate whether the request was accepted or not.
			ResponseReadState lastState = ResponseReadState.AckNak;
			ResponseReadState state = lastState;
			int funcDataRemain = 0;
			// The 500 ms deadline runs from the start of the call, not from the last data. It is
			// only checked when a read returns zero bytes.
			int t = Environment.TickCount;
			ReaderReply reply = new ReaderReply();
			FeatureReportFormat parsemode = options.ParseMode;

			inBuffer[0] = (byte) reportId; // Set the feature report byte

			DebugWriter.WriteLine("Reading feature report...");
			int thisBytesRead;
			while (lastState != ResponseReadState.Halt && dev.GetFeatureReport(inBuffer, out thisBytesRead))
			{
				if (thisBytesRead == 0)
				{
					// It seems that sometimes, the device runs out of data before it has
					// a chance to finish responding. Wait until the deadline passes or the
					// response is complete
					if (unchecked(Environment.TickCount - t) > 500) throw new TimeoutException();

					DebugWriter.WriteLine("Empty line read [{0}], waiting 10ms and trying again", BitConverter.ToString(inBuffer));
					Thread.Sleep(10);
					continue;
				}

				const int headersize = 1;
				// The byte loop below starts at index 1 and runs while i < thisBytesRead + 1. That
				// covers thisBytesRead payload bytes after the report-ID byte.
				var thisReportLen = thisBytesRead + headersize;

				DebugWriter.WriteLine("({0}): {1}", thisBytesRead, BitConverter.ToString(inBuffer));

                if (dataBuffer.Capacity - (int)dataBuffer.Length < thisReportLen)
					dataBuffer.Capacity += inBuffer.Length;

				// Skip first byte, since it is just the report # (0)
				for (int i = 1; i < thisReportLen && lastState != ResponseReadState.Halt; i++)
				{
					byte b = inBuffer[i];
					bool saveByte = false;
					switch (state)
					{
						case ResponseReadState.AckNak:
							reply.StatusCode = b;
							reply.Success = (b == 0x06); // "ACK"
							state = reply.Success ? ResponseReadState.ReadStx : ResponseReadState.Halt;
							break;

						case ResponseReadState.ReadStx:
							if (b != 0x02) // STX required
								state = ResponseReadState.Halt;
							else if (parsemode == FeatureReportFormat.RawString)
								state = ResponseReadState.ReadEtxRaw; // No func id, len, value, LRC, etc?
							else
								state = ResponseReadState.ReadFuncId;
							break;

						// Format: <STX> <Func code> <Func len> <Func data> <ETX> <LRC>
						case ResponseReadState.ReadFuncId:
							// Copy Func id field
							saveByte = true;

							if (b == 0x03) // ETX
							{
								// Empty payload (Reader rejected request?)
								state = ResponseReadState.ReadEtx;
								// In SetFeature mode, every byte up to ETX is kept through this
								// state. The ETX itself is not stored.
								saveByte = false; // Already copied
							}
							else if (parsemode == FeatureReportFormat.SetFeature)
								state = ResponseReadState.ReadFuncId; // No len, value -- Just read more id?
							else
								state = ResponseReadState.ReadFuncLen;

							break;

						case ResponseReadState.ReadFuncLen:
							// Copy Func len field
							saveByte = true;
							// A zero length means the field has no data, so the next byte is read
							// as another function or field ID.
							funcDataRemain = b;

							if (b > 0)
								state = ResponseReadState.ReadFuncData;
							else
								state = ResponseReadState.ReadFuncId;
							break;

						case ResponseReadState.ReadFuncData:
							saveByte = true;
							if (--funcDataRemain == 0)
								state = ResponseReadState.ReadFuncId;
							break;

						case ResponseReadState.ReadEtx:
						case ResponseReadState.ReadEtxRaw:
							// ReadEtx moves on without looking at the byte. ReadEtxRaw keeps every
							// byte until it sees 0x03, so a raw string ends at the first ETX.
							if (state == ResponseReadState.ReadEtx || b == 0x03)
								state = ResponseReadState.ReadLrc;
							else
								saveByte = true;
							break;

						case ResponseReadState.ReadLrc:
							state = ResponseReadState.Halt;
							break;
					}

					if (saveByte)
					{
						dataBuffer.WriteByte(b);
						// Caps the collected payload at 1024 bytes. This stops a reader that never
						// sends ETX from growing the buffer without limit.
						if (dataBuffer.Length > 1024)
							throw new InvalidOperationException("Too much data received from reader!");
					}

					if (state != lastState)
					{
						DebugWriter.WriteLine("After {0}, state changed from {1} to {2}", i, lastState, state);
						lastState = state;
					}
				}
			}

			DebugWriter.WriteLine("Input report read sequence completed");
			dataBuffer.SetLength(dataBuffer.Position);
			reply.Data = dataBuffer.ToArray();
			return reply;
		}

		/// <summary>
		/// Reserves payloadLength + 3 bytes (STX, payload, ETX and LRC), writes STX, and returns 1
		/// as the first payload offset. EndBuffer must be called with the offset just past the
		/// payload.
		/// </summary>
		protected virtual int InitBuffer(int payloadLength, out byte[] buffer)
		{
			buffer = new byte[payloadLength + 3];
			buffer[0] = 0x02; // STX
			return 1;
		}

		/// <summary>
		/// Writes ETX at payloadEnd and then the LRC over everything before it, including STX and
		/// ETX. It returns the total frame length, which is what SendAndWaitForResponse takes as
		/// msglen.
		/// </summary>
		protected virtual int EndBuffer(byte[] buffer, int payloadEnd)
		{
			int end = payloadEnd;
			buffer[end++] = 0x03; // ETX
			buffer[end] = GetLrc(buffer, 0, end);
			end++;
			return end;
		}

		/// <summary>
		/// Splits the frame into feature reports, each carrying report ID 0 in byte 0, which the
		/// code never writes. The rest of each report holds up to Length - 1 message bytes. With
		/// 9-byte reports, a 20-byte frame goes out as 8, 8 and 4 bytes, and the last report is
		/// zero-padded. The input queue is flushed before each write, and then the reply is read
		/// once.
		/// </summary>
		private ReaderReply SendAndWaitForResponse(byte[] msg, int msglen, ReadFeatureReportOptions options)
		{
			int sent = 0;
			byte[] reportBuffer = new byte[dev.FeatureReportByteLength];

			while (sent < msglen)
			{
				// Intentional +1/-1 here - Skip first byte, since it is just the report # (0)
				if (sent + (reportBuffer.Length - 1) >= msglen)
				{
					Array.Clear(reportBuffer, 1, reportBuffer.Length - 1);
					Array.Copy(msg, sent, reportBuffer, 1, msglen - sent);
				}
				else
				{
					Array.Copy(msg, sent, reportBuffer, 1, reportBuffer.Length - 1);
				}

				DebugWriter.WriteLine("Writing feature report: {0}", BitConverter.ToString(reportBuffer));

				dev.FlushQueue();

				if (!dev.SetFeatureReport(reportBuffer))
					throw new ApplicationException("HidD_SetFeature failed!");

				// Intentional +1/-1 here - Skip first byte, since it is just the report # (0)
				sent += (reportBuffer.Length - 1);
			}
			return ReadFeatureReport(0, options);
		}

		public void SetFields(params IDTechSetting[] settings)
		{
			// Starts at 1 for the Set Feature function byte. Each non-null setting adds its field
			// ID byte, its length byte and its value bytes.
			int payloadLen = 1;
			for (int i = 0; i < settings.Length; i++)
			{
				var setting = settings[i];
				if (setting == null) continue;
				// Cached values for every field being written are dropped. This method does not
				// repopulate the cache, so a later SetFieldBytes with the same bytes is sent
				// again.
				FieldCache[(int)setting.Field] = null;
				payloadLen += 2 + setting.GetByteCount();
			}

			byte[] outBuffer;
			int offset = InitBuffer(payloadLen, out outBuffer);
			outBuffer[offset++] = 0x53; // Function: Set Feature

			for (int i = 0; i < settings.Length; i++)
			{
				var setting = settings[i];
				if (setting == null) continue;
				outBuffer[offset++] = (byte)setting.Field;
				outBuffer[offset++] = (byte)setting.GetByteCount();
				int copied = setting.CopyTo(outBuffer, offset);
				offset += copied;
			}

			// The length byte is a single byte, so a setting longer than 255 bytes has its length
			// truncated in the frame.
			payloadLen = EndBuffer(outBuffer, offset);

			ReaderReply reply = SendAndWaitForResponse(outBuffer, payloadLen, ReadFeatureReportOptions.SetFeature);
			if (!reply.Success)
				throw new ApplicationException(string.Format("Reader did not ACK request (0x{0:x})", reply.StatusCode));
		}

		public void SetFieldBytes(IDTechFields field, byte[] bytes)
		{
			// A write is skipped only when the bytes equal the last value the reader acknowledged
			// for this field through this method.
			if (MsrLibUtil.ArraysEqual(bytes, FieldCache[(int)field]))
			{
				Console.WriteLine("ID Tech MSR: Ignoring redundant write to field {0}", field);
				return;
			}
			byte[] outBuffer;
			// The payload is 3 + value length: function byte, field ID and length byte.
			int offset = InitBuffer(3 + bytes.Length, out outBuffer);
			outBuffer[offset++] = 0x53; // Function: Set Feature
			outBuffer[offset++] = (byte)field;
			outBuffer[offset++] = (byte)bytes.Length;
			bytes.CopyTo(outBuffer, offset);
			offset += bytes.Length;

			int payloadLen = EndBuffer(outBuffer, offset);
			// The cache entry is cleared before sending, so a NAK or exception leaves no stale
			// value. It is only stored after the reader ACKs.
			FieldCache[(int)field] = null;
			ReaderReply reply = SendAndWaitForResponse(outBuffer, payloadLen, ReadFeatureReportOptions.SetFeature);
			if (!reply.Success)
				throw new ApplicationException(string.Format("Reader did not ACK request (0x{0:x})", reply.StatusCode));
			FieldCache[(int)field] = bytes;
		}

		/// <summary>
		/// Encodes the low byte of value as one ASCII character offset from '0' (48). For example,
		/// 3 is sent as 0x33 ('3'). GetNumericField reverses this by subtracting 48.
		/// </summary>
		public void SetNumericField(IDTechFields field, int value)
		{
			byte[] bytes = new byte[1];
			bytes[0] = (byte)(48 + (value & 0xff));
			SetFieldBytes(field, bytes);
		}

		/// <summary>
		/// With hasLengthPrefix, byte 0 holds the ASCII byte count and the text follows. "ABC"
		/// becomes 03 41 42 43.
		/// </summary>
		public void SetStringField(IDTechFields field, String value, bool hasLengthPrefix)
		{
			int len = Encoding.ASCII.GetByteCount(value);

			byte[] bytes;
			if (hasLengthPrefix)
			{
				bytes = new byte[len + 1];
				bytes[0] = (byte)len;
				Encoding.ASCII.GetBytes(value, 0, value.Length, bytes, 1);
			}
			else
			{
				bytes = Encoding.ASCII.GetBytes(value);
			}

			SetFieldBytes(field, bytes);
		}

		/// <summary>
		/// Makes field contents printable in one tab-separated cell. CR, LF and TAB become \r, \n
		/// and \t. Any other control character becomes \c followed by the character ORed with 0x40,
		/// so 0x01 becomes \cA.
		/// </summary>
		private static string CleanString(string s)
		{
			var sb = new StringBuilder(s.Length);
			foreach (char c in s)
			{
				if (!char.IsControl(c))
				{
					sb.Append(c);
					continue;
				}
				sb.Append('\\');
				switch (c)
				{
					case '\r':
						sb.Append('r');
						continue;
					case '\n':
						sb.Append('n');
						continue;
					case '\t':
						sb.Append('t');
						continue;
					default:
						sb.Append('c').Append((char)(c | '@'));
						continue;
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Generates a tab-separted text file with the reader's
		/// configuration settings represented as human-readable
		/// text.
		/// </summary>
		public void ReviewAll(bool doubleCheck, TextWriter output)
		{
			byte[] outBuffer;
			int offset = InitBuffer(2, out outBuffer);
			outBuffer[offset++] = 0x52; // Function: Get Feature
			outBuffer[offset++] = 0x1f; // Field: review all settings
			int payloadLen = EndBuffer(outBuffer, offset);

			// A Review All reply is parsed as a run of field ID, length and value groups, the same
			// shape the loop below reads back.
			ReaderReply reply = SendAndWaitForResponse(outBuffer, payloadLen, ReadFeatureReportOptions.ReadFeature);
			if (!reply.Success)
				throw new ApplicationException(string.Format("Reader did not ACK request (0x{0:x})", reply.StatusCode));

			var ms = new MemoryStream(reply.Data, false);

			StringBuilder sb = new StringBuilder("Field ID (Hex)\tField Name\tLength\tContents (Bytes)\tContents (String)");
			if (doubleCheck)
				sb.Append("\tConfirmed");

			output.WriteLine(sb.ToString());
			while (ms.Position < ms.Length)
			{
				sb.Length = 0;
				int field = ms.ReadByte();
				// A field byte of 0x03 ends the listing early, in addition to the end of the
				// stream.
				if (field == 0x03)
					return; // End of data.

				sb.AppendFormat("0x{0:x2}\t", field);
				if (Enum.IsDefined(typeof(IDTechFields), field))
					sb.Append(Enum.GetName(typeof(IDTechFields), field));
				else
					sb.Append("Unknown");
				
				sb.Append('\t');

				int len = ms.ReadByte();
				sb.Append(len).Append('\t');
				var value = new byte[len];
				ms.Read(value, 0, value.Length);
				
				sb.Append(BitConverter.ToString(value).Replace('-', ' ')).Append('\t');
				sb.Append(CleanString(Encoding.ASCII.GetString(value)));

				// Re-reads each field on its own and compares the result with the bulk listing.
				// Only timeouts are caught here, so other exceptions from GetField end the whole
				// review.
				if (doubleCheck)
				{
					try
					{
						ReaderReply echo = GetField((IDTechFields)field, false);
						if (!echo.Success)
						{
							sb.AppendFormat("\tError 0x{0:x2}", echo.StatusCode);
						}
						else if (MsrLibUtil.ArraysEqual(echo.Data, value))
						{
							sb.Append("\tOK");
						}
						else
						{
							sb.Append("\tMismatch ").Append(BitConverter.ToString(echo.Data).Replace('-', ' '));
						}
					}
					catch (TimeoutException)
					{
						sb.Append("\tNo response from reader?");
					}
				}
				output.WriteLine(sb.ToString());
			}
		}

		public byte[] GetFieldBytes(IDTechFields field)
		{
			ReaderReply reply = GetField(field, true);
			return reply.Data;
		}

		/// <summary>
		/// Sends Get Feature (0x52) for one field. On success, Data[0] is the echoed ID and Data[1]
		/// is the length, and only that many bytes from index 2 are returned. A NAK is returned
		/// as-is, with its untrimmed Data, unless throwOnError is set.
		/// </summary>
		public ReaderReply GetField(IDTechFields field, bool throwOnError)
		{
			byte[] outBuffer;
			int offset = InitBuffer(2, out outBuffer);
			outBuffer[offset++] = 0x52;
			outBuffer[offset++] = (byte)field;
			int payloadLen = EndBuffer(outBuffer, offset);

			ReaderReply reply = SendAndWaitForResponse(outBuffer, payloadLen, ReadFeatureReportOptions.ReadFeature);
			if (!reply.Success)
			{
				if (!throwOnError)
					return reply;
				throw new ApplicationException(string.Format("Reader did not ACK request (0x{0:x})", reply.StatusCode));
			}

			// Second byte is field length. We just want the data.
			byte[] data = new byte[reply.Data[1]];
			Array.Copy(reply.Data, 2, data, 0, data.Length);
			reply.Data = data;

			return reply;
		}

		public int GetNumericField(IDTechFields field)
		{
			byte[] bytes = GetFieldBytes(field);
			return bytes[0] - 48;
		}

		/// <summary>
		/// Uses RawString parsing, so every byte between STX and the first ETX becomes the version
		/// text. It returns null on NAK only when throwOnError is false.
		/// </summary>
		public virtual String GetFirmwareVersion(bool throwOnError)
		{
			byte[] outBuffer;
			int offset = InitBuffer(2, out outBuffer);
			outBuffer[offset++] = 0x52;
			outBuffer[offset++] = 0x22; // Field: firmware version
			int payloadLen = EndBuffer(outBuffer, offset);

			ReaderReply reply = SendAndWaitForResponse(outBuffer, payloadLen, ReadFeatureReportOptions.RawString);
			if (!reply.Success)
			{
				if (!throwOnError)
					return null;
				throw new ApplicationException(string.Format("Reader did not ACK request (0x{0:x})", reply.StatusCode));
			}

			return Encoding.ASCII.GetString(reply.Data);
		}

		/// <summary>
		/// The firmware version is routed to GetFirmwareVersion because its reply has no id and
		/// length header for GetFieldBytes to strip.
		/// </summary>
		public String GetStringField(IDTechFields field, bool hasLengthPrefix)
		{
			if (field == IDTechFields.FirmwareVersion)
				return GetFirmwareVersion(true);

			byte[] bytes = GetFieldBytes(field);

			if (hasLengthPrefix)
				return Encoding.ASCII.GetString(bytes, 1, bytes[0]);
			else
				return Encoding.ASCII.GetString(bytes);
		}

		/// <summary>
		/// Parses the report format tagged 0x87 in byte 4. Bytes 2 and 3 hold a little-endian
		/// length, and RawData spans len + 4 bytes from index 1. Bytes 7 to 9 hold track lengths,
		/// byte 10 holds the EncryptionFlags, and track data starts at index 11. Any exception,
		/// such as an index past the buffer, is swallowed, and whatever fields were already filled
		/// are returned.
		/// </summary>
		public CardSwipedEventFields ParseInputReport_Level3_0x87(byte[] data)
		{
			DebugWriter.WriteLine("Parsing 0x87-format input report");

			var fields = new CardSwipedEventFields();
			try
			{
				int len = (data[3] << 8) + data[2];
				fields.RawData = new ArraySegment<byte>(data, 1, len + 4);

				int unknown1 = data[5];
				DebugWriter.WriteLine("cardType = 0x{0:x2}", unknown1);
				int trackMask = data[6]; DebugWriter.WriteLine("trackMask = 0x{0:x2}", trackMask);
				int t1Len = data[7];
				int t2Len = data[8];
				int t3Len = data[9];

				var encFlags = (EncryptionFlags)data[10];

				int idx = 11;
				fields.EncryptionMode = (EncryptionMode)(encFlags & EncryptionFlags.CipherModeMask);

				// The whole flag byte is compared here. A byte with hash or KSN bits but no cipher
				// bits enters this branch, hits the default case, and its NotSupportedException is
				// swallowed by the outer catch.
				if (encFlags != EncryptionFlags.CipherModeNone)
				{
					fields.Encrypted = true;

					int blockSize;
					switch (fields.EncryptionMode)
					{
						case EncryptionMode.TripleDES: blockSize = 8; break;
						case EncryptionMode.AES: blockSize = 16; break;
						default: throw new NotSupportedException("Not supported: Encryption mode " + fields.EncryptionMode);
					}

					if (t1Len > 0)
					{
						fields.Track1Masked = Encoding.ASCII.GetString(data, idx, t1Len);
						idx += t1Len;
					}
					if (t2Len > 0)
					{
						fields.Track2Masked = Encoding.ASCII.GetString(data, idx, t2Len);
						idx += t2Len;
					}
					if (t3Len > 0)
					{
						fields.Track3 = Encoding.ASCII.GetString(data, idx, t3Len);
						idx += t3Len;
					}

					// The ciphertext covers tracks 1 and 2 together, padded up to the cipher block
					// size. For t1Len 76 and t2Len 37 the sum is 113, which TDES pads to 120 and
					// AES to 128.
					int tBothLen = t1Len + t2Len;
					if (tBothLen % blockSize != 0) tBothLen += blockSize - (tBothLen % blockSize);

					fields.Track1PlaintextLength = t1Len;
					fields.Track2PlaintextLength = t2Len;
					fields.TrackBothEncrypted = HexUtil.HexFromBytes(data, idx, tBothLen);
					idx += tBothLen;

					// Each present track hash takes 20 bytes and is skipped, so the KSN is found
					// after them.
					if ((encFlags & EncryptionFlags.Track1HashPresent) != EncryptionFlags.CipherModeNone)
					{
						idx += 20;
					}
					if ((encFlags & EncryptionFlags.Track2HashPresent) != EncryptionFlags.CipherModeNone)
					{
						idx += 20;
					}
					if ((encFlags & EncryptionFlags.KSNPresent) != EncryptionFlags.CipherModeNone)
					{
						fields.Ksn = HexUtil.HexFromBytes(data, idx, 10);
						idx += 10;
					}
					return fields;
				}

				if (t1Len > 0)
				{
					fields.Track1 = Encoding.ASCII.GetString(data, idx, t1Len);
					idx += t1Len;
				}
				if (t2Len > 0)
				{
					fields.Track2 = Encoding.ASCII.GetString(data, idx, t2Len);
					idx += t2Len;
				}
				if (t3Len > 0)
				{
					fields.Track3 = Encoding.ASCII.GetString(data, idx, t3Len);
					idx += t3Len;
				}
			}
			catch
			{
				// I give up.
			}
			return fields;
		}


		/// <summary>
		/// Bytes 2 and 3 hold a little-endian length, as in the 0x87 format. Byte 4 is the read
		/// type, byte 5 is skipped, bytes 6 to 8 hold track lengths, and data starts at index 9.
		/// For encrypted reads, the cipher comes from encryptMode because the report has no flag
		/// for it.
		/// </summary>
		public CardSwipedEventFields ParseInputReport_Level3_v206(byte[] data, IDTechEncryptMode encryptMode)
		{
			// The v2.06 input report doesn't have an encryption mode flag,
			// so the caller supplies the mode to assume.
			var fields = new CardSwipedEventFields();
			try
			{
				int len = (data[3] << 8) + data[2];
				fields.RawData = new ArraySegment<byte>(data, 1, len + 4);

				int idx = 4;

                var readType = data[idx++]; // 0 = encrypted, 1 = plaintext
				idx++; // Unused byte

				int t1Len = data[idx++];
				int t2Len = data[idx++];
                int t3Len = data[idx++];

				if (readType == 0)
				{
					fields.Encrypted = true;
					int blockSize;
					switch (encryptMode)
					{
						case IDTechEncryptMode.TDES:
							blockSize = 8;
							fields.EncryptionMode = EncryptionMode.TripleDES;
							break;
						case IDTechEncryptMode.AES:
							blockSize = 16;
							fields.EncryptionMode = EncryptionMode.AES;
							break;
						default: throw new NotSupportedException("Not supported: Encryption mode " + encryptMode);
					}

					if (t1Len > 0)
					{
						fields.Track1Masked = Encoding.ASCII.GetString(data, idx, t1Len);
						idx += t1Len;
					}
					if (t2Len > 0)
					{
						fields.Track2Masked = Encoding.ASCII.GetString(data, idx, t2Len);
						idx += t2Len;
					}
                    if (t3Len > 0)
                    {
                        fields.Track3 = Encoding.ASCII.GetString(data, idx, t3Len); 
                        idx += t3Len;
                    }

					int tBothLen = t1Len + t2Len;
					if (tBothLen % blockSize != 0) tBothLen += blockSize - (tBothLen % blockSize);

					fields.Track1PlaintextLength = t1Len;
					fields.Track2PlaintextLength = t2Len;
					fields.TrackBothEncrypted = HexUtil.HexFromBytes(data, idx, tBothLen);
					idx += tBothLen;
                    
                    // Unlike the 0x87 format, the presence of the 20-byte hashes is inferred from
                    // nonzero track lengths. The 10-byte KSN is then always read.
                    if (t1Len > 0)
                    {
                        idx += 20;
                    }
                    if (t2Len > 0)
                    {
                        idx += 20;
                    }

                    fields.Ksn = HexUtil.HexFromBytes(data, idx, 10);
                    idx += tBothLen;
					
					return fields;
				}

				if (t1Len > 0)
				{
					fields.Track1 = Encoding.ASCII.GetString(data, idx, t1Len);
					idx += t1Len;
				}
				if (t2Len > 0)
				{
					fields.Track2 = Encoding.ASCII.GetString(data, idx, t2Len);
					idx += t2Len;
				}
                if (t3Len > 0)
                {
                    fields.Track3 = Encoding.ASCII.GetString(data, idx, t3Len); 
                    idx += t3Len;
                }
			}
			catch
			{
				// I give up.
			}
			return fields;
		}

		/// <summary>
		/// Looks up the reader's encryption mode only for encrypted reports (byte 4 equals 0).
		/// Plaintext reports are parsed without a round trip to the reader.
		/// </summary>
		private CardSwipedEventFields ParseInputReport_Level3_v206(byte[] data)
		{
			DebugWriter.WriteLine("Parsing v2.06-format input report");

			// The v2.06 format doesn't include an encryption mode flag; an encrypted report (read
			// type 0) uses the reader's configured mode, and a plaintext one needs none.
			if (data[4] == 0)
				EnsureSecurityParams();
			return ParseInputReport_Level3_v206(data, _encryptMode);
		}

		/// <summary>
		/// Chooses a parser by the version byte at index 4. Values below 0x80 use the v2.06 layout.
		/// 0x87 uses the built-in parser, and 0x88 uses IDTechSecureKeyParser. 0x80, 0xC0 and 0x83
		/// are accepted only for SecureKey devices. Anything else is logged and dropped. A parsed
		/// swipe raises inserted, swiped and removed in that order, with the same args object.
		/// </summary>
		private void ProcessInputReport(byte[] data)
		{
			CardSwipedEventFields fields = null;
			if (data[4] < 0x80)
			{
				// Raw tracks.
				fields = ParseInputReport_Level3_v206(data);
			}
			else if (data[4] == 0x87)
			{
				fields = ParseInputReport_Level3_0x87(data);
			}
			else if (data[4] == 0x88)
			{
				var par = new IDTechSecureKeyParser(DebugWriter);
				fields = par.ParseInputReport_Level3_0x88(data);
			}
			else if (_metadata.IsSecureKey)
			{
				if (data[4] == 0x80 || // No Error, Standard Geometry, No LRC
					data[4] == 0xc0 || // No Error, Alt. Geometry, No LRC
					data[4] == 0x83)
				{
					var par = new IDTechSecureKeyParser(DebugWriter);
					fields = par.ParseInputReport_Level3_Enhanced(data);
				}
			}
			if (fields == null)
			{
				LogMessage(MsrLib.Logging.MsrLogLevel.Error, "Unable to parse input report! Version indicator = 0x{0:x2}", data[4]);
				return;
			}
			var args = new CardSwipedEventArgs(fields);
			OnCardInserted(args);
			OnCardSwiped(args);
			OnCardRemoved(args);
		}

		/// <summary>
		/// The serial number field carries its own length prefix, so Data[0] gives the count of
		/// ASCII characters that follow.
		/// </summary>
		public override string GetSerialNumber()
		{
			var result = GetField(IDTechFields.SerialNumber, true);
			int n = result.Data[0];
			return Encoding.ASCII.GetString(result.Data, 1, n);
		}
	}
}
