using System;
using System.Text;

namespace MsrLib
{
	/// <summary>
	/// Card data (tracks, PAN, PIN blocks) kept as ASCII bytes rather than a string, so it can be
	/// wiped with Clear or Dispose. A byte[] converts to it taking the array itself; a cast to byte[]
	/// gives a copy.
	/// </summary>
	[Serializable]
	public sealed class SecretString : IDisposable
	{
		private byte[] _data;

		private SecretString(byte[] data)
		{
			_data = data;
		}

		public static SecretString CreateFrom(byte[] buffer, int offset, int count)
		{
			byte[] data = new byte[count];
			Array.Copy(buffer, offset, data, 0, count);
			return new SecretString(data);
		}

		public static implicit operator SecretString(byte[] data)
		{
			return data == null ? null : new SecretString(data);
		}

		public static implicit operator byte[](SecretString s)
		{
			return s == null ? null : (byte[])s._data.Clone();
		}

		public int Length
		{
			get { return _data.Length; }
		}

		public char this[int index]
		{
			get { return (char)_data[index]; }
		}

		public static int IndexOf(byte[] data, char ch, int startIndex)
		{
			for (int i = startIndex; i < data.Length; i++)
			{
				if (data[i] == ch)
					return i;
			}
			return -1;
		}

		public int IndexOf(char ch)
		{
			return IndexOf(_data, ch, 0);
		}

		public int IndexOf(char ch, int startIndex)
		{
			return IndexOf(_data, ch, startIndex);
		}

		public string Substring(int startIndex)
		{
			return Substring(startIndex, _data.Length - startIndex);
		}

		public string Substring(int startIndex, int length)
		{
			return Encoding.ASCII.GetString(_data, startIndex, length);
		}

		public SecretString Subarray(int startIndex, int length)
		{
			return CreateFrom(_data, startIndex, length);
		}

		/// <summary>
		/// Masks the characters startIndex..startIndex+length, keeping the first prelen and the last
		/// postlen: "4111111111111111" with 6 and 4 gives "411111XXXXXX1111" for mask 'X'.
		/// </summary>
		public string GetMasked(int startIndex, int length, int prelen, int postlen, char maskChar)
		{
			StringBuilder sb = new StringBuilder(length);
			for (int i = 0; i < length; i++)
			{
				if (i < prelen || i >= length - postlen)
					sb.Append((char)_data[startIndex + i]);
				else
					sb.Append(maskChar);
			}
			return sb.ToString();
		}

		public string ToNativeString()
		{
			return Encoding.ASCII.GetString(_data);
		}

		/// <summary>
		/// A copy of the bytes that is wiped when the returned buffer is disposed.
		/// </summary>
		public Buffer GetBuffer()
		{
			return new Buffer((byte[])_data.Clone());
		}

		public sealed class Buffer : IDisposable
		{
			public readonly byte[] Array;

			internal Buffer(byte[] array)
			{
				Array = array;
			}

			public void Dispose()
			{
				System.Array.Clear(Array, 0, Array.Length);
			}
		}

		public void Clear()
		{
			Array.Clear(_data, 0, _data.Length);
			_data = new byte[0];
		}

		public void Dispose()
		{
			Clear();
		}
	}
}
