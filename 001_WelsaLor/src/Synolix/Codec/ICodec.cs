namespace Synolix.Codec
{
	/// <summary>
	/// Parses text into a value; returns false when the text is not a valid value.
	/// </summary>
	public delegate bool TryParseFunc<T>(string s, out T result);

	/// <summary>
	/// Converts one value to and from its wire text.
	/// </summary>
	public interface ICodec<T>
	{
		bool Decode(string s, out T result);
		string Encode(T value);
	}
}
