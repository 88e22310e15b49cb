/*
 * Runs one parsed package manifest against a single device. Execute walks the commands in order
 * and reconnects through the factory whenever the device is missing or disconnected. It skips
 * commands that don't fit the device's driver, firmware type or firmware version, and dispatches
 * the rest in ExecuteCommand. Commands can leave a pending reboot or offline cycle in
 * required_activation, which an apply command or the end of the package carries out. The adapter
 * is handed the engine itself, so its public callbacks can change that state during a write.
 */
using System;

namespace Atlas.PalEngine
{
public class PalPackageEngine
{
  private const string ComponentName = "PalPackageEngine";

  private readonly IPalAgentDatabase _db;
  private readonly IPalDeviceAdapterFactory _devFactory;
  private readonly PalPackageManifest _manifest;
  private readonly PalComponentLogger _logger;

  // timeout for IPalDeviceAdapterFactory.CreateAdapter()
  private const int REATTACH_TIMEOUT = 1000 * 60; // 1 minutes
  /// <summary>
  /// 120000 ms; exceeding it in waitForDetach throws, ending the package with an exception.
  /// </summary>
  private const int DETACH_TIMEOUT = 1000 * 120; // 2 minutes

  /// <summary>
  /// Current adapter and its properties; waitForDevice replaces both together after a disconnect.
  /// </summary>
  private IPalDeviceAdapter dev;
  private PalDeviceProperties devProps;

  // execute may need to do a reboot or a "cycleoffline" operation at the
  // end of command execution to activate executed commands.  this member
  // holds the maximum activation method required by all executed commands.
  private CommandActivationMethod required_activation;

  // stores whether the device is acceptable for the update/verify package
  private bool _device_is_acceptable;

  // is the device expected to reboot soon?
  private bool _wait_for_reboot;

  public PalPackageEngine(
    IPalAgentDatabase db,
    IPalDeviceAdapterFactory devFactory,
    PalPackageManifest manifest,
    IPalLogger logger)
  {
    if (db == null)
      throw new ArgumentNullException("db");
    if (devFactory == null)
      throw new ArgumentNullException("devFactory");
    if (manifest == null)
      throw new ArgumentNullException("manifest");

    _db = db;
    _devFactory = devFactory;
    _manifest = manifest;
    _logger = new PalComponentLogger(logger, ComponentName);
  }

  private void LogMessage(string message)
  {
    _logger.LogMessage(message);
  }

  private void LogMessage(string format, params object[] args)
  {
    _logger.LogMessage(format, args);
  }

  /// <summary>
  /// Blocks until the device drops off, so the next waitForDevice connects a new adapter instead of
  /// reusing the old one. Any pending activation is cleared because the reboot has already done it.
  /// </summary>
  private void waitForDetach()
  {
    LogMessage("Waiting for device disconnection");
    bool success = dev.WaitForDisconnect(DETACH_TIMEOUT);
    if (!success)
      throw new Exception("Timed out waiting for the device to reboot");
    LogMessage("Device disconnected");
    required_activation = CommandActivationMethod.None;
  }

  /// <summary>
  /// Keeps an adapter that is still connected; otherwise waits up to 60000 ms for a new one and
  /// reloads the device properties.
  /// </summary>
  private void waitForDevice()
  {
    if (dev != null && !dev.IsDisconnected)
      return;
    dev = _devFactory.CreateAdapter(REATTACH_TIMEOUT);
    if (dev == null)
      throw new Exception("Unable to connect to device");
    devProps = dev.GetDeviceProperties();
  }

  private void RebootDevice(DeviceRebootCommand command)
  {
    LogMessage("Rebooting device");
    dev.Reboot();
    waitForDetach();
    required_activation = CommandActivationMethod.None;
  }

  /// <summary>
  /// Carries out the strongest pending activation. A cycle offline does not wait for the device; a
  /// reboot waits until it disconnects. An unknown value throws rather than being dropped.
  /// </summary>
  private void ApplyPendingChanges(ApplyCommand command)
  {
    switch (required_activation)
    {
      case CommandActivationMethod.None:
        return;
      case CommandActivationMethod.CycleOffline:
        LogMessage("Cycling device offline to complete activation method {0}", required_activation.ToString());
        dev.CycleOffline();
        break;
      case CommandActivationMethod.Reboot:
        LogMessage("Rebooting device to complete activation method {0}", required_activation.ToString());
        dev.Reboot();
        waitForDetach();
        break;
      default:
        throw new Exception("No handler for activation method " + required_activation.ToString());
    }
    required_activation = CommandActivationMethod.None;
  }

  private void DoFileWrite(FileWriteCommand cmd)
  {
    var devcmd = new PalDeviceWriteCommand();
    devcmd.Filename = cmd.LocalName;
    devcmd.NewVersion = cmd.NewVersion;
    devcmd.Unpack = cmd.UnpackRequired;
    devcmd.IsFirmware = cmd.IsFirmware;
    WriteFileToDevice(cmd.FileLocation, devcmd);
  }

  /// <summary>
  /// The URI is copied first, so a redirect changes only the name used in the log, not the
  /// command's location.
  /// </summary>
  public void GetFileContents(Uri cmd_FileLocation, PalDeviceWriteCommand devcmd)
  {
    LogMessage("Fetching contents of: {0}", PalEngineUtil.GetLocationName(cmd_FileLocation));
    Uri chainedUri = cmd_FileLocation;
    byte[] data = PalEngineUtil.GetFileContents(ref chainedUri);
    LogMessage("Loaded {0} bytes from {1}",
      data.Length, PalEngineUtil.GetLocationName(chainedUri));
    devcmd.FileData = data;
  }

  private void WriteFileToDevice(Uri cmd_FileLocation, PalDeviceWriteCommand devcmd)
  {
    GetFileContents(cmd_FileLocation, devcmd);
    LogMessage("Writing '{0}' to device...", devcmd.Filename);
    // The engine passes itself, so a DeviceWillReboot call during the write is handled at the end
    // of ExecuteCommand.
    dev.WriteFile(devcmd, this);
  }

  private void DoDevicePackageWrite(DevicePackageWriteCommand cmd)
  {
    var devcmd = new PalDevicePackageCommand();
    devcmd.Location = cmd.PackageLocation;
    LogMessage("Initiating device package upload from {0}",
      PalEngineUtil.GetLocationName(devcmd.Location));
    dev.WritePackage(devcmd, this);
  }

  private void ExecuteCommand(CommandBase command)
  {
    switch (command.CommandClass)
    {
      case CommandClass.Nop:
        break;
      case CommandClass.Apply:
        ApplyPendingChanges((ApplyCommand) command);
        break;
      case CommandClass.FileWrite:
        DoFileWrite((FileWriteCommand) command);
        break;
      case CommandClass.DevicePackageWrite:
        DoDevicePackageWrite((DevicePackageWriteCommand) command);
        break;
      // Device check block: begin clears the flag, an allow line that passes the driver and
      // firmware filters sets it, a reject line aborts at once, and end aborts unless some allow
      // line ran. For example, with begin, an allow limited by hw to one firmware type, and end, a
      // device of another type skips the allow and aborts at end.
      case CommandClass.BeginDeviceCheck:
        _device_is_acceptable = false;
        break;
      case CommandClass.AllowDevice:
        _device_is_acceptable = true;
        break;
      case CommandClass.RejectDevice:
        _device_is_acceptable = false;
        throw new PalAbortException("Device check failed");
      case CommandClass.EndDeviceCheck:
        if (!_device_is_acceptable)
        {
          throw new PalAbortException("Device check failed");
        }
        break;
      case CommandClass.RebootDevice:
        RebootDevice((DeviceRebootCommand) command);
        break;
      default:
        throw new Exception("No handler for command class " + command.CommandClass.ToString());
    }
    // required_activation only rises here; it is lowered only by ApplyPendingChanges,
    // waitForDetach, RebootDevice and DeviceCycledOffline.
    if (required_activation < command.ActivationMethod)
    {
      required_activation = command.ActivationMethod;
      LogMessage("(debug) required_activation is now {0}", required_activation.ToString());
    }
    // Set by DeviceWillReboot during this command; waiting here keeps the next command from
    // running against a device that is about to go away.
    if (_wait_for_reboot)
    {
      _wait_for_reboot = false;
      waitForDetach();
    }
  }

  public bool Execute()
  {
    PalPackageManifest manifest = _manifest;
    LogMessage("Executing package: {0} (location = {1}, version = {2})",
      manifest.Name, PalEngineUtil.GetLocationName(manifest.BaseUri), manifest.Version.ToString());

    // assume reboot/cycleoffline not required until determined otherwise
    required_activation = CommandActivationMethod.None;

    // actually start executing work
    foreach (CommandBase command in manifest.Commands)
    {
      // Runs before every command, so the command after a reboot reconnects.
      waitForDevice();
      try
      {
        if (!command.IsValidForDriver(devProps.DriverId))
        {
          LogMessage("Skipping line {0} (not applicable to driver type {1})",
            command.ManifestLineNumber, devProps.DriverId);
        }
        else if (!command.IsValidForFirmwareType(devProps.FirmwareTypeCode))
        {
          LogMessage("Skipping line {0} (not applicable to firmware type {1})",
            command.ManifestLineNumber, devProps.FirmwareTypeCode);
        }
        else if (!command.IsValidForFirmwareVersion(devProps.FirmwareVersion))
        {
          LogMessage("Skipping line {0} (not applicable to firmware version {1})",
            command.ManifestLineNumber, devProps.FirmwareVersion);
        }
        else
        {
          LogMessage("Executing line {0}: {1}", command.ManifestLineNumber, command.ManifestText);
          ExecuteCommand(command);
        }
      }
      catch (PalAbortException ex)
      {
        // An abort, such as a failed device check, ends the package with false and skips any
        // pending activation; other exceptions are logged and rethrown.
        LogMessage("Package execution aborted at {0}: {1}",
          command.GetManifestLocation(), ex.Message);
        return false;
      }
      catch (Exception ex)
      {
        LogMessage("An exception occurred while executing {0}: {1}",
          command.GetManifestLocation(), ex);
        throw;
      }
    }
    // Runs outside the try, so a failure here propagates without the per-command log line.
    if (required_activation != CommandActivationMethod.None)
    {
      LogMessage("Reached end of package with a pending activation ({0}), " +
        "running ApplyPendingChanges",
        required_activation.ToString());
      ApplyPendingChanges(new ApplyCommand());
    }
    return true;
  }

  /// <summary>
  /// Tells the database that the device, identified by the current properties, was wiped.
  /// </summary>
  public void DeviceWiped()
  {
    LogMessage("*** Command wiped device ***");
    _db.OnDeviceWiped(devProps.DeviceId);
  }

  /// <summary>
  /// Only sets a flag; the wait happens in ExecuteCommand once the current command returns.
  /// </summary>
  public void DeviceWillReboot()
  {
    LogMessage("*** Command reboots device ***");
    _wait_for_reboot = true;
  }

  /// <summary>
  /// Clears only a pending CycleOffline; a pending Reboot still has to run.
  /// </summary>
  public void DeviceCycledOffline()
  {
    LogMessage("*** Command cycles device offline/online ***");
    if (required_activation == CommandActivationMethod.CycleOffline)
      required_activation = CommandActivationMethod.None;
  }

}

}
