/*
 * Passes log calls on to an optional target logger. With no target, messages are dropped and
 * WillLog returns false. Each call reads the public target field once into a local, so a change of
 * target in mid-call cannot lead to a call on null.
 */
using System;
using MsrLib.InternalUtil;
using MsrLib.Logging;

namespace MsrLib
{
	internal sealed class LogShim : IMsrLogger
	{
		public IMsrLogger _logTarget;

		public LogShim()
		{
		}

		public LogShim(IMsrLogger logTarget)
		{
			_logTarget = logTarget;
		}

		public bool WillLog(MsrLogLevel level)
		{
			IMsrLogger logTarget = _logTarget;
			return logTarget != null && logTarget.WillLog(level);
		}

		public void LogMessage(MsrLogLevel level, string message)
		{
			IMsrLogger logTarget = _logTarget;
			if (logTarget != null)
			{
				logTarget.LogMessage(level, message);
			}
		}

		public void LogMessage(MsrLogLevel level, string format, params object[] args)
		{
			IMsrLogger logTarget = _logTarget;
			if (logTarget != null)
			{
				for (int i = 0; i < args.Length; i++)
				{
					if (args[i] is Exception)
					{
						// Replaces exception arguments with ExceptionFormatter wrappers before
						// formatting. This changes the caller's array in place.
						args[i] = new ExceptionFormatter((Exception)args[i]);
					}
				}
				logTarget.LogMessage(level, format, args);
			}
		}

		/// <summary>
		/// The integer is ignored.
		/// </summary>
		[Obsolete("Ditch the second parameter")]
		public void LogMessage(MsrLogLevel level, int dummy, string message)
		{
			LogMessage(level, message);
		}

		[Obsolete("Ditch the second parameter")]
		public void LogMessage(MsrLogLevel level, int dummy, string format, params object[] args)
		{
			LogMessage(level, format, args);
		}
	}
}
