/*
 * Serializable log entry that pairs a level with message text; its UTC timestamp is taken when the
 * instance is created and can be overwritten later.
 */
using System;

namespace MsrLib.Logging
{
	[Serializable]
	public sealed class MsrLogMessage
	{
		public MsrLogMessage(MsrLogLevel level, string message)
		{
			Level = level;
			Message = message;
		}

		public DateTime Timestamp
		{
			get { return _timestamp; }
            set { _timestamp = value; }
		}

		public MsrLogLevel Level
		{
			get { return _level; }
			set { _level = value; }
		}

		public string Message
		{
			get { return _message; }
			set { _message = value; }
		}
		
        private DateTime _timestamp = DateTime.UtcNow;
		private MsrLogLevel _level;
		private string _message;			
	}
}
