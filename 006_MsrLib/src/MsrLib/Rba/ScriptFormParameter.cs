/*
 * Loosely typed form parameter with public nullable fields, turned into a FormTextOverride or a
 * FormButtonOverride. A set element selects a text override, where text wins over index. Otherwise
 * a set button selects a button override, which also needs state. Any other combination throws
 * InvalidOperationException.
 */
using System;

namespace MsrLib.Rba {
    public sealed class ScriptFormParameter {
        public string element;
        public string text;
        public int? index;
        public int? button;
        public FormButtonState? state;

        /// <summary>
        /// Maps a null input to null instead of throwing.
        /// </summary>
        public static FormParameter ToFormParameter(ScriptFormParameter x) {
            return x == null ? null : x.ToFormParameter();
        }

        public FormParameter ToFormParameter() {
            if (element != null) {
                if (text != null) return new FormTextOverride(element, text);
                if (index.HasValue) return new FormTextOverride(element, index.Value);
                throw new InvalidOperationException("For text overrides, either the 'text' property or the 'index' property must be specified.");
            } else if (button.HasValue) {
                if (state.HasValue) return new FormButtonOverride(button.Value, state.Value);
                throw new InvalidOperationException("For button overrides, the 'state' property must be specified.");
            } else {
                throw new InvalidOperationException("Either 'element' property or 'button' property must be specified.");
            }
        }
    }
}
