namespace Atlas.PalEngine
{
   /// <summary>
   /// Hands out an adapter for one device, again after each reboot.
   /// </summary>
   public interface IPalDeviceAdapterFactory
   {
      string DeviceId { get; }
      /// <summary>
      /// Waits up to timeoutMs for the device to be connected; null if it is not.
      /// </summary>
      IPalDeviceAdapter CreateAdapter(int timeoutMs);
   }
}
