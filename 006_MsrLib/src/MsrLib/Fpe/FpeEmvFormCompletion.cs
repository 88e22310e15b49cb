/*
 * Plain data holders: PlaceholderValue pairs a placeholder string with its value, and FormControl
 * groups a set of them with an SfeEncodeCallback.
 */
using System.Collections.Generic;

namespace MsrLib.Fpe
{
	public class PlaceholderValue
	{
		public string Placeholder;
		public string Value;

        public PlaceholderValue()
        {
        }

		public PlaceholderValue(string placeholder, string value)
		{
			Placeholder = placeholder;
			Value = value;
		}
	}
    
	public class FormControl
	{
        public IEnumerable<PlaceholderValue> PlaceholderValues;
		public SfeEncodeCallback SfeEncoder;
	}
}
