/*
 * Command whose class is chosen at construction, so one type covers several check classes.
 */
namespace Atlas.PalEngine
{
   public class DeviceCheckCommand : CommandBase
   {
      readonly CommandClass _class;

      public DeviceCheckCommand(CommandClass cmdclass)
      {
         this._class = cmdclass;
      }
      public override CommandClass CommandClass
      {
         get { return this._class; }
      }
   }
}
