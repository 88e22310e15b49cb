using System;
using System.Globalization;
using System.Text;

namespace Synolix.Codec.Cobol
{
	/// <summary>
	/// Reads fixed-width fields in order from a COBOL message body (ASCII).
	///
	/// Wire layout (shared with CobolMessageWriter):
	///   header   MessageType  8  e.g. "TRANQ003", left-justified
	///            TerminalId   8  digits, zero-filled (the lane)
	///   replies  DecisionCode 1, MessageText50 50, ResponseCode10 10, then the layout's own fields
	/// Field formats:
	///   text     left-justified, space-filled; an all-blank field reads as null
	///   integer  right-justified, zero-filled digits
	///   decimal  zero-filled digits with two implied decimals ("000001250" is 12.50);
	///            an optional decimal is all blanks when it has no value
	///   hex      zero-filled upper-case hex digits
	///   enum     the code from the field's EnumCodec, space-filled
	/// </summary>
	public class CobolMessageReader
	{
		private readonly string _message;
		private int _position;

		public CobolMessageReader(byte[] message)
		{
			_message = Encoding.ASCII.GetString(message);
		}

		private string ReadRaw(CobolField field)
		{
			if (_position + field.Length > _message.Length)
				throw new InvalidOperationException("Message ends inside field " + field.Name);
			string raw = _message.Substring(_position, field.Length);
			_position += field.Length;
			return raw;
		}

		public string ReadString(CobolField field)
		{
			string s = ReadRaw(field).TrimEnd(' ');
			return s.Length == 0 ? null : s;
		}

		public char ReadChar(CobolField field)
		{
			return ReadRaw(field)[0];
		}

		public int ReadInteger(CobolField field)
		{
			return int.Parse(ReadRaw(field), NumberStyles.None, CultureInfo.InvariantCulture);
		}

		public int ReadHex(CobolField field)
		{
			return int.Parse(ReadRaw(field), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
		}

		public decimal ReadDecimal(CobolField field)
		{
			return ParseDecimal(ReadRaw(field));
		}

		public decimal? ReadOptDecimal(CobolField field)
		{
			string raw = ReadRaw(field);
			if (raw.Trim().Length == 0)
				return null;
			return ParseDecimal(raw);
		}

		private static decimal ParseDecimal(string raw)
		{
			return decimal.Parse(raw, NumberStyles.None, CultureInfo.InvariantCulture) / 100;
		}

		public T ReadEnum<T>(CobolField field, EnumCodec<T> codec) where T : struct
		{
			string code = ReadRaw(field).TrimEnd(' ');
			T value;
			if (!codec.TryDecode(code, out value))
				throw new InvalidOperationException("Invalid value '" + code + "' in field " + field.Name);
			return value;
		}
	}
}
