using System;

namespace MsrLib
{
	/// <summary>
	/// What the LaneSelectionCallback gets to choose a lane for a newly found device.
	/// AttachCanceledEvent is raised when the device is dropped after all (a refusing lane, a
	/// negative lane or an attach error).
	/// </summary>
	public class LaneSelectionData
	{
		private readonly MsrDeviceProperties _properties;

		public EventHandler AttachCanceledEvent;

		public LaneSelectionData(MsrDeviceProperties properties)
		{
			_properties = properties;
		}

		public MsrDeviceProperties Properties
		{
			get { return _properties; }
		}
	}
}
