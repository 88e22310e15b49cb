/*
 * Frames messages on a byte stream with a four-byte big-endian length prefix, in both directions.
 * Send(MessageBase, type) picks a StandardMessageFormatter for the named type, attaches a header
 * cookie, encodes the body and passes it to the private Send, which prepends the length and writes
 * it. Receive reads the length header, rejects out-of-range sizes, reads that many bytes and
 * decodes them with a StandardMessageCodex. Every method uses the one stream field; an I/O failure
 * or Dispose raises ConnectionLost and drops the stream, after which the field is null.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Sockets;
using Synolix.Codec.Standard;
using WelsaLor.Utilities;
using Synolix.Codec; 
using WelsaLor;

namespace WelsaLor.SynolixConn
{
    /// <summary>
    /// Helper class episulating the Encoding and Decoding of SOCKET StreamS
    /// </summary>
    public class CodexHelper : IDisposable
    {
        #region Events
        /// <summary>
        /// Raised with this helper as argument when the stream is dropped, before the stream is
        /// disposed.
        /// </summary>
        public event Action<CodexHelper> ConnectionLost;

        void OnConnectionLost()
        {
            // The null check makes teardown happen once: a later failure or Dispose does nothing
            // after the first.
            if (this.s != null)
            {
                if (ConnectionLost != null)
                    ConnectionLost(this);
                s.Dispose();
                s = null;
            }
        }
        #endregion


        Stream s;
	    string _remoteEndpointStr;
	    const int MAX_MESSAGE_SIZE = 1024 * 256;	// 256K max
	    const int MAX_MESSAGE_TIME = 30 * 1000;	// 30 seconds max
		WelsaLor.Utilities.Logger logger;
	    int receiveLength;
	    string name;

	    /// <summary>
	    /// Wraps the socket in a NetworkStream that owns it, so disposing the stream also closes
	    /// the socket; the endpoint text is captured now for ToString.
	    /// </summary>
	    public CodexHelper(Socket s, Logger logger, string name)
            : this(new NetworkStream(s, true), s.RemoteEndPoint.ToString(), logger, name)
        {
        }

        StandardMessageFormatter formatter = null;
        /// <summary>
        /// Holds the four header bytes; reused by every GetReceiveLength call.
        /// </summary>
        byte[] receiveBuf = new byte[4];

        public CodexHelper(Stream s, string remoteEndpointStr, Logger logger, string name) 
        {
            _remoteEndpointStr = remoteEndpointStr;
            this.s = s;
	    this.logger = logger;
	    this.name = name;
        }

	/// <summary>
	/// Each call builds a new formatter for the type and a fresh MessageMetadata, so every sent
	/// message takes the next number from the formatter's shared sequence counter. The codec
	/// pairing flips with the type: a *_REQ type encodes with its request codec, a *_RSP type with
	/// its response codec. Returns the bytes written, header included.
	/// </summary>
	public int Send(MessageBase mb, string type)
	{
		switch (type) {
		case "POITRANS_REQ":
			formatter = new StandardMessageFormatter(
				"POITRANS_REQ",
				() => new TransactionRequestCodec("POITRANS_REQ"),
				() => new TransactionResponseCodec()
				);
			break;
		case "POITRANS_RSP":
			formatter = new StandardMessageFormatter(
				"POITRANS_RSP",
				() => new TransactionResponseCodec("POITRANS_RSP"),
				() => new TransactionRequestCodec()
				);
			break;
		case "POS_RSP":
			formatter = new StandardMessageFormatter(
				"POS_RSP",
				() => new POSResponseCodec("POS_RSP"),
				() => new POSRequestCodec()
				);
			break;
		case "POS_REQ":
			formatter = new StandardMessageFormatter(
				"POS_REQ",
				() => new POSRequestCodec("POS_REQ"),
				() => new POSResponseCodec()
				);
			break;
		}
		mb.CodecCookie = formatter.CreateCookieData(new MessageMetadata());
		return Send(formatter.EncodeMessage(mb));
	}

        /// <summary>
        /// Example: a 300-byte encoded body gets the header bytes 00 00 01 2C, and 304 is returned.
        /// </summary>
        int Send(MemoryStream ms)
        {
            byte[] buf = ms.ToArray();

	    // big-endian message length header
            ms = new MemoryStream(buf.Length + 4);
            int len = IPAddress.HostToNetworkOrder(buf.Length);
	    byte[] b = BitConverter.GetBytes(len);
	    ms.Write(b, 0, b.Length);
            ms.Write(buf, 0, buf.Length);

            // send message and return bytes sent
            byte[] payload = ms.ToArray();
            s.Write(payload, 0, payload.Length);
            return payload.Length;
        }


	void GetReceiveLength()
	{
		try 
		{
			// A read may return fewer than four bytes, so the loop reads until the header is
			// complete; a zero-length read means the peer closed.
			int count = s.Read(receiveBuf, 0, receiveBuf.Length);
			while (count < 4) {
				int inc = s.Read(receiveBuf, count, receiveBuf.Length - count);
				if (inc == 0)
					throw new Exception("Socket closed");
				count += inc;
			}
		}
		catch (Exception e) 
		{
			if (logger != null && name != null) 
				logger.LogMessage((LogEntry)null, "Info", 
						  string.Format("Workstation '{0}' I/O error: {1}", name, e));

			// On any failure the connection is torn down and receiveLength is set to 0, which
			// Receive treats as the error marker.
			OnConnectionLost();
			receiveLength = 0;
			return;
		}

		// ok the length field is [in Big Endian format or Network Byte Order] we have
		// to adjust it to the native format
		Array.Reverse(receiveBuf);
		// On a little-endian host, reversing the bytes turns network order into the order
		// BitConverter reads; 00 00 01 00 becomes 256.
		receiveLength = BitConverter.ToInt32(receiveBuf, 0);
	}

	/// <summary>
	/// Receive a packet whose length is given by the big-endian length header
	/// IF there is an error the packet can still be returned (e.g. incompleted buffers)
	/// </summary>
	/// <param name="returnNullIfError"></param>
	/// <returns></returns>
	public object Receive(bool returnNullIfError=false)
	{
		GetReceiveLength();

		// Negative lengths and lengths above 256K close the connection; the length then becomes 0,
		// so an empty buffer is decoded unless returnNullIfError is set.
		if (receiveLength < 0 || receiveLength > MAX_MESSAGE_SIZE) {
			if (logger != null)
				logger.LogMessage((LogEntry)null, "Info", string.Format("Closing connection from {0} due to excessively large packet (0x{1:X} / {2:N0} bytes)", this, receiveLength, receiveLength));
			OnConnectionLost();
			receiveLength = 0;
		}

		if (receiveLength == 0 & returnNullIfError)
			return null;

		// get the full packet now knowing its length
		return Receive(receiveLength);
	}

        /// <summary>
        /// Reads exactly packetLen bytes in a loop. If a read throws or the peer closes, the loop
        /// stops and the partly filled buffer, zero in its unread tail, is still decoded; a
        /// zero-byte read tears the connection down first.
        /// </summary>
        public object Receive(int packetLen)
        {
            byte[] buf = new byte[packetLen];

		int bytesReceived = 0;
		while (bytesReceived < buf.Length) {
			try 
			{
				int count = s.Read(buf, bytesReceived, buf.Length - bytesReceived);
				if (count == 0) {
					OnConnectionLost();
					throw new Exception("Connection lost");
				}
				bytesReceived += count;
			}
			catch (Exception) { break; }
		}

		StandardMessageCodex codex = new StandardMessageCodex(null);
            return codex.Decode(buf);
        }


        /// <summary>
        /// Closes the stream without raising ConnectionLost or clearing the field; Dispose does
        /// both.
        /// </summary>
        public void Shutdown()
        {
            s.Close();
        }



	public void Dispose()
	{
		OnConnectionLost();
	}

	/// <summary>
	/// Returns the remote endpoint text given at construction, used in the oversize-packet log
	/// line.
	/// </summary>
	override public string ToString()
	{
		return _remoteEndpointStr;
	}

    }
}
