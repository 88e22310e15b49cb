namespace Atlas.PalEngine
{
   /// <summary>
   /// The device operations the package engine runs. An adapter is good until the device
   /// disconnects.
   /// </summary>
   public interface IPalDeviceAdapter
   {
      bool IsDisconnected { get; }
      bool WaitForDisconnect(int timeoutMs);
      PalDeviceProperties GetDeviceProperties();
      void Reboot();
      void CycleOffline();
      void WriteFile(PalDeviceWriteCommand cmd, PalPackageEngine engine);
      void WritePackage(PalDevicePackageCommand cmd, PalPackageEngine engine);
   }
}
