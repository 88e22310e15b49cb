using System;
using System.Text;

namespace ZalroNo
{
	class PrinterEventArgs : System.EventArgs
	{
		public string Text;
		public PrinterEventArgs(string text)
		{
			Text = text;
		}
	}
	class PrinterBase
	{
		public event PrinterEventHandler PrinterEvent;

		public PrinterBase()
		{
		}
		protected void PrintText(string text)
		{
			try
			{
				// With no subscribers, the text is silently dropped.
				if (PrinterEvent != null)
					PrinterEvent(this, new PrinterEventArgs(EncodeText(text)));
			}
			catch (Exception e)
			{
				// Any exception from a handler or the encoding is rethrown as PTxEException,
				// carrying the original exception's type name.
				throw new PTxEException(Message.GetOperatorText(Message.OperatorMessageID.RECEIPT_DELEGATE_ERROR) + ": " + e.Message, e.GetType().Name);
			}
		}
		private string EncodeText(string text)
		{
			StringBuilder s = new StringBuilder();
			foreach (char c in text)
			{
				// Anything above ASCII becomes a decimal reference, so 'é' (233) becomes "&#233;".
				// Each half of a surrogate pair is encoded on its own.
				if (c > 127)
				{
					s.Append(string.Format("&#{0};", (int)c));
				}
				else
				{
					s.Append(c);
				}
			}
			return s.ToString();
		}
	}
}
