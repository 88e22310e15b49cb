/*
 * Turns one package manifest command line into a command object. ParseCommand splits the line with
 * CommandLineParser and picks a handler by the case-insensitive first word. The handler fills in
 * the command's own fields and the shared minver, maxver, hw and driver options. A null result
 * means an empty or unrecognised line, or one missing its file argument. File and package
 * locations are resolved relative to ManifestLocation.
 */
using System;
using MiscUtil;

namespace Atlas.PalEngine
{
internal struct PalPackageCommandParser
{
  private const string ComponentName = "PalPackageCommandParser";

  public Uri ManifestLocation;
  private readonly PalComponentLogger DebugWriter;

  public PalPackageCommandParser(
    Uri manifestLocation, IPalLogger debugWriter)
  {
    ManifestLocation = manifestLocation;
    DebugWriter = new PalComponentLogger(debugWriter, ComponentName);
  }

  private enum RebootMode
  {
    No = 0,
    Yes,
    Auto,
  }

  private class NopCommand : CommandBase
  {
    public override CommandClass CommandClass
    {
      get { return Atlas.PalEngine.CommandClass.Nop; }
    }
  }

  private static string GetFilenameFromUri(Uri uri)
  {
    if (uri.IsFile)
    {
      var file_name = System.IO.Path.GetFileName(uri.LocalPath);
      if (file_name == "")
        return null;
      return file_name;
    }
    else
    {
      string path = uri.AbsolutePath;
      var index_of_last_slash = path.LastIndexOf('/');
      var base_name_start_offset = index_of_last_slash + 1;
      if (base_name_start_offset == path.Length)
        return null;
      return path.Substring(base_name_start_offset);
    }
  }

  /// <summary>
  /// These options are read for every command kind; the engine checks each command against the
  /// device's driver, firmware type and firmware version before running it.
  /// </summary>
  private static void ParseCommonOptions(CommandBase cmd, CommandLineParser clp)
  {
    cmd.MinVer = clp.Options["minver"];
    cmd.MaxVer = clp.Options["maxver"];
    cmd.FirmwareType = clp.Options["hw"];
    cmd.Driver = clp.Options["driver"];
  }

  private DeviceCheckCommand ParseDeviceCheckCommand(
    CommandLineParser clp, CommandClass cls)
  {
    var cmd = new DeviceCheckCommand(cls);
    ParseCommonOptions(cmd, clp);
    return cmd;
  }

  private FileWriteCommand ParseFileWriteCommand(
    CommandLineParser clp, bool isFirmware, CommandActivationMethod activationMethod)
  {
    var cmd = new FileWriteCommand();
    string[] args = clp.Arguments;
    if (args.Length < 2)
      return null;

    cmd.FileLocation = new Uri(ManifestLocation, args[1]);
    if (args.Length < 3)
    {
      cmd.LocalName = GetFilenameFromUri(cmd.FileLocation);
    }
    else
    {
      cmd.LocalName = args[2];
    }
    cmd.ActivationMethod = activationMethod;
    ParseCommonOptions(cmd, clp);

    cmd.IsFirmware = isFirmware;
    cmd.UnpackRequired = clp.IsOptionTrue("unpack");
    cmd.NewVersion = clp.Options["newver"];
    return cmd;
  }

  /// <summary>
  /// Common options are read before the argument check, but a line without a package argument still
  /// yields null.
  /// </summary>
  private DevicePackageWriteCommand ParseDevicePackageWriteCommand(CommandLineParser clp)
  {
    var cmd = new DevicePackageWriteCommand();
    ParseCommonOptions(cmd, clp);
    string[] args = clp.Arguments;
    if (args.Length < 2)
      return null;
    cmd.PackageLocation = new Uri(ManifestLocation, args[1]);
    return cmd;
  }

  private DeviceRebootCommand ParseDeviceRebootCommand(CommandLineParser clp)
  {
    var cmd = new DeviceRebootCommand();
    ParseCommonOptions(cmd, clp);
    return cmd;
  }

  public CommandBase ParseCommand(string line)
  {
    CommandLineParser clp = CommandLineParser.Parse(line);
    string[] args = clp.Arguments;

    if (args.Length < 1)
      return null;

    // The firmware and file variants differ only in the firmware flag and in the activation method
    // the engine must run after them.
    switch (args[0].ToLowerInvariant())
    {
      case "nop":
        return new NopCommand();
      case "apply":
        return new ApplyCommand();
      case "firmware":
        return ParseFileWriteCommand(clp, true, CommandActivationMethod.None);
      case "rfile":
        return ParseFileWriteCommand(clp, false, CommandActivationMethod.Reboot);
      case "ifile":
        return ParseFileWriteCommand(clp, false, CommandActivationMethod.None);
      case "ofile":
        return ParseFileWriteCommand(clp, false, CommandActivationMethod.CycleOffline);
      case "begin-device-check":
        return ParseDeviceCheckCommand(clp, CommandClass.BeginDeviceCheck);
      case "end-device-check":
        return ParseDeviceCheckCommand(clp, CommandClass.EndDeviceCheck);
      case "allow-device":
        return ParseDeviceCheckCommand(clp, CommandClass.AllowDevice);
      case "reject-device":
        return ParseDeviceCheckCommand(clp, CommandClass.RejectDevice);
      case "devpkg":
        return ParseDevicePackageWriteCommand(clp);
      case "reboot":
        return ParseDeviceRebootCommand(clp);
      default:
        return null;
    }
  }

}

}
