/*
 * Holds the firmware type, firmware version, device and driver identifiers.
 */
namespace Atlas.PalEngine
{
   public class PalDeviceProperties
   {
      public string FirmwareTypeCode;
      public string FirmwareVersion;
      public string DeviceId;
      public string DriverId;
   }
}
