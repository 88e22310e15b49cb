/*
 * Reboot command; its constructor sets ActivationMethod to None.
 */
namespace Atlas.PalEngine
{
   class DeviceRebootCommand : CommandBase
   {
      public override CommandClass CommandClass
      {
         get { return CommandClass.RebootDevice; }
      }

      public DeviceRebootCommand()
      {
         this.ActivationMethod = CommandActivationMethod.None;
      }
   }
}
