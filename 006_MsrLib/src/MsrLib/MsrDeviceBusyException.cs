/*
 * Exception for starting an operation while an earlier one is still running. The parameterless
 * constructor supplies that message.
 */
using System;

namespace MsrLib
{
	[Serializable]
	public class MsrDeviceBusyException : MsrException
	{
		public MsrDeviceBusyException()
			: this("Cannot begin a new operation while a previous operation is still in progress.")
		{
		}

		public MsrDeviceBusyException(string message)
			: base(message)
		{
		}
	}
}
