namespace ObviRia
{
	/// <summary>
	/// Marks an RBA terminal driver; GetInterface(typeof(IRbaDevice)) answers it.
	/// </summary>
	internal interface IRbaDevice
	{
	}
}
