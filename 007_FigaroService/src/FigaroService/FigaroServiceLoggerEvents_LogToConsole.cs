/*
 * Implements the logger listener by writing one console line per logging stage, with timed stages
 * showing their Stopwatch's elapsed time.
 */
using System;
using WelsaLor.Utilities;
using System.Diagnostics;

namespace FigaroService
{
  class FigaroServiceLoggerEvents_LogToConsole : ILoggerEventListener
  {
    /// <summary>
    /// Elapsed is a TimeSpan and prints like 00:00:00.0123456; the stopwatch is only read, never
    /// stopped or reset.
    /// </summary>
    public void EventProcessingComplete(Stopwatch chrono)
    {
      Console.WriteLine("All event processing complete in {0}", chrono.Elapsed);
    }
    public void EventWrittenToDatabase(Stopwatch chrono)
    {
      Console.WriteLine("Database write complete in {0}", chrono.Elapsed);
    }
    public void EventWrittenToFile(Stopwatch chrono)
    {
      Console.WriteLine("Log file write complete in {0}", chrono.Elapsed);
    }
    public void EventWrittenToWebService(Stopwatch chrono)
    {
      Console.WriteLine("Web service call complete in {0}", chrono.Elapsed);
    }
    /// <summary>
    /// The exception prints through its ToString, stack trace included, after the context in
    /// parentheses.
    /// </summary>
    public void ExceptionDuringLogging(string context, Exception ex)
    {
      Console.WriteLine("Exception occurred during logging ({0}): {1}", context, ex);
    }
    public void LogEventDequeued(Stopwatch chrono)
    {
      Console.WriteLine("Logging event dequeued in {0}", chrono.Elapsed);
    }
    public void LogEventFinished(Stopwatch chrono)
    {
      Console.WriteLine("Logging event complete processing time: {0}", chrono.Elapsed);
    }
    /// <summary>
    /// This is the only stage without a timer.
    /// </summary>
    public void LogEventQueued()
    {
      Console.WriteLine("Logging event queued");
    }
  }
}
