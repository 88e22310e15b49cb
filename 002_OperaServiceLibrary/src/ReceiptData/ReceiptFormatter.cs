using System;
using System.Linq;
using System.Text;

using WelsaLor;
using WelsaLor.Hosts.Fcc;
using MsrLib;

namespace OperaServiceLibrary.ReceiptData
{
	/// <summary>
	/// Accumulates receipt text into one buffer; call SetPrintWidth before writing, since every
	/// layout method depends on the effective width.
	/// </summary>
	public class ReceiptFormatter
	{
		private int _printWidth;
		private int _marginLeft;
		private int _marginRight;
		private int _effectiveWidth;
		private int _col2Offset;
		private char[] _lineBuffer;
		private string _eol = "\n";
		private StringBuilder _sb = new StringBuilder();

		public ReceiptFormatter()
		{
		}

		public ReceiptFormatter Clone()
		{
			ReceiptFormatter clone = (ReceiptFormatter)this.MemberwiseClone();
			// MemberwiseClone shares the buffers, so Fork gives the clone its own builder (holding
			// the text so far) before either copy writes again.
			return clone.Fork();
		}

		protected virtual ReceiptFormatter Fork()
		{
			if (_lineBuffer != null) _lineBuffer = new char[_lineBuffer.Length];
			if (_sb != null) _sb = new StringBuilder(_sb.ToString());
			return this;
		}

		public int Col2Offset
		{
			get { return _col2Offset; }
		}

		public int EffectiveWidth
		{
			get { return _effectiveWidth; }
		}

		public string EOL
		{
			get { return _eol; }
			set { _eol = value; }
		}

		public void SetPrintWidth(int printWidth, int marginLeft, int marginRight)
		{
			_printWidth = printWidth;
			_marginLeft = marginLeft;
			_marginRight = marginRight;
			// Width left for content after both margins; with the defaults from
			// GetReceiptFormatter (width 40, margin 0) it is 40.
			_effectiveWidth = printWidth - (marginLeft + marginRight);
			_lineBuffer = new char[_effectiveWidth];
		}

		public void SetPrintWidth(int printWidth, int marginLeft)
		{
			SetPrintWidth(printWidth, marginLeft, 0);
		}

		public void SetCol2Offset(int col2Offset)
		{
			_col2Offset = col2Offset;
		}

		private StringBuilder WriteLeftMargin()
		{
			return _sb.Append(' ', _marginLeft);
		}

		public void WriteDashRule()
		{
			WriteBanner('-', null);
		}

		public void WriteDoubleRule()
		{
			WriteBanner('=', null);
		}

		public void WriteKeyValue(string key, string value)
		{
			if (value == null)
			{
				WriteLine(key, null, "(null)");
			}
			else
			{
				key += ": ";
				// Two characters are added for ": " before measuring, so a key and value that only
				// fit without the separator are split over two lines.
				if (key.Length + value.Length > _effectiveWidth)
				{
					// When the pair is too wide, the key goes on its own line and the value is
					// right-aligned on the next.
					WriteLine(key, null, null);
					WriteLine(null, null, value);
				}
				else
				{
					WriteLine(key, null, value);
				}
			}
		}

		public void WriteSignatureLine(string noSigReason)
		{
			StringBuilder sb = WriteLeftMargin();
			if (String.IsNullOrEmpty(noSigReason))
			{
				// Draws an underline that fills the rest of the line after "X "; an effective
				// width below 2 makes the count negative and Append throws.
				sb.Append("X ").Append('_', _effectiveWidth-2);
			}
			else
			{
				sb.Append("X ").Append(noSigReason);
			}
			sb.Append(EOL);
		}

		/// <summary>
		/// Write a line with two columns: The first starts at the left edge of the receipt
		/// and the second starts at column Col2Offset.
		/// 
		/// The first column will be terminated with a colon and whitespace will be added
		/// following the colon to draw the right edge of the first column to Col2Offset.
		/// 
		/// If necessary, a simple space will be added after the colon to ensure that Col2
		/// is at least one space to the right of the colon.
		/// </summary>
		public void Write2Col(string label, string value)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(label).Append(':');
			PadTo(sb, _col2Offset, ' ');
			sb.Append(value);
			this.WriteLeftMargin().Append(sb.ToString()).Append(EOL);
		}

		private static StringBuilder PadTo(StringBuilder sb, int offset, char padChar)
		{
			int offset0 = offset - sb.Length;
			// Always adds at least one pad character, so a label already past the offset is still
			// separated from the value by one space.
			if (offset0 < 1) offset0 = 1;
			return sb.Append(padChar, offset0);
		}

		/// <summary>
		/// Print a horizontal line that runs the full effective width of the receipt.
		/// If a label is provided, print the label centered at the midpoint of the line.
		/// 
		/// At least one symbol is printed on each side of the label.
		/// </summary>
		public void WriteBanner(char symbol, string label)
		{
			if (String.IsNullOrEmpty(label))
			{
				this.WriteLeftMargin().Append(symbol, _effectiveWidth).Append(EOL);
			}
			else
			{
				int _lineWidthRemainder;
				// Width left for symbols after the label and its two spaces. With a width of 40
				// and a 10-character label, padding is 28, 14 symbols go on each side, and the
				// line is 40 wide.
				int padding = _effectiveWidth - (label.Length + 2);
				if (padding % 2 == 0)
				{
					_lineWidthRemainder = 1;
				}
				else
				{
					// An odd padding is made even, and the spare column goes into an extra space
					// after the label, so both sides keep the same symbol count.
					_lineWidthRemainder = 2;
					padding--; // drop one otherwise
				}
				int count = padding / 2;
				// Labels as wide as the line still get one symbol on each side, and the line then
				// runs past the effective width.
				if (count < 1) count = 1;
				this.WriteLeftMargin().Append(symbol, count).Append(' ').Append(label).Append(' ',_lineWidthRemainder).Append(symbol,count).Append(EOL);
			}
		}

		/// <summary>
		/// Write a single line with three different fields: A left justified field,
		/// a middle (probably centered) field, and a right justified field.
		/// </summary>
		public void WriteLine(string left, string mid, string right)
		{
			StringBuilder sb = new StringBuilder(_effectiveWidth);

			if (!String.IsNullOrEmpty(left))
			{
				sb.Append(left);
			}
			if (!String.IsNullOrEmpty(mid))
			{
				// Centers mid only if left ends before that point; otherwise PadTo adds one space
				// and mid shifts right.
				int offset = (_effectiveWidth - mid.Length) / 2;
				PadTo(sb,offset,' ').Append(mid);
			}
			if (!String.IsNullOrEmpty(right))
			{
				// Right-aligns to the effective width; if the text before it is longer, one space
				// is added and the line overflows.
				int offset = _effectiveWidth - right.Length;
				PadTo(sb, offset, ' ').Append(right);
			}
			sb.Append(EOL);
			this.WriteLeftMargin().Append(sb.ToString());
		}

		public void WriteLine(string left, string mid)
		{
			WriteLine(left, mid, null);
		}

		public void WriteLine(string text)
		{
			WriteLine(text, null, null);
		}

		public void WriteBlankLine()
		{
			_sb.Append(EOL);
		}

		public void WriteRaw(string s)
		{
			_sb.Append(s);
		}

		public override String ToString()
		{
			return _sb.ToString();
		}
	}
}
