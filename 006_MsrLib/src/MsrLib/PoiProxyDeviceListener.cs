/*
 * Accepts proxy connections on a port and turns each into an attached device. Each accepted socket
 * gets a client object that reads in three chained stages: an 8-byte magic, a 4-byte length, then
 * a message body of that length. Each stage's reader calls the next stage's handler when it
 * finishes. The body must be a version-1 init message requesting NoReply mode, carrying key/value
 * properties. On success the socket is wrapped as a device and reported through the owner's
 * callbacks; any failure logs a warning and closes the socket.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.IO;

namespace MsrLib
{
	#region class PoiProxyDeviceListener
	public class PoiProxyDeviceListener : NetworkDeviceListener
	{
		#region Construction
		public PoiProxyDeviceListener (int port)
			: base (port, "poiproxy")
		{
		}
		#endregion

		const ulong POI_PROXY_MAGIC = 0x504F4950524F5859;
		const int POI_PROXY_MSGLEVEL_V1 = 1;
		/// <summary>
		/// Body length limit, 262144 bytes; a larger or negative length closes the connection
		/// before any body is read.
		/// </summary>
		const int POI_PROXY_MAX_MSGLEN = 256 * 1024;

		const int POI_PROXY_MSGTYPE_INIT = 1;
		[Flags]
		enum InitMFlags
		{
			None = 0,
			AnsiCodePage = 1,
			NoReply = 2,
		}

		#region NetworkDeviceListener Members

		private static void LoopedSend (Socket s, byte[] buffer, int offset, int count)
		{
			do {
				int nwritten = s.Send (buffer, offset, count, SocketFlags.None);
				offset += nwritten;
				count -= nwritten;
			} while (count > 0);
		}
		/// <summary>
		/// If constructing or starting the client throws, the error is logged and the socket is
		/// closed here, so it is not left open.
		/// </summary>
		protected override void ProcessNewClient (Socket client)
		{
			try {
				var mc = new PoiProxyClient (this, client);
				mc.Start ();
			}
			catch (Exception e) {
				_callbacks.Logger.LogMessage (Logging.MsrLogLevel.Error, "Error initializing client: {0}", e);
				client.Close ();
				return;
			}
		}

		private class PoiProxyClient
		{
			private readonly PoiProxyDeviceListener _owner;
			private readonly Socket _s;

			public PoiProxyClient (PoiProxyDeviceListener owner, Socket s)
			{
				_owner = owner;
				_s = s;
			}

			public void Start ()
			{
				FixedSizeReader fsr = new FixedSizeReader (this.GotMagic, _s, 8);
				fsr.StartRead ();
			}

			private void GotMagic (FixedSizeReader r)
			{
				if (!r.Succeeded) {
					_owner._callbacks.Logger.LogMessage (Logging.MsrLogLevel.Warning,
						"PoiProxyDeviceListener: Failed to read magic from caller: {0}/{1} bytes, exception {2}",
						r.ReceivedLength, r.ExpectedLength, r.Exception);
					_s.Close ();
					return;
				}
				// BitConverter uses the machine's byte order, so the magic and the length below
				// are decoded in host order.
				ulong magic = BitConverter.ToUInt64 (r.Data, 0);
				if (magic != POI_PROXY_MAGIC) {
					_owner._callbacks.Logger.LogMessage (Logging.MsrLogLevel.Warning,
						"PoiProxyDeviceListener: Invalid magic from client ({0:x16})", magic);
					_s.Close ();
					return;
				}
				FixedSizeReader fsr = new FixedSizeReader (this.GotMsgLength, _s, 4);
				fsr.StartRead ();
			}
			private void GotMsgLength (FixedSizeReader r)
			{
				if (!r.Succeeded) {
					_owner._callbacks.Logger.LogMessage (Logging.MsrLogLevel.Warning,
						"PoiProxyDeviceListener: Failed to read msg length from caller: {0}/{1} bytes, exception {2}",
						r.ReceivedLength, r.ExpectedLength, r.Exception);
					_s.Close ();
					return;
				}
				int msgLength = BitConverter.ToInt32 (r.Data, 0);
				// A length of 300000 exceeds the limit and ends the connection, while 0 is
				// accepted and starts a zero-byte read.
				if (msgLength < 0 || msgLength > POI_PROXY_MAX_MSGLEN) {
					FailMessage ("Invalid message length " + msgLength);
					return;
				}
				FixedSizeReader fsr = new FixedSizeReader (this.GotCompleteMessage, _s, msgLength);
				fsr.StartRead ();
			}

			/// <summary>
			/// Shared by every protocol rejection after the magic check; it closes the socket, so
			/// callers must return right after calling it.
			/// </summary>
			void FailMessage (string reason)
			{
				_owner._callbacks.Logger.LogMessage (Logging.MsrLogLevel.Warning,
					"PoiProxyDeviceListener: Unsupported message: " + reason);
				_s.Close ();
			}

			/// <summary>
			/// Big-endian base-128 integer: each byte with the high bit set adds 7 bits and
			/// continues. Bytes 0x81 0x01 give (1&lt;&lt;7)|1 = 129. There is no cap on byte count,
			/// so long inputs overflow int silently.
			/// </summary>
			private int ReadVLI (BinaryReader br)
			{
				int rv = 0;
				byte b = br.ReadByte ();
				while (b >= 128) {
					rv = (rv << 7) | (b & 127);
					b = br.ReadByte ();
				}
				rv = (rv << 7) | b;
				return rv;
			}

			private string ReadString (BinaryReader br)
			{
				int length = ReadVLI (br);
				byte[] buf = br.ReadBytes (length);
				return Encoding.UTF8.GetString (buf, 0, buf.Length);
			}

			private void GotCompleteMessage (FixedSizeReader r)
			{
				if (!r.Succeeded) {
					_owner._callbacks.Logger.LogMessage (Logging.MsrLogLevel.Warning,
						"PoiProxyDeviceListener: Failed to read msg from caller: {0}/{1} bytes, exception {2}",
					r.ReceivedLength, r.ExpectedLength, r.Exception);
					_s.Close ();
					return;
				}
				// Parsing is limited to the bytes actually received; reading past them throws out
				// of this handler.
				MemoryStream ms = new MemoryStream (r.Data, 0, r.ReceivedLength, false);
				BinaryReader br = new BinaryReader (ms);
				int msgType = br.ReadUInt16 ();
				if (msgType != POI_PROXY_MSGTYPE_INIT) {
					FailMessage ("Invalid message type " + msgType);
					return;
				}
				int msgLevel = br.ReadUInt16 ();
				if (msgLevel != POI_PROXY_MSGLEVEL_V1) {
					FailMessage ("Invalid message version " + msgLevel);
					return;
				}
				var mFlags = (InitMFlags)br.ReadInt32 ();
				InitMFlags supportedFlags = InitMFlags.NoReply;
				// Any set bit other than NoReply is rejected. Flags 3 leave AnsiCodePage and fail,
				// while flags 0 pass here but fail the NoReply check below.
				InitMFlags mFlags2 = mFlags & ~supportedFlags;
				if (mFlags2 != 0) {
					FailMessage ("Unsupported mflags in request: " + mFlags2);
					return;
				}
				if (0 == (mFlags & InitMFlags.NoReply)) {
					FailMessage ("We only support NoReply mode at this time");
					return;
				}
				// Ignore length
				br.ReadInt32 ();

				string host = null;
				string device = null;
				MsrDeviceProperties props = new MsrDeviceProperties ();
				int mCount = br.ReadInt32 ();
				StringBuilder sbLog = new StringBuilder ();
				sbLog.AppendFormat ("({0} items)", mCount);
				for (int i = 0; i < mCount; ++i) {
					string k = ReadString (br);
					string v = ReadString (br);
					// When a key repeats, the last value wins for Host and DevicePath.
					if (k == "Host")
						host = v;
					else if (k == "DevicePath")
						device = v;
					props.Add (k, v);
					sbLog.Append (' ').Append (k).Append ('=').Append (v);
				}
				// Host "pc1" and device "COM3" give \\pc1\COM3. A missing key formats as empty,
				// for example \\\COM3.
				string remotePath = String.Format (@"\\{0}\{1}", host, device);
				props["RemotePath"] = remotePath;
				_owner._callbacks.Logger.LogMessage (Logging.MsrLogLevel.Verbose,
					"Got POI proxy device: {0}", 
					sbLog.ToString ());
				// The socket now belongs to the device, and no further reads are started here.
				// DevicePath is replaced by the socket device's own path.
				SocketDevice sd = new SocketDevice (_s);
				props.DevicePath = sd.DevicePath;
				_owner._callbacks.DeviceAttached (new EnumeratedDevice (props, sd));
			}
		}
		#endregion
	}
	#endregion
}
// vim:sw=4:ts=4
