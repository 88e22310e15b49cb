/*
 * Manifest command of class Apply, whose text form is "apply".
 */
namespace Atlas.PalEngine
{
   public class ApplyCommand : CommandBase
   {
      public override CommandClass CommandClass
      {
         get { return CommandClass.Apply; }
      }
      public override string ToString()
      {
         return "apply";
      }
   }
}
