using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace SynolixUI
{
    /// <summary>
    /// A TextWriter that appends to a TextBox; the caller writes on the UI thread.
    /// </summary>
    public class TextBoxWriter : TextWriter
    {
        private TextBox _box;

        public TextBoxWriter(TextBox box)
        {
            _box = box;
        }

        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }

        public override void Write(char value)
        {
            _box.AppendText(value.ToString());
        }

        public override void WriteLine(string value)
        {
            _box.AppendText(value + Environment.NewLine);
        }
    }
}
