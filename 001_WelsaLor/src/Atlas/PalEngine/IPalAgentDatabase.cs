namespace Atlas.PalEngine
{
   /// <summary>
   /// The packages installed on each device, by device id and package name.
   /// </summary>
   public interface IPalAgentDatabase
   {
      /// <summary>
      /// Never null: a package never written has version 0.0.0.0 and an empty variant.
      /// </summary>
      PalPackageDbInfo GetInstalledVersion(string deviceId, string packageName);
      void OnPackageWritten(string deviceId, string packageName, PalPackageDbInfo info);
      /// <summary>
      /// The device lost everything written to it, so no package counts as installed.
      /// </summary>
      void OnDeviceWiped(string deviceId);
   }
}
