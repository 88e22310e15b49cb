using System;
using System.Text;

namespace Synolix.Codec.Standard
{
	/// <summary>
	/// Codec for an array whose elements are each written by the element codec and terminated by
	/// GS, so an empty array encodes to an empty string.
	/// </summary>
	class ArrayCodec<TElement> : ICodec<TElement[]>
		where TElement: class
	{
		readonly ICodec<TElement> _elementCodec;

		public ArrayCodec(ICodec<TElement> elementCodec)
		{
			_elementCodec = elementCodec;
		}

		public bool Decode(string s, out TElement[] result)
		{
			result = null;
			// An empty string decodes to a zero-length array.
			if (s.Length == 0)
			{
				result = new TElement[0];
				return true;
			}
			int start_offset = 0;
			int end_offset = s.Length-1;
			bool has_delims = false;	// true => string had start/end delimiters
			// Only SI...SO together delimit the array: a structure element starts with SI too.
			if (s[0] == StandardCodecUtil.SI_char && s[s.Length-1] == StandardCodecUtil.SO_char)
			{
				++start_offset;
				--end_offset;
				has_delims = true;
			}

			// Chop the array down into its element strings without removing (start/end)
			// delimeters.  Array elements are terminated by GS_char
			var v = StandardCodecUtil.SplitArray(s, start_offset, end_offset);

			int n = v.Count;
			result = new TElement[n];
			for (int i = 0; i < n; ++i)
			{
				// Any element that fails to decode aborts the whole array with an exception
				// instead of returning false.
				if (!_elementCodec.Decode(v[i], out result[i]))
					throw new Exception("Failed to decode array index "+i);
			}
			return true;
		}

		// Encode an array-of-structures
		public string Encode(TElement[] obj)
		{
			if (obj == null)
				return null;
			var sb = new StringBuilder();
			for (int i = 0; i < obj.Length; ++i)
			{
				// Every element, including the last, gets a trailing GS; SplitArray skips the
				// empty tail this leaves.
				sb.Append(_elementCodec.Encode(obj[i])).Append(StandardCodecUtil.GS_char);
			}
			return sb.ToString();
		}
	}
}
