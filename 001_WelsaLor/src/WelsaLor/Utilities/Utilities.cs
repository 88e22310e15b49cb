/*
 * Declares utility enums: text encode modes, an error code, argument kinds, ASCII control codes, a
 * check kind, protocols and recovery actions, all plain values with no state.
 */
using System.Runtime.Remoting.Channels;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;


namespace WelsaLor.Utilities 
{
	#region Exceptions, Enums, Delegates

	public enum EncodeMode
	{
		None,
		HtmlEncode,
		/// <summary>
		/// ESCAPE_NONE aliases this value 2, so the unnumbered ISLISODecode after it gets 3.
		/// </summary>
		Square,
		/// <summary>Control characters named in square brackets, nothing else escaped (same as Square)</summary>
		ESCAPE_NONE = Square,
		/// <summary>An ISL data block with its control characters named in square brackets</summary>
		ISLISODecode
	}

	internal enum Error
	{
		/// <summary>
		/// Starting at 3012, not 0, means default(Error) matches no named member.
		/// </summary>
		GenericError = 3012,
	}

	public enum ArgType { Option, OptionWithArg, OptionHelp, PositionalOption, Onoff };

	public enum AsciiChar : byte
	{
		NUL = 0,
		SOH = 1,
		STX = 2,
		ETX = 3,
		EOT = 4,
		ENQ = 5,
		ACK = 6,
		BEL = 7,
		BS = 8,
		HT = 9,
		LF = 10,
		VT = 11,
		FF = 12,
		CR = 13,
		SO = 14,
		SI = 15,
		DLE = 16,
		DC1 = 17,
		DC2 = 18,
		DC3 = 19,
		DC4 = 20,
		NAK = 21,
		SYN = 22,
		ETB = 23,
		CAN = 24,
		EM = 25,
		SUB = 26,
		ESC = 27,
		FS = 28,
		GS = 29,
		RS = 30,
		US = 31,
		/// <summary>
		/// Length is 32, the count of the codes 0 to 31 above, not a control code itself.
		/// </summary>
		Length = 32,
	}

	public enum CheckType
	{
		Damm = 0,
	}

	public enum Protocol
	{
		Http = 0,
		NvPairs = 1,
		Simphony = 2,
		SslHttp = 3,
		SynolixConn = 4,
		PosiTouch = 5,
	}

	public enum RecoverAction
	{
		None = 0,
		Restart = 1,
		Reboot = 2,
		RunCommand = 3,
	}

	#endregion

}
