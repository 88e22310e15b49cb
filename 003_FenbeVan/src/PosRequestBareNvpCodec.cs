using Synolix.Codec.Standard;
using WelsaLor;
using FenbeVan.Formatters;
using WelsaLor.SynolixConn;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace FenbeVan
{
    /// <summary>
    /// This encodes an MXP POSRequest message in standard (stx/etx) format.
    /// Used to encode application requests ("POS_REQ") exactly like the real VRS POS sends requests.
    /// Prefixes a 4-byte or 12-byte length prefix (depending on codec type)
    /// </summary>
    class PosRequestBareNvpCodec : ITestRequestCodec, ITestResponseCodec
    {
        /// <summary>
        /// Encodes POSRequest objects and decodes replies; used by the object overload and by
        /// DeserializeResponse, so both share one "POS_REQ" setup.
        /// </summary>
        static readonly MessageFormatter _formatter = new StandardMessageFormatter("POS_REQ",
                () => new POSRequestCodec("POS_REQ"),
                () => new POSResponseCodec());
        /// <summary>
        /// Has no codec factories and only frames text already in message form; the text overload
        /// uses it so a typed string goes out as written.
        /// </summary>
        static readonly MessageFormatter _textFormatter = new StandardMessageFormatter("Standard", null, null);
        
        private void AddFraming(SerializedTestMessage stm, MessageFormatter formatter, byte[] raw_treq) {
            MemoryStream mem = new MemoryStream();
            byte[] lf;
            // The header is "CBL1" plus the body length as eight decimal digits, so a 250-byte
            // body gives "CBL100000250" (12 bytes).
            if (formatter.IsCobolFormat)
            {
                string hdr = "CBL1"+ raw_treq.Length.ToString("D8");
                lf = Encoding.ASCII.GetBytes(hdr);
            } else {
                // Add 4-byte length prefix
                int len_netorder = IPAddress.HostToNetworkOrder(raw_treq.Length);
                // BitConverter emits host order, so the value is swapped to network order first; a
                // 250-byte body then begins 00 00 00 FA.
                lf = System.BitConverter.GetBytes(len_netorder);
            }
            // The prefix counts only the body bytes, not itself, and must be written before the
            // body.
            mem.Write(lf,0,lf.Length);
            // Add the rest of the stream
            mem.Write(raw_treq, 0, raw_treq.Length);

            // RawMessageData and RawMessageText both hold the framed bytes, so the hex dump shows
            // exactly what is sent.
            byte[] raw_tos = mem.ToArray();
            stm.RawMessageData = raw_tos;
            stm.RawMessageText = TestMessageCodec.HexDump(raw_tos);
        }

        /// <summary>
        /// Serializes the specified <paramref name="s"/>.
        /// </summary>
        /// <param name="s">The message to serialize.</param>
        /// <param name="encoding">Encoding for the message.  May be null or empty.</param>
        /// <returns>
        /// An SerializedTestMessage containing a serialized POSRequest which was built from the <paramref name="s"/>,
        /// in standard stx/etx message format with length prefix.
        /// </returns>
        public SerializedTestMessage SerializeMessage(string s, TestMessageCodecMeta encoding) {
            SerializedTestMessage stm = new SerializedTestMessage();
            stm.TextMessage = s;
            // Throws if TransportData has no "meta" entry or it is not MessageMetadata; encoding
            // must not be null here.
            MessageMetadata mm = (MessageMetadata)encoding.TransportData["meta"];

            var fmt = _textFormatter;

            // Now serialize the message
            string txtmessage = s;
            var rawstream = new MemoryStream();
            fmt.EncodeMessage(rawstream, mm, txtmessage);
            byte[] raw_treq = rawstream.ToArray();

            // Framing follows the text formatter's IsCobolFormat, not the POS_REQ formatter's.
            AddFraming(stm, fmt, raw_treq);

            // Set the object version now - parse the message
            StandardMessageData parsedData = new StandardMessageData();
            // Parses the unframed bytes; the length prefix would not parse as part of the message.
            Synolix.Codec.Standard.StandardCodecUtil.ParseStandardMessage(raw_treq, parsedData);

            StandardMessageCodecBase enc = new POSRequestCodec();
            // ObjectMessage comes from re-decoding the encoded bytes, so it shows what the
            // receiver would read, not the typed text.
            stm.ObjectMessage = enc.Decode(parsedData);

            return stm;
        }

        /// <summary>
        /// Serializes the specified <paramref name="o"/>.
        /// </summary>
        /// <param name="o">The message to serialize.</param>
        /// <param name="encoding">Encoding for the message.  May be null or empty.</param>
        /// <returns>
        /// An SerializedTestMessage containing a serialized POSRequest which was built from the <paramref name="o"/>,
        /// in standard stx/etx message format with length prefix.
        /// </returns>
        public SerializedTestMessage SerializeMessage(object o, TestMessageCodecMeta encoding) {
            SerializedTestMessage stm = new SerializedTestMessage();
            stm.ObjectMessage = o;

            // Same "meta" requirement as the text overload.
            MessageMetadata mm = (MessageMetadata)encoding.TransportData["meta"];
            MessageBase mb = (MessageBase)o;
            // The casts fail early if o is not a POSRequest; req itself is not read again.
            POSRequest req = (POSRequest)o;

            // Serialize the message
            MessageFormatter fmt = _formatter;

            // Setup the message cookie
            object cookie = fmt.CreateCookieData(mm);
            // The cookie is set before EncodeMessage so the encoder can use metadata from mm.
            mb.CodecCookie = cookie;
            StringWriter strWriter = new StringWriter();
            MemoryStream rawStream = new MemoryStream();
            // Writes wire bytes to rawStream and a readable copy to strWriter in one pass.
            fmt.EncodeMessage(rawStream, mb, strWriter);
            byte[] raw_treq = rawStream.ToArray();

            // Build text output (we dont really need this until we want to start dumping a serialized request)
            stm.TextMessage = strWriter.ToString();

            AddFraming(stm, fmt, raw_treq);

            return stm;
        }

        /// <summary>
        /// Deserializes a <paramref name="data"/> to an object.
        /// </summary>
        /// <param name="data">The raw data to parse.</param>
        /// <param name="encoding">The encoding used to parse this.  May be null or empty.</param>
        /// <returns></returns>
        public SerializedTestMessage DeserializeResponse(object data, TestMessageCodecMeta encoding) {
            SerializedTestMessage stm = new SerializedTestMessage();
            stm.RawMessageData = data;

            // data must be a MemoryStream; ToArray copies all of it regardless of Position.
            MemoryStream js = (MemoryStream)data;
            byte[] rdata = js.ToArray();
            stm.RawMessageText = TestMessageCodec.HexDump(rdata);
            // Only the bytes from the current Position on are decoded, so a caller that has
            // already read the length prefix leaves it out of the decode while the hex dump still
            // shows it.
            byte[] dataResp = new byte[js.Length - js.Position];
            js.Read(dataResp, 0, dataResp.Length);

            StringWriter sw = new StringWriter();

            // The reply is decoded with the POS_REQ formatter's response codec and its text form
            // goes to sw.
            stm.ObjectMessage = _formatter.DecodeReply(dataResp, sw);
            stm.TextMessage = sw.ToString();

            return stm;
        }
    }
}
