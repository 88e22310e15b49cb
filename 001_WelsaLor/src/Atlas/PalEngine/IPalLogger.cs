namespace Atlas.PalEngine
{
   /// <summary>
   /// Where the engine's messages go, each tagged with the component that wrote it.
   /// </summary>
   public interface IPalLogger
   {
      void LogMessage(string component, string message);
      void LogMessage(string component, string format, params object[] args);
   }
}
