/*
 * Reads a string in order from a movable offset: each Read call returns text at the offset and
 * advances past it, while PeekChar looks without moving. Reads past the end raise the usual
 * indexing exceptions.
 */
using System;
using System.Text;

namespace MsrLib {

	internal sealed class StringScanner {
		private readonly string s;
		private int offset;

		public string String {
			get { return s; }
		}

		public int Offset {
			get { return offset; }
			set { offset = value; }
		}

		public int CharsLeft {
			get { return s.Length - offset; }
		}

		public StringScanner(string s) : this(s, 0) {
		}

		public StringScanner(string s, int offset) {
			this.s = s;
			this.offset = offset;
		}

		public char PeekChar {
			get {
				return s[offset];
			}
		}

		public char ReadChar() {
			return s[offset++];
		}

		public string ReadString(int length) {
			string r = s.Substring(offset, length);
			offset += length;
			return r;
		}

		public SecretString ReadSecretString(int length) {
			byte[] b = new byte[length];
			// Characters are encoded as ASCII before wrapping, so any non-ASCII character becomes
			// '?'.
			Encoding.ASCII.GetBytes(s, offset, length, b, 0);
			offset += length;
			return (SecretString)b;
		}

		public override string ToString() {
			return string.Format("{0} characters into {1}", offset, String);
		}
	}
}
