using System;
using System.IO;
using System.Text;

namespace MiscUtil
{
	/// <summary>
	/// Writes bytes as lines of offset, sixteen hex bytes and their characters ('.' for those
	/// that are not printable in Charset).
	/// </summary>
	public class HexDumper
	{
		readonly byte[] _data;

		public Encoding Charset { get; set; }

		public HexDumper(byte[] data)
		{
			_data = data;
			Charset = Encoding.ASCII;
		}

		public void Dump(TextWriter tw)
		{
			for (int off = 0; off < _data.Length; off += 16)
			{
				int n = Math.Min(16, _data.Length - off);
				var hex = new StringBuilder();
				var chars = new StringBuilder();
				for (int i = 0; i < 16; i++)
				{
					hex.Append(i < n ? _data[off + i].ToString("X2") + " " : "   ");
					if (i == 7)
						hex.Append(' ');
					if (i < n)
					{
						char c = Charset.GetString(_data, off + i, 1)[0];
						chars.Append(c < ' ' || c == '\u007f' || c == '?' && _data[off + i] != (byte)'?' ? '.' : c);
					}
				}
				tw.WriteLine("{0:X8}  {1} {2}", off, hex, chars);
			}
		}
	}
}
