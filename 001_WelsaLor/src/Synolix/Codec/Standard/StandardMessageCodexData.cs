/*
 * Holds the per-request cookie and the shared base for codecs that map StandardMessageData to a
 * message and back. Decode creates the concrete message, copies the lane id, and lets the
 * subclass's struct codec fill it from the argument pairs. Encode collects pairs from that same
 * struct codec. It then writes them after the cookie's header and this codec's function code.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace Synolix.Codec.Standard
{
    [Serializable]
	public class StandardCookieData
	{
		[XmlIgnore]
		public string HeaderData { get; set; }

		[XmlIgnore]
		public StandardMessageCodecBase ResponseCodec { get; set; }
	}

    [Serializable]
    public abstract class StandardMessageCodecBase
    {
        [XmlIgnore]
        private string _functionCode;

        [XmlIgnore]
        public string FunctionCode
        {
            get { return _functionCode; }
        }
        /// <summary>
        /// Written before every key=value pair by WriteReturns.
        /// </summary>
        protected const char FS_char = (char)28;

        protected StandardMessageCodecBase() { }

        protected StandardMessageCodecBase(string functionCode)
		{
			_functionCode = functionCode;
		}

		public virtual WelsaLor.MessageBase Decode(StandardMessageData md)
		{
			var request = CreateMessage();
			// Set before DecodePairs, so a laneID pair among the arguments can replace it, because
			// the transaction codecs map laneID to LaneId.
			request.LaneId = md.LaneId;
			var codec = GetStructCodec();
            codec.DecodePairs(request, md.Arguments);
			return request;
		}

		protected abstract WelsaLor.MessageBase CreateMessage();
		protected abstract StandardStructCodecBase GetStructCodec();

		protected void WriteHeader(StreamWriter w, WelsaLor.MessageBase message)
		{
			var Cookie = (StandardCookieData)message.CodecCookie;
            string HeaderData = Cookie.HeaderData;
			// With no header saved from the request, 28 spaces are written in its place.
			if (HeaderData == null)
				HeaderData = new string(' ', 28);
			w.Write(HeaderData);
			w.Write('\u0002');
			w.Write(this.FunctionCode);
		}

		protected void WriteReturns(StreamWriter w, System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> results)
		{
            if (results == null) return;
            foreach (var kvp in results)
            {
                w.Write(FS_char);
                w.Write(kvp.Key);
                w.Write('=');
                w.Write(kvp.Value);
            }
        }

		protected virtual System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> GetResults(WelsaLor.MessageBase message)
		{
			var codec = GetStructCodec();
			return codec.EncodePairs(message);
		}

		protected virtual void Encode(StreamWriter w, WelsaLor.MessageBase message)
		{
			var Cookie = (StandardCookieData)message.CodecCookie;
			// Pairs are gathered before writing starts, so a failure in EncodePairs leaves the
			// stream untouched.
			var results = GetResults(message);
			string HeaderData = Cookie.HeaderData;
			if (HeaderData == null)
				HeaderData = new string(' ', 28);
			StandardCodecUtil.WriteMessage(w, HeaderData, this.FunctionCode, results);
		}

		public void Encode(System.IO.Stream dest, WelsaLor.MessageBase message)
		{
			// The writer is flushed but not disposed, because disposing a StreamWriter would also
			// close dest, which the caller owns.
			var w = new StreamWriter(dest);
			Encode(w, message);
            w.Flush();        
        }
	}
}
