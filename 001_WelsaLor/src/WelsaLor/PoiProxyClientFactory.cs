using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Collections.Generic;

namespace WelsaLor
{
	/// <summary>
	/// Opens a data channel by sending one POI_PROXY_INIT request over an already-connected
	/// channel. The channel is reported opened right after the write, without waiting for a reply.
	/// </summary>
	public class PoiProxyClientFactory : DataChannelFactoryEx
    {
		private IDataChannel _channel;
		private KeyValuePair<string,string>[] _proxyData; // data to send with the POI_PROXY_INIT message

		#region POI PROXY Protocol definitions

		const ulong POI_PROXY_MAGIC = 0x504F4950524F5859; // "POIPROXY"
		const ushort POI_PROXY_MSGLEVEL_V1 = 0x1;
		const ushort POI_PROXY_MSGTYPE_INIT = 0x1;

		public const int POI_PROXY_INIT_REQ_MFLAG_ACP = (1 << 0);
		public const int POI_PROXY_INTI_REQ_MFLAG_NOREPLY = (1 << 1);

		public const int POI_PROXY_INIT_RSP_MFLAG_ACP = (1 << 0);
		public const int POI_PROXY_INIT_RSP_MFLAG_SUCCESS = (1 << 1);
		public const int POI_PROXY_INIT_RSP_MFLAG_MESSAGE = (1 << 2);
		#endregion

		public PoiProxyClientFactory(DataChannelContext context, IDataChannel channel, KeyValuePair<string, string>[] proxyData)
			: base(context)
		{
			_channel = channel;
			_proxyData = proxyData;
		}

		private void OnDataChannelFailed(object unused)
		{
			OnDataChannelFailed();
		}


		protected override bool OpenOnBackgroundThread { get { return true; } } // it is safe to do the init request on a background thread

		private readonly object _eventLock = new object();
		
		protected override void OpenImpl()
		{
			// The handler is subscribed before the IsClosed check, so a close that happens in
			// between still raises the failure through the handler; the barrier keeps the read
			// from moving ahead of the subscription.
			_channel.Closed += _channel_Closed;
			Thread.MemoryBarrier();
			if (_channel.IsClosed)
			{
				LogMessage("Our channel got closed before we even got to the Open() call!");
				OnDataChannelFailed();
				return;
			}

			OnDataChannelOpening(_channel);
			SendPoiProxyInit();
		}

		private void NegotiatePoiProxyConnection(object unused)
		{
			SendPoiProxyInit();
		}

		private byte[] _vliBuffer = new byte[8]; // scratch buffer for VLI encoding

		private void WriteVli(System.IO.BinaryWriter bw, int value)
		{
			WriteVli(bw, (uint)value);
		}

		/// <summary>
		/// Writes a big-endian base-128 number: every byte except the last has the high bit set.
		/// Example: 300 becomes 0x82 0x2C. Eight bytes hold 56 bits; larger values are cut off
		/// because i stops at 0.
		/// </summary>
		private void WriteVli(System.IO.BinaryWriter bw, uint value)
		{
			byte[] buf = _vliBuffer;

			int i = buf.Length - 1;
			buf[i] = (byte)(value & 0x7F);
			value >>= 7;
			while (value > 0 && i > 0)
			{
				buf[--i] = (byte)(0x80 | (value & 0x7F));
				value >>= 7;
			}

			// Writes only the part of the scratch buffer that was used. The shared buffer means
			// calls must not overlap.
			bw.Write(buf, i, buf.Length - i);
		}

		/// <summary>
		/// The length prefix counts UTF-8 bytes, not characters. A null string throws.
		/// </summary>
		private void WriteString(System.IO.BinaryWriter bw, string s)
		{
			byte[] data = System.Text.Encoding.UTF8.GetBytes(s);
			WriteVli(bw, (uint)data.Length);
			bw.Write(data, 0, data.Length);
		}

		private void WriteKeyValue(System.IO.BinaryWriter bw, KeyValuePair<string, string> kvp)
		{
			WriteString(bw, kvp.Key);
			WriteString(bw, kvp.Value);
		}

		class POI_PROXY_INIT_REQ
		{
			public int mFlags;
			public int oFlags;
			public KeyValuePair<string, string>[] dataItems;
		}

		// caller should lock _eventLock first, if needed
		// building the request header in a MemoryStream involves untwiddling the hdrLen field, etc
		private byte[] BuildInitRequest(POI_PROXY_INIT_REQ initReq)
		{
			MemoryStream data = new System.IO.MemoryStream();
			BinaryWriter bw = new BinaryWriter(data);
			bw.Write(POI_PROXY_MAGIC);
			// The length slot is written as 0 and filled in afterwards. It counts from just after
			// the slot, so it includes the level and type.
			int hdrLen0 = (int)bw.Seek(0, SeekOrigin.Current);
			bw.Write(0);
			int hdrLen1 = (int)bw.Seek(0, SeekOrigin.Current);
			bw.Write(POI_PROXY_MSGLEVEL_V1);	// version level
			bw.Write(POI_PROXY_MSGTYPE_INIT);	// message type

			// build request body - these bytes get counted in the hdrLen.
			KeyValuePair<string, string>[] inputData = initReq.dataItems ?? new KeyValuePair<string, string>[0];
			bw.Write(initReq.mFlags);
			bw.Write(initReq.oFlags);
			bw.Write(inputData.Length);
			foreach (var kvp in inputData) WriteKeyValue(bw, kvp);

			int hdrLen2 = (int)bw.Seek(0, SeekOrigin.Current);
			bw.Seek(hdrLen0, SeekOrigin.Begin);
			// Example: with no data items, the value is 2+2+4+4+4 = 16.
			bw.Write(hdrLen2 - hdrLen1);
			bw.Flush();

			return data.ToArray();
		}

		public void SendPoiProxyInit()
		{
			POI_PROXY_INIT_REQ req = new POI_PROXY_INIT_REQ();
			// NOREPLY asks the other side not to send a response, which is why no response is
			// read.
			req.mFlags = POI_PROXY_INTI_REQ_MFLAG_NOREPLY;
			req.oFlags = 0;
			req.dataItems = _proxyData;
			byte[] data = BuildInitRequest(req);
			_channel.Write(data, 0, data.Length);

			OnDataChannelOpened(_channel);
		}

		void _channel_Closed(IDataChannel sender)
		{
			// Unsubscribing first means a second Closed event does not report the failure again.
			_channel.Closed -= _channel_Closed;
			OnDataChannelFailed();
		}
    }
}
