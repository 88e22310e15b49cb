namespace Atlas.PalEngine
{
   /// <summary>
   /// Pushes the packages a profile check found to be needed; false when one failed.
   /// </summary>
   public interface IPalProfileExecutor
   {
      bool Execute();
   }
}
