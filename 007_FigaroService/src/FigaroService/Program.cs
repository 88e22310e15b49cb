using System;
using System.Text;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Diagnostics;
using System.Security.Principal;
using OperaServiceLibrary;
using MiscUtils;
using System.Runtime.InteropServices;
using WelsaLor.Utilities;

namespace FigaroService
{
  static class Program
  {
    private static FigaroSvc svc;
    private static Logger logger;

    /// <summary>
    /// Does nothing unless install or uninstall was given. Otherwise it runs installutil on this
    /// assembly and ends the process with installutil's exit code.
    /// </summary>
    private static void PerformInstallFunction(CommandLineProcessor cs)
    {
      if (!(bool)cs["uninstall"] && !(bool)cs["install"])
        return;

      ProcessStartInfo info = new ProcessStartInfo();
      // The runtime directory picks the installutil that matches the framework this process runs
      // on.
      info.FileName = System.IO.Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(),
        "installutil.exe");
      StringBuilder sb = new StringBuilder();
      // If both switches are given, "/u" is added and the run uninstalls.
      if ((bool)cs["uninstall"])
        sb.Append("/u ");
      // Mono's installutil knows no /LogToConsole, takes the assembly right after "/u" and reads a
      // path that starts with '/' as a switch, so it gets the file name in the current directory
      // (the exe's folder, set in Main).
      string assembly = typeof(Program).Assembly.Location;
      if (Type.GetType("Mono.Runtime") == null)
        sb.Append("/LogToConsole=false ");
      else
        assembly = System.IO.Path.GetFileName(assembly);
      // The assembly path is quoted so that spaces in it survive.
      sb.AppendFormat("\"{0}\"", assembly);
      info.Arguments = sb.ToString();

      Console.WriteLine("Performing install function: {0} {1}",
        info.FileName, info.Arguments);

      info.UseShellExecute = false;
      Process p = Process.Start(info);
      p.WaitForExit();
      Environment.Exit(p.ExitCode);
    }

    static void Main(string[] args)
    {
      // Windows starts services in the system directory. Setting the exe's folder makes relative
      // paths resolve beside the program.
      Environment.CurrentDirectory = System.IO.Path.GetDirectoryName(typeof(Program).Assembly.Location);

      CommandArg[] cargs = new CommandArg[] {
          new CommandArg() { shortName = "d", longName = "debug", type = ArgType.Onoff },
          new CommandArg() { shortName = "u", longName = "uninstall", type = ArgType.Onoff },
          new CommandArg() { shortName = "i", longName = "install", type = ArgType.Onoff },
          new CommandArg() { longName = "perfreg", type = ArgType.Onoff, defValue = false },
          new CommandArg() { longName = "perfunreg", type = ArgType.Onoff, defValue = false },
          new CommandArg() { shortName = "S", longName = "showKeys", type = ArgType.Onoff, defValue = false },
          new CommandArg() { shortName = "D", longName = "delKeys", type = ArgType.Onoff, defValue = false },
          new CommandArg() { shortName = "G", longName = "genKeys", type = ArgType.Onoff, defValue = false },
          new CommandArg() { shortName = "R", longName = "regenKeys", type = ArgType.Onoff, defValue = false },
        };

      CommandLineProcessor cs = new CommandLineProcessor(args, cargs);

      // The install and perf-counter steps end the process when they act, so the service only
      // starts when none of them was asked for.
      PerformInstallFunction(cs);
      PerformKeyFunctions(cs);
      PerformPerfRegFunctions(cs);

      // Mono keeps no counter categories between runs; they must exist before GetInstance resets them.
      if (Type.GetType("Mono.Runtime") != null)
        FigaroPerfCounterInstallHelper.EnsureCountersRegistered();
      ILoggerEventListener le = FigaroServicePerfCounterHelper.GetInstance();
      logger = new Logger(le, (bool)cs["debug"], "default", ConfigurationManagerEx.GetStringSetting("logFileName", ""));

      RunTheApp(cs, args);
    }

    private static void PerformPerfRegFunctions(CommandLineProcessor cs)
    {
      // 0 means perfreg, 1 means perfunreg, and -1 means neither switch was given. Any other value
      // throws.
      switch (cs.GetMode("perfreg", "perfunreg"))
      {
        case 0:
          FigaroPerfCounterInstallHelper.EnsureCountersRegistered();
          break;
        case 1:
          FigaroPerfCounterInstallHelper.UnregisterCounters();
          break;
        case -1:
          return;
        default:
          throw new InvalidProgramException();
      }
      Environment.Exit(0);
    }

    private static void PerformKeyFunctions(CommandLineProcessor cs)
    {
      TardisKeys tk = new TardisKeys(cs);
    }

    /// <summary>
    /// This special function is used when debugging. It makes the service look as much like a
    /// regular console application as possible, including support for CTRL-C and the like. Don't
    /// call this method when running under Windows! (This method is totally unsupported under
    /// Windows but it makes things much smoother when running under Visual Studio.)
    /// </summary>
    /// <param name="args"></param>
    private static void SimulateRun(FigaroSvc svc, string[] args)
    {
      // Ctrl+C or closing the console stops the simulated service. Handled = true stops Windows
      // from ending the process before StopService runs.
      EventHandler<ConsoleEventArgs> consoleHandler = (_unused, e) =>
      {
        svc.SimulateStop();
        e.Handled = true;
      };
      ConsoleEvents.ConsoleEvent += consoleHandler;
      svc.SimulateStart(args);
    }

    private static void RunTheApp(CommandLineProcessor cs, string[] args)
    {
      // Configure the UnhandledException handler so it logs to the event log
      Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
      AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
      try
      {
        svc = new FigaroSvc(logger);
        // With a debugger attached, or with the debug switch, it runs as a console app. Otherwise
        // ServiceBase.Run blocks until the service stops.
        if (Debugger.IsAttached || (bool)cs["debug"])
        {
          SimulateRun(svc, args);
        }
        else
        {
          ServiceBase.Run(svc);
        }
      }
      catch (Exception svcException)
      {
        // svc is null if its constructor threw, and then nothing reaches the event log. The
        // rethrow still ends the run.
        if (svc != null)
          svc.EventLog.WriteEntry("Unhandled exception in service: " + svcException.ToString(), EventLogEntryType.Error, 101);
        throw;
      }
    }

    static void CurrentDomain_UnhandledException(object sender, System.UnhandledExceptionEventArgs e)
    {
      // ExceptionObject may be null or not an Exception, so it is wrapped to always give the log
      // entry text.
      Exception ex = e.ExceptionObject as Exception;
      if (ex == null)
      {
        if (e.ExceptionObject == null)
          ex = new Exception("(UnhandledException event raised but ExceptionObject is null!)");
        else
          ex = new Exception(string.Format("The unhandled exception doesn't derive from Exception. Type: {0}",
            e.ExceptionObject.GetType().AssemblyQualifiedName));
      }
      if (svc != null)
        svc.EventLog.WriteEntry("The ship's going down! " + ex.ToString(), EventLogEntryType.Error, 101);
    }
  }
}
