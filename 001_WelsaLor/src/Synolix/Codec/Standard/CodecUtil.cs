/*
 * Supplies the text parse/encode pairs for the scalar types that StandardStructCodec.AddField
 * picks by property type, plus a ready-made string codec. Each Parse method has the TryParse shape
 * and returns false instead of throwing on bad text. Each nullable Encode returns null for no
 * value, which EncodePairs takes as "leave this field out". Numbers use the invariant culture, so
 * the wire text does not depend on the machine's locale.
 */
using System;
using System.Globalization;


namespace Synolix.Codec.Standard
{
	static class CodecUtil
	{
		/// <summary>
		/// Wraps a parse delegate and an encode delegate as an ICodec, so plain methods can be
		/// passed where a codec object is needed.
		/// </summary>
		private class SimpleCodec<T> : ICodec<T>
		{
			private readonly TryParseFunc<T> _decoder;
			private readonly Converter<T, string> _encoder;

			public SimpleCodec(TryParseFunc<T> decoder, Converter<T,string> encoder)
			{
				_decoder = decoder;
				_encoder = encoder;
			}

			public bool Decode(string text, out T value)
			{
				return _decoder(text, out value);
			}

			public string Encode(T value)
			{
				return _encoder(value);
			}
		}

		/// <summary>
		/// Passes text through unchanged both ways; AddArrayField uses it as the element codec for
		/// string arrays.
		/// </summary>
		public static readonly ICodec<string> StringCodec = new SimpleCodec<string>(ParseString, EncodeString);

		public static bool ParseChar(string s, out char result)
		{
			// Only the first character is kept, so "AB" decodes to 'A', and an empty string fails.
			if (s.Length == 0)
			{
				result = ' ';
				return false;
			}
			result = s[0];
			return true;
		}

		public static string EncodeChar(char c)
		{
			return new string(c, 1);
		}

		public static bool ParseChar(string s, out Nullable<char> result)
		{
			char c;
			var status = ParseChar(s, out c);
			result = c;
			return status;
		}

		public static string EncodeChar(Nullable<char> c)
		{
			if (!c.HasValue) return null;
			return EncodeChar(c.Value);
		}

		public static bool ParseDecimal(string s, out decimal result)
		{
			// Whitespace is trimmed first. A sign may lead or trail and a decimal point is
			// allowed, but group separators are not: "12.50-" gives -12.50 and "1,000" fails.
			s = s.Trim();
			return decimal.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out result);
		}

		public static string EncodeDecimal(decimal d)
		{
			return d.ToString(CultureInfo.InvariantCulture);
		}

		public static bool ParseDecimal(string s, out Nullable<decimal> result)
		{
			decimal d;
			var status = ParseDecimal(s, out d);
			result = d;
			return status;
		}

		public static string EncodeDecimal(Nullable<decimal> d)
		{
			if (!d.HasValue) return null;
			return EncodeDecimal(d.Value);
		}

		public static bool ParseGuid(string s, out Guid result)
		{
			s = s.Trim();
			return Guid.TryParse(s, out result);
		}

		public static string EncodeGuid(Guid g)
		{
			return g.ToString(null, CultureInfo.InvariantCulture);
		}

		public static bool ParseGuid(string s, out Guid? result)
		{
			Guid g;
			var status = ParseGuid(s, out g);
			// A failed parse leaves the nullable result null rather than an empty Guid.
			result = status ? g : (Guid?)null;
			return status;
		}

		public static string EncodeGuid(Guid? g)
		{
			if (!g.HasValue) return null;
			return EncodeGuid(g.Value);
		}

		#region int
		public static bool ParseInt(string s, out int result)
		{
			NumberStyles styles = NumberStyles.Integer;
			// A "0x" or "0X" prefix switches to hex, so "0x1F" gives 31. Without the prefix the
			// integer style allows surrounding whitespace and a leading sign.
			if (s.Length >= 2 && s[0] == '0' && (s[1] == 'X' || s[1] == 'x'))
			{
				styles = NumberStyles.HexNumber;
				s = s.Substring(2);
			}
			return Int32.TryParse(s, styles, CultureInfo.InvariantCulture, out result);
		}

		public static string EncodeInt(int i)
		{
			return i.ToString(CultureInfo.InvariantCulture);
		}

		public static bool ParseInt(string s, out Nullable<int> result)
		{
			int i;
			var status = ParseInt(s, out i);
			result = i;
			return status;
		}

		public static string EncodeInt(Nullable<int> d)
		{
			if (!d.HasValue) return null;
			return EncodeInt(d.Value);
		}
		#endregion

		public static bool ParseBool(string s, out bool result)
		{
			// Only the exact, case-sensitive strings "Y" and "N" are accepted; "y", "yes" and ""
			// fail.
			if (s == "Y")
			{
				result = true;
				return true;
			}
			else if (s == "N")
			{
				result = false;
				return true;
			}
			else
			{
				result = false;
				return false;
			}
		}

		public static string EncodeBool(bool b)
		{
			return b ? "Y" : "N";
		}

		public static bool ParseBool(string s, out bool? result)
		{
			if (s == "Y")
			{
				result = true;
				return true;
			}
			else if (s == "N")
			{
				result = false;
				return true;
			}
			else
			{
				result = null;
				return false;
			}
		}

		public static string EncodeBool(bool? b)
		{
			if (!b.HasValue) return null;
			return EncodeBool(b.Value);
		}

		public static bool ParseString(string s, out string result)
		{
			result = s;
			return true;
		}
		public static string EncodeString(string s)
		{
			return s;
		}
	}
}
