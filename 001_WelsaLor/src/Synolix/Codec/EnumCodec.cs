using System.Collections;
using System.Collections.Generic;

namespace Synolix.Codec
{
	/// <summary>
	/// Maps enum values to wire codes. The first code given for a value is the one encoded; it and
	/// every alternate decode to the value. A value with no code encodes as null, which the
	/// callers treat as "leave the field out".
	/// </summary>
	public class EnumCodec<T> : IEnumerable<KeyValuePair<T, string>>
		where T : struct
	{
		private Dictionary<T, string> _encodeMap = new Dictionary<T, string>();
		private Dictionary<string, T> _decodeMap = new Dictionary<string, T>();

		public void Add(T value, string code, params string[] alternates)
		{
			_encodeMap.Add(value, code);
			_decodeMap.Add(code, value);
			foreach (var alt in alternates)
				_decodeMap.Add(alt, value);
		}

		/// <summary>
		/// Called once the table is complete; trims the maps to their final size.
		/// </summary>
		public void Compact()
		{
			_encodeMap = new Dictionary<T, string>(_encodeMap);
			_decodeMap = new Dictionary<string, T>(_decodeMap);
		}

		public bool TryDecode(string code, out T value)
		{
			return _decodeMap.TryGetValue(code, out value);
		}

		public string Encode(T value)
		{
			string code;
			_encodeMap.TryGetValue(value, out code);
			return code;
		}

		public IEnumerator<KeyValuePair<T, string>> GetEnumerator()
		{
			return _encodeMap.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
