/*
 * Turns console control signals such as Ctrl+C into a static managed event whose subscribers can
 * mark a signal handled. The first subscription registers one native callback: through
 * SetConsoleCtrlHandler, or through Console.CancelKeyPress on Unix. Removing the last subscriber
 * unregisters the callback, and add and remove share one lock.
 */
using System;
using System.Runtime.InteropServices;

namespace FigaroService
{
  public class ConsoleEventArgs : EventArgs
  {
    private readonly ConsoleEventType _eventType;
    
    public ConsoleEventArgs(ConsoleEventType eventType)
    {
      _eventType = eventType;
    }
    
    public ConsoleEventType EventType
    {
      get { return _eventType; }
    }
    
    /// <summary>
    /// A subscriber sets this to true to report the signal as dealt with, and it becomes the
    /// callback's return value.
    /// </summary>
    public bool Handled { get; set; }
  }
  
  /// <summary>
  /// Console events, such as as handling CTRL+C.
  /// </summary>
  public static class ConsoleEvents
  {
    
    [DllImport("kernel32", SetLastError = true)]
    private static extern bool SetConsoleCtrlHandler(IntPtr handlerRoutine, bool bAdd);
    private delegate bool CtrlHandler(ConsoleEventType evt);
    /// <summary>
    /// Kept in a static field so the delegate behind the registered native function pointer stays
    /// reachable.
    /// </summary>
    private static CtrlHandler _handlerDelegate;
    private static EventHandler<ConsoleEventArgs> _eventHandlers;
    private static readonly object _syncRoot = new object();
    
    /// <summary>
    /// Copies the handler list into a local once, so a concurrent remove cannot null it between the
    /// check and the call; with no subscribers it returns false.
    /// </summary>
    private static bool CtrlHandlerMethod(ConsoleEventType evt)
    {
      var handler = _eventHandlers;
      var e = new ConsoleEventArgs(evt);
      if (handler != null)
      {
        handler(typeof(ConsoleEvents), e);
      }
      return e.Handled;
    }
    
    
    public static event EventHandler<ConsoleEventArgs> ConsoleEvent
    {
      add
      {
        lock (_syncRoot)
        {
          _eventHandlers += value;
          // Only the first non-null subscription registers the callback; adding null leaves the
          // list null.
          if (_handlerDelegate == null && _eventHandlers != null)
          {
            _handlerDelegate = CtrlHandlerMethod;
            // No kernel32 under Mono on Unix: Ctrl+C arrives as Console.CancelKeyPress instead.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
              Console.CancelKeyPress += (sender, e) => e.Cancel = _handlerDelegate(ConsoleEventType.ControlC);
              return;
            }
            IntPtr ptr = Marshal.GetFunctionPointerForDelegate(_handlerDelegate);
            if (!SetConsoleCtrlHandler(ptr, true))
            {
              int errCode = Marshal.GetLastWin32Error();
              // Cleared before throwing so that a later add retries the registration.
              _handlerDelegate = null;
              throw new System.ComponentModel.Win32Exception(errCode);
            }
          }
        }
      }
      
      remove
      {
        lock (_syncRoot)
        {
          _eventHandlers -= value;
          if (_eventHandlers == null && _handlerDelegate != null)
          {
            IntPtr ptr = Marshal.GetFunctionPointerForDelegate(_handlerDelegate);
            SetConsoleCtrlHandler(ptr, false);
            _handlerDelegate = null;
          }
        }
      }
    }
  }
}
