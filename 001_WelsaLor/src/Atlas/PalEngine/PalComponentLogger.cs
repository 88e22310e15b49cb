/*
 * Pairs a logger with a component name so callers need not pass the name each time. A null logger
 * is replaced by NullPalLogger, which discards messages. DebugMode is constantly false.
 */
namespace Atlas.PalEngine
{
   public struct PalComponentLogger
   {
      public readonly IPalLogger Logger;
      public readonly string ComponentName;

      public bool DebugMode
      {
         get { return false; }
      }

      public PalComponentLogger(IPalLogger logger, string componentName)
      {
         this.Logger = logger ?? NullPalLogger.Instance;
         this.ComponentName = componentName;
      }

      public void LogMessage(string message)
      {
         this.Logger.LogMessage(this.ComponentName, message);
      }

      public void LogMessage(string format, params object[] args)
      {
         this.Logger.LogMessage(this.ComponentName, format, args);
      }
   }

   public class NullPalLogger : IPalLogger
   {
      public static readonly IPalLogger Instance = new NullPalLogger();

      public void LogMessage(string component, string message)
      {
      }

      public void LogMessage(string component, string format, params object[] args)
      {
      }
   }
}
