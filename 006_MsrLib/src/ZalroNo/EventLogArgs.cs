/*
 * Event data holding a log message, its level and an error flag; the two-argument constructor sets
 * the flag to false.
 */
using System;

namespace ZalroNo
{
	internal class EventLogArgs : EventArgs
	{
		public enum Level
		{
			/// <summary>
			/// Numbering starts at 1, so Level2 to Level4 are 2 to 4.
			/// </summary>
			TopLevel = 1,
			Level2,
			Level3,
			Level4
		};

		public Level EventLevel;
		public String EventText;
		public Boolean Error;

		public EventLogArgs(Level level, String text, Boolean error)
		{
			EventLevel = level;
			EventText = text;
			Error = error;
		}

		public EventLogArgs(Level level, String text)
		{
			EventLevel = level;
			EventText = text;
			Error = false;
		}
	}
}
