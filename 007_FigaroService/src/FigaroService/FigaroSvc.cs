using System.ServiceProcess;
using OperaServiceLibrary;
using WelsaLor.Utilities;
using System.Threading;
using MsrLib.Logging;
using Atlas.Utilities;

namespace FigaroService {
  [System.ComponentModel.DesignerCategory("")]
  public partial class FigaroSvc : ServiceBase {
    /// <summary>
    /// Codes for custom service commands. Windows passes only values 128 to 255 to OnCustomCommand,
    /// so new codes must stay in that range.
    /// </summary>
    private const int ProcessPendingOfflineCommand = 128;
    private const int ProcessPendingDeclinesCommand = 129;

    ManualResetEvent _stopEvent = new ManualResetEvent(false);
    Logger logger;
    OperaService operaService;
    ServiceStopLock _stopLock;
    bool _runningAsService;

    public FigaroSvc(Logger logger) {
      InitializeComponent();
      this.logger = logger;
    }

    /// <summary>
    /// This special function is used when debugging. It makes the service look as much like a
    /// regular console application as possible, including support for CTRL-C and the like. Don't
    /// call this method when running under Windows! (This method is totally unsupported under
    /// Windows but it makes things much smoother when running under Visual Studio.)
    /// </summary>
    /// <param name="args"></param>
    public void SimulateStart(string[] args) {
      // A new event for each run, so a Set left from an earlier stop cannot end the wait at once.
      _stopEvent = new ManualResetEvent(false);
      StartService(args);
      _stopEvent.WaitOne();
      StopService();
    }

    public void SimulateStop() {
      if (_stopEvent != null)
        _stopEvent.Set();
    }
    
    protected override void OnStart(string[] args) {
      // RequestAdditionalTime is called only when this is set; a console run never sets it.
      // Mono's ServiceBase throws NotImplementedException from it (mono-service waits for OnStop).
      _runningAsService = System.Type.GetType("Mono.Runtime") == null;
      StartService(args);
    }

    protected override void OnStop() {
      StopService();
    }

    private void StartService(string[] args) {
      _stopLock = new ServiceStopLock();
      operaService = new OperaService(logger, _stopLock, args);
      operaService.Start();
    }

    private void WaitForServiceLock() {
      // WaitOne(0) returns true at once when no request holds a lock; shutdown then skips the
      // extra time and the one-second sleep.
      if (_stopLock.WaitOne(0))
        return;

      if (_runningAsService)
        RequestAdditionalTime(1000 * 30);
      logger.LogMessage(MsrLogLevel.INFO, "Waiting for {0} requests to finish being serviced", _stopLock.ActiveLockCount);
      _stopLock.WaitOne(-1);
      if (_runningAsService)
        RequestAdditionalTime(2 * 1000);

      //Let background threads finish shutting down after locks are gone...
      Thread.Sleep(1 * 1000);
    }

    /// <summary>
    /// This is now visible in the form "net stop FigaroSvc"
    /// so you can stop it when running it in simulation mode.
    /// This function works in either mode.
    /// </summary>
    public void StopService() {
      // The order matters. New requests are refused first, then the Opera side stops, then
      // in-flight requests finish. Only after that is logging flushed, so messages from finishing
      // requests are not lost.
      logger.LogMessage(MsrLogLevel.INFO, "Service stopping...");
      //Stop accepting requests...
      long remainingLocks = _stopLock.InitiateShutdown();
      logger.LogMessage(MsrLogLevel.INFO, "There are {0} requests still being serviced", remainingLocks);
      //Stop accepting from Opera
      operaService.Stop();

      //Wait until all requests are serviced
      WaitForServiceLock();

      logger.LogMessage(MsrLogLevel.INFO, "Flushing queued log messages and switching to synchronous logging...");
      //Flush any queued logging requests...
      logger.PrepareForShutdown();

      logger.LogMessage(MsrLogLevel.INFO, "Service stopped.");
    }

    protected override void OnCustomCommand(int command) {
      switch (command) {
        case ProcessPendingOfflineCommand:
        case ProcessPendingDeclinesCommand:
          // Both codes take this path: 129 replays declines, 128 replays offline transactions.
          QueueOfflineReplay(ProcessPendingDeclinesCommand == command);
          break;
        default:
          base.OnCustomCommand(command);
          break;
      }
    }

    private void QueueOfflineReplay(bool replayDeclines) {
      OfflineDaemon daemon = operaService.OfflineDaemon;
      // With no offline daemon there is nothing to replay, and the command is ignored.
      if (daemon == null)
        return;
      if (replayDeclines)
        daemon.QueueReplayDeclines();
      else
        daemon.QueueReplayOfflines();
    }

    protected override void Dispose(bool disposing) {
      if (disposing && (components != null)) {
        components.Dispose();
      }
      base.Dispose(disposing);
    }
  }
}
