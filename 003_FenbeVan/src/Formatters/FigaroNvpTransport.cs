using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace FenbeVan.Formatters
{
	/// <summary>
	/// Name-value pairs over TCP to FigaroService's nvpPort. The request bytes already carry their
	/// length frame (PosRequestBareNvpCodec adds it); the reply is read by its frame: a 4-byte
	/// big-endian length, or "CBL1" and eight digits in COBOL format.
	/// </summary>
	public class FigaroNvpTransport : ITestMessageTransport
	{
		readonly IPEndPoint _endPoint;
		readonly bool _isCobolFormat;

		public FigaroNvpTransport(IPEndPoint endPoint, bool isCobolFormat)
		{
			_endPoint = endPoint;
			_isCobolFormat = isCobolFormat;
		}

		static void ReadFully(Socket s, byte[] buf, int offset)
		{
			while (offset < buf.Length)
			{
				int n = s.Receive(buf, offset, buf.Length - offset, SocketFlags.None);
				if (n == 0)
					throw new Exception("Premature connection close");
				offset += n;
			}
		}

		/// <summary>
		/// The reply is a MemoryStream of the frame header and body, positioned after the header.
		/// Cancelling closes the socket.
		/// </summary>
		public TestMessageTransportData SubmitRequest(object requestData, CancellationToken ct)
		{
			using (var s = new Socket(_endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp))
			using (ct.Register(s.Close))
			{
				s.Connect(_endPoint);
				s.Send((byte[])requestData);

				var header = new byte[_isCobolFormat ? 12 : 4];
				ReadFully(s, header, 0);
				int len = _isCobolFormat
					? int.Parse(Encoding.ASCII.GetString(header, 4, 8))
					: IPAddress.NetworkToHostOrder(BitConverter.ToInt32(header, 0));
				var frame = new byte[header.Length + len];
				header.CopyTo(frame, 0);
				ReadFully(s, frame, header.Length);

				var ms = new MemoryStream(frame);
				ms.Position = header.Length;
				return new TestMessageTransportData { Encoding = "application/vnd.nvp", TransportData = new Hashtable(), RawMessage = ms };
			}
		}
	}
}
