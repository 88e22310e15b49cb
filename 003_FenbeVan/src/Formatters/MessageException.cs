using System;
using System.Windows.Forms;

namespace FenbeVan.Formatters
{
	/// <summary>
	/// An error meant for the user: its message is shown as is, with its own icon.
	/// </summary>
	public class MessageException : Exception
	{
		public MessageBoxIcon Icon { get; private set; }

		public MessageException(string message) : this(message, MessageBoxIcon.Error) { }

		public MessageException(string message, MessageBoxIcon icon) : base(message)
		{
			Icon = icon;
		}

		public static void DisplayMessageBox(Exception ex, IWin32Window owner, string caption)
		{
			DisplayMessageBox(ex, owner, caption, MessageBoxIcon.Error);
		}

		/// <summary>
		/// A MessageException shows its own icon; any other exception the given one.
		/// </summary>
		public static void DisplayMessageBox(Exception ex, IWin32Window owner, string caption, MessageBoxIcon icon)
		{
			var mex = ex as MessageException;
			MessageBox.Show(owner, ex.Message, caption, MessageBoxButtons.OK, mex != null ? mex.Icon : icon);
		}
	}
}
