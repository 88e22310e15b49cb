/*
 * Carries one file's data, name, version and unpack and firmware flags.
 */
namespace Atlas.PalEngine
{
   public class PalDeviceWriteCommand
   {
      public string NewVersion;
      public bool IsFirmware;
      public string Filename;
      public byte[] FileData;
      public bool Unpack;
   }
}
