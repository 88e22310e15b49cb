/*
 * Frames and parses the text wire format: a fixed-width header, STX, a function code, then
 * name=value fields each ended by FS. A field value can itself be a structure wrapped in SI...SO,
 * or an array whose elements end with GS. The splitters therefore track SI/SO nesting depth and
 * treat a separator as a boundary only at depth zero. WriteMessage and WriteKeyValuePairs build
 * outgoing text, while ParseStandardMessage turns an incoming byte buffer into a
 * StandardMessageData by way of SplitNvp and SplitKeyValue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Synolix.Codec.Standard
{
	public static class StandardCodecUtil
	{
		public const int LANEID_SIZE = 9;
		public const int INTERFACEID_SIZE = 16;
		public const int SEQNUM_SIZE = 2;
		public const int RFU_SIZE = 1;
		/// <summary>
		/// 9 + 16 + 2 + 1 = 28 characters. This is the exact length WriteMessage requires and the
		/// offset where ParseStandardMessage expects STX.
		/// </summary>
		public const int HEADER_SIZE = LANEID_SIZE + INTERFACEID_SIZE + SEQNUM_SIZE + RFU_SIZE;

		public const char STX_char = (char)0x02;
		public const char FS_char = (char)0x1C;
		public const char SI_char = (char)0x0F;
		public const char SO_char = (char)0x0E;
		public const char GS_char = (char)0x1D;

		public static readonly char[] FS_array = new[] { FS_char };
		private static readonly char[] FS_SI_SO_array = new[] { SO_char, SI_char, FS_char };
		private static readonly char[] GS_SI_SO_array = new[] { SO_char, SI_char, GS_char };

		public static readonly EnumCodec<WelsaLor.TransactionType> TransactionTypeCodec;
		public static readonly EnumCodec<WelsaLor.PaymentDataSource> PaymentDataSourceCodec;

		/// <summary>
		/// Fills the two enum codecs once, before any member of the class is used, mapping each
		/// enum member to its one-letter wire code.
		/// </summary>
		static StandardCodecUtil()
		{
			TransactionTypeCodec = new EnumCodec<WelsaLor.TransactionType>();
			TransactionTypeCodec.Add(WelsaLor.TransactionType.Purchase, "P");
			TransactionTypeCodec.Add(WelsaLor.TransactionType.Return, "R");
			TransactionTypeCodec.Compact();

			PaymentDataSourceCodec = new EnumCodec<WelsaLor.PaymentDataSource>();
			PaymentDataSourceCodec.Add(WelsaLor.PaymentDataSource.Card, "C");
			PaymentDataSourceCodec.Add(WelsaLor.PaymentDataSource.RequestId, "R");
			PaymentDataSourceCodec.Compact();
		}

		public static string CreateMessageHeader(int laneId, string interfaceName, int seqNum)
		{
			// The lane id is zero-padded to 9 digits, the interface name is left-aligned and
			// space-padded to 16, and the sequence number is zero-padded to 2; a trailing space
			// fills the last slot. For laneId 42, "POS" and seqNum 7 this gives "000000042", "POS"
			// plus 13 spaces, then "07 ". A longer name or a three-digit number makes the header
			// too long, and WriteMessage then throws.
			return string.Format(CultureInfo.InvariantCulture, "{0:D" + LANEID_SIZE + "}{1,-" + INTERFACEID_SIZE + "}{2:D" + SEQNUM_SIZE + "} ", laneId, interfaceName, seqNum);
		}

		public static void WriteKeyValuePairs(TextWriter w, IEnumerable<KeyValuePair<string, string>> pairs)
		{
			foreach (var kv in pairs)
			{
				// Every pair, including the last, is followed by FS; keys and values are written
				// as they are, with no escaping.
				w.Write(kv.Key);
				w.Write('=');
				w.Write(kv.Value);
				w.Write(StandardCodecUtil.FS_char);
			}
		}

		public static void WriteMessage(TextWriter w, string header, string functionCode, IEnumerable<KeyValuePair<string, string>> pairs)
		{
			if (header.Length != StandardCodecUtil.HEADER_SIZE)
				throw new InvalidOperationException("Header is wrong length (is " + header.Length + ", expected " + StandardCodecUtil.HEADER_SIZE + ")");

			w.Write(header);
			w.Write(StandardCodecUtil.STX_char);
			w.Write(functionCode);
			w.Write(StandardCodecUtil.FS_char);
			WriteKeyValuePairs(w, pairs);
		}
		
		// start_offset, end_offset are string offsets for the start/end of the fields (not including the start/end delimiters)
		static int FindFieldEnd(string message, int start_offset, int end_offset)
		{
			// Depth counts the SI characters minus the SO characters seen so far, so an FS inside
			// a nested structure does not end the field. In "A=<SI>X=1<FS><SO><FS>" the first FS
			// is at depth 1 and is skipped; the field ends at the FS after SO.
			int i = start_offset;
			int depth = 0;
			while (i < end_offset)
			{
				i = message.IndexOfAny(FS_SI_SO_array, i);
				if (i < 0)
					return end_offset;	// end of string, if field isn't terminated
				switch (message[i])
				{
					case StandardCodecUtil.SI_char:
						++depth;
						break;
					case StandardCodecUtil.SO_char:
						--depth;
						break;
					case StandardCodecUtil.FS_char:
						if (depth == 0)
							return i;
						break;
					default:
						break;
				}
				++i;
			}
			return i;
		}

		// start_offset, end_offset are string offsets for the start/end of the array (not including the start/end delimiters)
		static int FindGroupEnd(string message, int start_offset, int end_offset)
		{
			int i = start_offset;
			int depth = 0;
			while (i < end_offset)
			{
				// Same walk as FindFieldEnd, but GS is the boundary. An element that is a
				// structure therefore keeps its inner separators.
				i = message.IndexOfAny(GS_SI_SO_array, i, end_offset - i);
				if (i < 0)
					return end_offset;	// end of string, if field isn't terminated
				switch (message[i])
				{
					case StandardCodecUtil.SI_char:
						++depth;
						break;
					case StandardCodecUtil.SO_char:
						--depth;
						break;
					case StandardCodecUtil.GS_char:
						if (depth == 0)
							return i;
						break;
					default:
						break;
				}
				++i;
			}
			return i;
		}

		public static List<string> SplitArray(string message, int start_offset, int end_offset)
		{
			var l = new List<string>();
			int ofs = start_offset;
			int i = 0;
			while (ofs < end_offset)
			{
				int g = FindGroupEnd(message, ofs, end_offset);
				// Empty element text, as between two adjacent GS, is skipped rather than added as
				// an empty string.
				if (g > ofs)
				{
					++i;
					if (g > ofs)
						l.Add(message.Substring(ofs, g-ofs));
				}
				// Steps past the GS; when g equals end_offset this leaves ofs beyond the range and
				// the loop ends.
				ofs = g+1;
			}
			return l;
		}

		// start_offset, end_offset are string offsets for the start/end of the array (not including the start/end delimiters)
		public static List<KeyValuePair<string, string>> SplitNvp(string message, int start_offset, int end_offset)
		{
			var l = new List<KeyValuePair<string,string>>();
			int ofs = start_offset;
			int i = 0;
			while (ofs < end_offset)
			{
				int fld_end = FindFieldEnd(message, ofs, end_offset);
				if (fld_end > ofs)
				{
					++i;
					var keyvalue = SplitKeyValue(message.Substring(ofs, fld_end-ofs));
					// A non-empty field with no '=' is an error. Here i counts the non-empty
					// fields from 1.
					if (keyvalue.Value == null)
					{
						throw new InvalidOperationException("Argument #" + i + " is missing '=' separator");
					}
					// A field with an empty value, such as "B=", is dropped, so on decode its
					// property keeps whatever value it already had.
					if (keyvalue.Value.Length > 0)
					{
						l.Add(keyvalue);
					}
				}
				ofs = fld_end+1;
			}
			return l;
		}

		// Fills in the NVP array, HeaderData, FunctionCode and LaneId of the message.
		public static void ParseStandardMessage(byte[] message, StandardMessageData smd)
		{
			string s = Encoding.UTF8.GetString(message);

			if (s.Length < StandardCodecUtil.HEADER_SIZE + 1)
			{
				throw new InvalidOperationException("Received message is impossibly short (" + s.Length + ")");
			}
			// Headers aren't CLS-terminated, so terminate it with a space.
			if (s[StandardCodecUtil.HEADER_SIZE] != StandardCodecUtil.STX_char)
				throw new InvalidOperationException("Expected STX (0x02) at offset " + StandardCodecUtil.HEADER_SIZE);
			string headerData = s.Substring(0, StandardCodecUtil.HEADER_SIZE - 1) + " ";		// set last header char to " " so it looks CLS-terminated.
			smd.HeaderData = headerData;
			// The function code runs from just after STX up to the first FS. Everything after that
			// FS, to the end of the string, is split into name=value arguments.
			int end_of_function_code = s.IndexOf(StandardCodecUtil.FS_char, HEADER_SIZE + 1);
			smd.FunctionCode = s.Substring(HEADER_SIZE + 1, end_of_function_code - HEADER_SIZE - 1);
			smd.Arguments = StandardCodecUtil.SplitNvp(s, end_of_function_code + 1, s.Length);
			// The lane id comes from the first 9 header characters and is parsed with
			// NumberStyles.None, so only digits are accepted; spaces or a sign make int.Parse
			// throw.
			smd.LaneId = int.Parse(headerData.Substring(0, LANEID_SIZE), NumberStyles.None, CultureInfo.InvariantCulture);
		}

		public static string ReqToRsp(string s)
		{
			if (s == null)
				return null;
			else if (s.EndsWith("_REQ"))
			{
				// Copies all but the last two characters and appends "SP", so "SALE_REQ" becomes
				// "SALE_R" and then "SALE_RSP". Names that do not end in "_REQ" are returned
				// unchanged.
				var sb = new StringBuilder(s, 0, s.Length - 2, s.Length);
				sb.Append("SP");
				return sb.ToString();
			}
			else
				return s;
		}

		public static KeyValuePair<string,string> SplitKeyValue(string s)
		{
			string key, value;
			if (string.IsNullOrEmpty(s))
			{
				// Null or empty input gives a null key and a null value. Text without '=' gives a
				// null value, which SplitNvp reports as a missing separator. Only the first '='
				// splits, so "K=a=b" gives key "K" and value "a=b".
				value = key = null;
			}
			else
			{
				int i = s.IndexOf('=');
				if (i < 0)
				{
					key = s;
					value = null;
				}
				else
				{
					key = s.Substring(0, i);
					value = s.Substring(i + 1);
				}
			}
			return new KeyValuePair<string, string>(key, value);
		}
	}
}
