using System;
using System.IO;

namespace Synolix.Codec.Standard
{
	/// <summary>
	/// Codec for a structure field written between SI and SO, with name=value pairs inside.
	/// </summary>
	class NestedStructureCodec<TField> : ICodec<TField>
		where TField: class, new()
	{
		private readonly StandardStructCodec<TField> codec;

		public NestedStructureCodec(StandardStructCodec<TField> codec)
		{
			this.codec = codec;
		}

		public bool Decode(string s, out TField result)
		{
			result = null;
			if (s.Length == 0)
				return false;
			// Check record start/end markers
			if (s[0] != StandardCodecUtil.SI_char)
				return false;
			// Both markers are required; unlike ArrayCodec, unbracketed text is rejected.
			if (s[s.Length-1] != StandardCodecUtil.SO_char)
				return false;

			// Chop the struct down into its name=value strings without removing
			// (start/end) delimeters.
			var v = StandardCodecUtil.SplitNvp(s, 1, s.Length-1);

			var field = new TField();
			codec.DecodePairs(field, v);
			result = field;
			return true;
		}

		public string Encode(TField obj)
		{
			// Returning null makes the enclosing struct omit this field entirely.
			if (obj == null)
				return null;

			// Convert the array of key=value pairs to a message string
			var pairs = codec.EncodePairs(obj);
			var w = new StringWriter();
			w.Write(StandardCodecUtil.SI_char);
			StandardCodecUtil.WriteKeyValuePairs(w, pairs);
			w.Write(StandardCodecUtil.SO_char);
			return w.ToString();
		}
	}
}
