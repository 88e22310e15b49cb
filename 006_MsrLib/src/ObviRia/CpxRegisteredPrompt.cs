/*
 * Holds a prompt's text with its index and a Mac string, filled by the three-argument constructor
 * or left at their defaults.
 */
using System;

namespace ObviRia
{
	class CpxRegisteredPrompt
	{
		public int Index;
		public string Text;

		public string Mac;

		public CpxRegisteredPrompt() { }
		public CpxRegisteredPrompt(String text, int index, string mac) { Text = text; Index = index; Mac = mac; }
	}
}
