/*
 * Reads a proxy setup message from a stream asynchronously and turns its items into a name/value
 * collection of device information. Start begins a chain of FixedSizeReader callbacks: an 8-byte
 * magic value, then a 4-byte length, then the body, each step starting the next read only after
 * checking the last. The body is parsed with a BinaryReader; success sets Success and signals the
 * event WaitUntilReady waits on, while parse failures go through FailMessage, which closes the
 * stream and also signals. Callers should check Success after the wait, since a signal alone does
 * not mean the message was accepted.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Specialized;
using System.Threading;
using System.IO;
using MsrLib.Logging;

namespace WelsaLor.SynolixConn
{
	/// <summary>
	/// Parses a Packet-Over-IP proxy setup message, and maps the variables from the proxy message to
	/// name/value pairs of device information.
	/// </summary>
	class PoiProxyClient
	{
		const ulong POI_PROXY_MAGIC = 0x504F4950524F5859UL;	// "YXORPIOP" in .NET byte order

		const int POI_PROXY_MSGLEVEL_V1 = 1;
		const int POI_PROXY_MSGTYPE_INIT = 1;
		const int MAX_MESSAGE_SIZE = 1024 * 256;	// 256K max

		[Flags]
		enum InitMFlags : Int32
		{
			None = 0,
			AnsiCodePage = 0x0001,
			NoReply = 0x0002,
		}

		readonly IMsrLogger _logger;
		readonly Stream _s;
		readonly ManualResetEventSlim _ready;
		bool _success;

		public PoiProxyClient(IMsrLogger logger, Stream s)
		{
			_logger = logger;
			_s = s;
			_ready = new ManualResetEventSlim(false);
		}

		public void Start()
		{
			// Only starts the first read; the rest of the chain runs from the reader callbacks.
			var fr = new FixedSizeReader(GotMagic, _s, 8);
			fr.StartRead();
		}

		/// <summary>
		/// Returns false on timeout. Read and magic failures in the callbacks close the stream
		/// without setting the event, so in those cases the wait ends only by timeout.
		/// </summary>
		public bool WaitUntilReady(int timeout)
		{
			return _ready.Wait(timeout);
		}

		private void GotMagic(FixedSizeReader r)
		{
			if (!r.Succeeded)
			{
				_logger.LogMessage(MsrLogLevel.Error, "PoiProxyDeviceListener: Failed to read magic from caller: {0}/{1} bytes, exception {2}",
					r.ReceivedLength, r.ExpectedLength, r.Exception);
				_s.Close();
				return;
			}

			// The magic is read in host byte order and must equal the constant exactly; any other
			// value closes the stream.
			ulong rcvdMagic = BitConverter.ToUInt64(r.Data, 0);

			if (rcvdMagic != POI_PROXY_MAGIC)
			{
				_logger.LogMessage(MsrLogLevel.Error, "PoiProxyDeviceListener: Invalid magic from client ({0:x16})", rcvdMagic);
				_s.Close();
				return;
			}

			var r2 = new FixedSizeReader(GotMsgLength, _s, 4);
			r2.StartRead();
		}

		private void GotMsgLength(FixedSizeReader r)
		{
			if (!r.Succeeded)
			{
				_logger.LogMessage(MsrLogLevel.Error, "PoiProxyDeviceListener: Failed to read msg length from caller: {0}/{1} bytes, exception {2}",
					r.ReceivedLength, r.ExpectedLength, r.Exception);
				_s.Close();
				return;
			}

			// Unlike the framed reads in CodexHelper, this length is taken in host byte order;
			// values below zero or above 256K close the stream.
			int msgLength = BitConverter.ToInt32(r.Data, 0);
			if (msgLength < 0 || msgLength > MAX_MESSAGE_SIZE)
			{
				_logger.LogMessage(MsrLogLevel.Error, "PoiProxyDeviceListener: Invalid msg length from caller: {0}", msgLength);
				_s.Close();
				return;
			}

			var r2 = new FixedSizeReader(GotCompleteMessage, _s, msgLength);
			r2.StartRead();
		}

		private void FailMessage(string reason)
		{
			_logger.LogMessage(MsrLogLevel.Error, "PoiProxyDeviceListener: Unsupported message: " + reason);
			_s.Close();
			_ready.Set();
		}

		/// <summary>
		/// Reads a variable-length integer, most significant group first: each byte adds 7 bits and
		/// a set high bit means another byte follows. Example: 0x05 gives 5; 0x81 0x00 gives (1
		/// &lt;&lt; 7) | 0 = 128. Running past the data throws EndOfStreamException.
		/// </summary>
		private int ReadVLI(BinaryReader br)
		{
			int ret = 0;
			byte b = br.ReadByte();
			while (b >= 0x80)
			{
				ret = (ret << 7) | (b & 0x7F);
				b = br.ReadByte();
			}
			ret = (ret << 7) | b;
			return ret;
		}

		/// <summary>
		/// A string is a variable-length byte count followed by that many UTF-8 bytes.
		/// </summary>
		private string ReadString(BinaryReader br)
		{
			int len = ReadVLI(br);
			byte[] bytes = br.ReadBytes(len);
			return Encoding.UTF8.GetString(bytes, 0, bytes.Length);
		}

		public bool Success
		{
			get { return _success; }
		}

		NameValueCollection _devInfo = new NameValueCollection();
		public NameValueCollection DeviceInfo
		{
			get { return _devInfo; }
		}

		/// <summary>
		/// Body layout: UInt16 type, UInt16 version, Int32 message flags, Int32 further flags,
		/// Int32 item count, then that many name/value string pairs.
		/// </summary>
		private void GotCompleteMessage(FixedSizeReader r)
		{
			if (!r.Succeeded)
			{
				_logger.LogMessage(MsrLogLevel.Error, "PoiProxyDeviceListener: Failed to read msg from caller: {0}/{1} bytes, exception {2}",
					r.ReceivedLength, r.ExpectedLength, r.Exception);
				_s.Close();
				return;
			}

			try
			{
				// Wraps only the received bytes, read-only.
				var ms = new MemoryStream(r.Data, 0, r.ReceivedLength, false);
				var br = new BinaryReader(ms);

				int msgType = br.ReadUInt16();
				if (msgType != POI_PROXY_MSGTYPE_INIT)
				{
					FailMessage("Invalid message type " + msgType);
					return;
				}

				int msgVersion = br.ReadUInt16();
				if (msgVersion != POI_PROXY_MSGLEVEL_V1)
				{
					FailMessage("Invalid message version " + msgVersion);
					return;
				}

				// --- v1 payload ---

				var mflags = (InitMFlags) br.ReadInt32();
				// NoReply is the only accepted flag and it must be present: flags 0x0003 fail on
				// AnsiCodePage, and flags 0 fail the NoReply check.
				var SupportedMFlags = InitMFlags.NoReply;
				var unsupportedFlags = mflags & ~SupportedMFlags;
				if (unsupportedFlags != InitMFlags.None)
				{
					FailMessage("Unsupported mflags in request: " + unsupportedFlags);
					return;
				}

				if ((mflags & InitMFlags.NoReply) == 0)
				{
					FailMessage("We only support NoReply mode at this time");
					return;
				}

				int aflags1 = br.ReadInt32();
				// The collection is replaced before items are parsed, so a failure partway leaves
				// the items read so far in DeviceInfo.
				var d = _devInfo = new NameValueCollection();

				int itemCount = br.ReadInt32();
				var sb = new StringBuilder();
				sb.AppendFormat("({0} items)", itemCount);
				for (int i = 0; i < itemCount; i++)
				{
					string name = ReadString(br);
					string value = ReadString(br);
					// NameValueCollection.Add keeps duplicate names, storing their values under
					// one key.
					d.Add(name, value);
					sb.Append(' ').Append(name).Append('=').Append(value);
				}

				_success = true;
				_ready.Set();
			}
			catch (Exception ex)
			{
				// Truncated data or an over-long string ends here and is reported as a failed
				// message, which closes the stream and signals waiters.
				_logger.LogMessage(MsrLogLevel.Warning, "Unhandled exception while processing Synolix configuration message: {0}", ex);
				FailMessage("Unhandled exception processing configuration message");
			}
		}
	}
}
