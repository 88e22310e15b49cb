/*
 * Carries the settings for one user input request as plain settable properties with no validation:
 * the built-in mode, prompt and format choices, masking and length limits, plus custom
 * alternatives for form, format and prompt, lines to display and whether to clear them after
 * input.
 */
using System;

namespace MsrLib
{
    /// <summary>
    /// Encapsulates what you need to specify a user input form.
    /// </summary>
    [Serializable]
    public class UserInputOptions
    {
        /// <summary>
        /// Unset enum fields hold whichever member has the value zero.
        /// </summary>
        private UserInputMode _mode;
        private UserInputPrompt _prompt;
        private UserInputFormat _format;
        /// <summary>
        /// Holds '\0' until a mask character is set.
        /// </summary>
        private char _maskCharacter;
        /// <summary>
        /// No setter checks ranges, so any int, negative or a minimum above the maximum, is stored
        /// as given.
        /// </summary>
        private int _minInputLength;
        private int _maxInputLength;

        private string _customForm;

        private string _customFormat;
        private string _customPrompt;
        /// <summary>
        /// Stores the array reference it is given, not a copy, so later changes to the caller's
        /// array show through.
        /// </summary>
        private string[] _displayLines;
        /// <summary>
        /// Typed as object, so any value, including null, is accepted.
        /// </summary>
        private object _customFormParameters;
        private bool _clearDisplayLinesAfterInput;

        // ctor
        public UserInputOptions()
        {
        }
        public UserInputMode Mode
        {
            set { _mode = value; }
            get { return _mode; }
        }
        public UserInputPrompt Prompt
        {
            set { _prompt = value; }
            get { return _prompt; }
        }

        public UserInputFormat Format
        {
            set { _format = value; }
            get { return _format; }
        }

        public char MaskCharacter
        {
            set { _maskCharacter = value; }
            get { return _maskCharacter; }
        }
        public int MinInputLength
        {
            set { _minInputLength = value; }
            get { return _minInputLength; }
        }

        public int MaxInputLength
        {
            set { _maxInputLength = value; }
            get { return _maxInputLength; }
        }

        // custom prompt
        public string CustomPrompt
        {
            get { return _customPrompt; }
            set
            {
                _customPrompt = value;
            }
        }

        public string CustomForm
        {
            get { return _customForm; }
            set
            {
                _customForm = value;
            }
        }

        public string CustomFormat
        {
            get { return _customFormat; }
            set
            {
                _customFormat = value;
            }
        }

        public string[] DisplayLines
        {
            get { return _displayLines; }
            set
            {
                _displayLines = value;
            }
        }

        public object CustomFormParameters
        {
            get { return _customFormParameters; }
            set
            {
                _customFormParameters = value;
            }
        }

        public bool ClearDisplayLinesAfterInput
        {
            get { return _clearDisplayLinesAfterInput; }
            set
            {
                _clearDisplayLinesAfterInput = value;
            }
        }
    }
}
