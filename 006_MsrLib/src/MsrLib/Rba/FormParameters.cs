/*
 * Form parameters that render themselves as short text tokens through ToString. A text override
 * becomes "T", the element id, a comma, then a prompt index or literal text. A button override
 * becomes "B", one digit for the button, then "0" for Disabled or "1" for any other state.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace MsrLib.Rba
{
    public abstract class FormParameter
    {
        protected FormParameter()
        {
        }
    }

    public sealed class FormTextOverride : FormParameter
    {
        private const char DC1 = '\x11';

        private string _textElementId;
        private string _promptIndexNumber;

        public FormTextOverride(string textElementId, int indexNumber)
        {
            _textElementId = textElementId;
            _promptIndexNumber = indexNumber.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Text that starts with a digit gets a DC1 (0x11) character in front, so it cannot look
        /// like the index form, which also puts digits after the comma; null becomes empty text.
        /// </summary>
        public FormTextOverride(string textElementId, string text)
        {
            if (text == null) text = string.Empty;
            if (text.Length > 0 && text[0] >= '0' && text[0] <= '9') {
                text = DC1 + text;
            }
            _textElementId = textElementId;
            _promptIndexNumber = text;
        }

        public override string ToString()
        {
            return string.Format("T{0},{1}", _textElementId, _promptIndexNumber);
        }
    }

    public sealed class FormButtonOverride : FormParameter
    {
        private int _buttonId;
        private FormButtonState _state;

        public FormButtonOverride(int buttonId, FormButtonState state)
        {
            if (buttonId < 0 || buttonId > 9) throw new ArgumentOutOfRangeException("buttonId");
            _buttonId = buttonId;
            _state = state;
        }

        public override string ToString()
        {
            // Example: button 3 with any state other than Disabled gives "B31". The range check in
            // the constructor keeps the id to a single digit.
            StringBuilder sb = new StringBuilder("B", 3);
            sb.Append((char)('0' + _buttonId));
            sb.Append(_state == FormButtonState.Disabled ? '0' : '1');
            return sb.ToString();
        }
    }
}
