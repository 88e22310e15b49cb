using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Synolix.Codec.Cobol
{
	/// <summary>
	/// Writes fixed-width fields in order to a COBOL message body (ASCII), in the layout and
	/// formats described on CobolMessageReader. A value wider than its field is refused, except
	/// through WriteStringTrunc.
	/// </summary>
	public class CobolMessageWriter
	{
		private readonly StreamWriter _writer;

		public CobolMessageWriter(Stream dest)
		{
			_writer = new StreamWriter(dest, Encoding.ASCII);
		}

		public void Flush()
		{
			_writer.Flush();
		}

		public void WriteString(CobolField field, string value)
		{
			value = value ?? "";
			if (value.Length > field.Length)
				throw new InvalidOperationException("Value for field " + field.Name + " is longer than " + field.Length);
			_writer.Write(value.PadRight(field.Length));
		}

		public void WriteStringTrunc(CobolField field, string value)
		{
			if (value != null && value.Length > field.Length)
				value = value.Substring(0, field.Length);
			WriteString(field, value);
		}

		public void WriteChar(CobolField field, char value)
		{
			WriteString(field, new string(value, 1));
		}

		public void WriteInteger(CobolField field, int value)
		{
			WriteString(field, value.ToString("D" + field.Length, CultureInfo.InvariantCulture));
		}

		public void WriteHex(CobolField field, int value)
		{
			WriteString(field, value.ToString("X" + field.Length, CultureInfo.InvariantCulture));
		}

		public void WriteDecimal(CobolField field, decimal value)
		{
			long cents = (long)decimal.Round(value * 100);
			WriteString(field, cents.ToString("D" + field.Length, CultureInfo.InvariantCulture));
		}

		public void WriteDecimal(CobolField field, decimal? value)
		{
			if (value.HasValue)
				WriteDecimal(field, value.Value);
			else
				WriteString(field, null);
		}

		public void WriteEnum<T>(CobolField field, EnumCodec<T> codec, T value) where T : struct
		{
			WriteString(field, codec.Encode(value));
		}
	}
}
