/*
 * Applies TCP keep-alive settings to a socket through Socket.IOControl with the SIO_KEEPALIVE_VALS
 * control code, packing them into the 12-byte structure that control code takes.
 */
using System;
using System.Net.Sockets;
using System.Timers;
using MsrLib.Logging;

namespace MsrLib
{
	internal static class NetworkUtil
	{
		private const int SIO_KEEPALIVE_VALS = unchecked((int)0x98000004);

		public static void SetKeepAliveTimes(Socket s, bool enabled, int keepAliveMs, int keepAliveRetryMs)
		{
			var ka = new tcp_keepalive(true, 60000, 60000);

			s.IOControl(SIO_KEEPALIVE_VALS, ka.Serialize(), null);
		}

		[Serializable]
		private struct tcp_keepalive
		{
			private int on_off;
			private int keep_alive_time_ms;
			private int keep_alive_interval_ms;

			public tcp_keepalive (bool enabled, int keepAliveMs, int keepAliveRetryMs)
			{
				on_off = (enabled ? 1 : 0);
				keep_alive_time_ms = keepAliveMs;
				keep_alive_interval_ms = keepAliveRetryMs;
			}

			/// <summary>
			/// Writes one int little-endian at offset and returns 4, so 60000 (0x0000EA60) becomes
			/// the bytes 60 EA 00 00.
			/// </summary>
			private static int SerializeValue (byte[] buffer, int offset, int value)
			{
				if ((offset < 0) || (offset + 4 > buffer.Length)) {
					throw new ArgumentOutOfRangeException("offset");
				}


				int pos = offset;
				buffer[pos++] = unchecked((byte)(value & 0xff));
				value >>= 8;
				buffer[pos++] = unchecked((byte)(value & 0xff));
				value >>= 8;
				buffer[pos++] = unchecked((byte)(value & 0xff));
				value >>= 8;
				buffer[pos++] = unchecked((byte)(value & 0xff));
				value >>= 8;

				return 4;
			}

			public byte[] Serialize()
			{
				var buf = new byte[12];
				int pos = 0;

				pos += SerializeValue (buf, pos, on_off);
				pos += SerializeValue (buf, pos, keep_alive_time_ms);
				pos += SerializeValue (buf, pos, keep_alive_interval_ms);

				return buf;
			}
		}
	}
}
