using System;
using System.Xml.Serialization;

namespace Synolix.Codec.Cobol
{
	/// <summary>
	/// Runtime state kept on a decoded message: the terminal it came from and the layout its reply
	/// must be encoded in.
	/// </summary>
	[Serializable]
	public class CobolCookieData
	{
		[XmlIgnore]
		public int TerminalId { get; set; }

		[XmlIgnore]
		public CobolMessageEncoderBase Encoder { get; set; }
	}
}
