using System;
using System.IO;

namespace USB.HID
{
	[Serializable]
	internal class HidDeviceException : IOException
	{
		public HidDeviceException(string message, Exception inner)
			: base(message, inner)
		{
		}
	}

	/// <summary>
	/// A hid.dll parser call returned something other than HidPStatus.Success.
	/// </summary>
	[Serializable]
	internal class HidParserException : HidDeviceException
	{
		public readonly HidPStatus Status;

		public HidParserException(HidPStatus status)
			: base("HID parser error: " + status, null)
		{
			Status = status;
		}
	}
}
