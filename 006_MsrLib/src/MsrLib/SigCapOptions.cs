/*
 * Holds a prompt string and an array of display lines. It is serializable, and it stores the
 * values as given without checking them.
 */
using System;

namespace MsrLib
{
	[Serializable]
	public class SigCapOptions
	{
		private string _prompt;

		private string[] _displayLines;

		public string Prompt
		{
			get
			{
				return _prompt;
			}
			set
			{
				_prompt = value;
			}
		}

		public string[] DisplayLines
		{
			get
			{
				return _displayLines;
			}
			set
			{
				_displayLines = value;
			}
		}
	}
}
