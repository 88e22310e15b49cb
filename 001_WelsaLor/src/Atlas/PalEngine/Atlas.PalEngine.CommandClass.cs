namespace Atlas.PalEngine
{
   /// <summary>
   /// The kind of a manifest command; PalPackageEngine dispatches on it.
   /// </summary>
   public enum CommandClass
   {
      Nop,
      Apply,
      FileWrite,
      DevicePackageWrite,
      BeginDeviceCheck,
      EndDeviceCheck,
      AllowDevice,
      RejectDevice,
      RebootDevice,
   }
}
