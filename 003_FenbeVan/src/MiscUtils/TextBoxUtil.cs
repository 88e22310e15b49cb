using System.Windows.Forms;

namespace MiscUtils
{
	public static class TextBoxUtil
	{
		/// <summary>
		/// Ctrl+A selects all the text of each box.
		/// </summary>
		public static void RegisterSelectAllHandler(params TextBoxBase[] boxes)
		{
			foreach (var box in boxes)
			{
				box.KeyDown += (sender, e) => {
					if (!e.Handled && e.KeyData == (Keys.Control | Keys.A))
					{
						((TextBoxBase)sender).SelectAll();
						e.Handled = true;
					}
				};
			}
		}
	}
}
