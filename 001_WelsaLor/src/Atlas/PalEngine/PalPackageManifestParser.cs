/*
 * Parses package manifest text into a PalPackageManifest. A header of KEY=value lines comes first
 * and must supply a valid NAME and VERSION. The header ends at ENDHEADER or at the first line that
 * isn't a key assignment, and that line is pushed back to be read as a command. Each later line
 * goes through PalPackageCommandParser; nop lines are dropped and the rest are tagged with the
 * manifest name, line number and text. A header or command error is logged and makes the whole
 * parse return null.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using System.ComponentModel;

namespace Atlas.PalEngine
{
public static class PalPackageManifestParser
{
  private const string ComponentName = "PalPackageManifestParser";

  // this engine is version 0.
  private const int EngineVersion = 0;

  /// <summary>
  /// Bits still set at the end of the header name the missing fields; each required key clears its
  /// bit.
  /// </summary>
  [Flags]
  private enum RequiredHeaderFields
  {
    None = 0x00,
    Name = 0x01,
    Version = 0x02,
  };

  // header: NAME and VERSION are required

  // Metadata keys (case insensitive)
  private const string META_KEY_NAME = "NAME";
  private const string META_KEY_DESCRIPTION = "DESCRIPTION";
  private const string META_KEY_VERSION = "VERSION";
  private const string META_KEY_SCHEDULED = "SCHEDULED";
  private const string META_KEY_ENGINE = "ENGINE";
  private const string META_KEY_VARIANT = "VARIANT";

  /// <summary>
  /// Names must be non-empty and use only ASCII letters, digits and underscores.
  /// </summary>
  public static readonly Regex PackageNameRegex = new Regex("^[0-9A-Za-z_]+$");

  public static readonly Regex PackageVersionRegex =
    new Regex(@"^([0-9]+)\.([0-9]+)\.([0-9]+)\.([0-9]+)$");

  public static bool TryParseVersion(string version_str, out PalPackageVersion ver)
  {
    ver = default(PalPackageVersion);
    Match m = PackageVersionRegex.Match(version_str);
    if (!m.Success)
      return false;
    int v = 0;
    for (int i = 0; i < 4; i++)
    {
      byte x;
      if (!byte.TryParse(m.Groups[i + 1].Value, out x))
        return false;
      v = (v << 8) | x;
    }
    ver = new PalPackageVersion(v);
    return true;
  }

  private static bool ReadManifestHeader(
    PalPackageManifest manifest, LineReader contents, PalComponentLogger debugWriter)
  {
    RequiredHeaderFields missing_header_fields =
      RequiredHeaderFields.Name | RequiredHeaderFields.Version;

    int engine_needed = 0;

    string line;

    while ((line = contents.ReadLine()) != null)
    {
      line = line.Trim();
      if (line.Length == 0)
        continue;
      if (line[0] == '#')
        continue;

      // A line is a header field only when its first '=' comes before its first space: 'NAME=pkg'
      // qualifies, but 'rfile a=b', with the space at 5 and the '=' at 7, ends the header.
      int first_word_end = line.IndexOf(' ');
      if (first_word_end < 0)
        first_word_end = line.Length;

      int first_eq = line.IndexOf('=');
      if (first_eq < 0 || first_eq >= first_word_end)
      {
        if (debugWriter.DebugMode)
          debugWriter.LogMessage(
            "*** DEBUG *** Line {0}: first_eq = {1}, first_word_end = {2}, terminating headers",
            contents.LineNumber, first_eq, first_word_end);
        // heading not found -> no header
        if (line.ToUpperInvariant() != "ENDHEADER")
          contents.UnreadLine(line);
        // The non-header line was put back above so the command loop reads it; ENDHEADER itself is
        // consumed.
        break;
      }

      // split metadata fields
      string key = line.Substring(0, first_eq).Trim();
      string value_raw = line.Substring(first_eq + 1).Trim();

      // uppercase key
      key = key.ToUpperInvariant();

      if (debugWriter.DebugMode)
        debugWriter.LogMessage(
          "*** DEBUG *** Line {0}: Metadata: Key='{1}' Value='{2}'",
          contents.LineNumber, key, value_raw);

      // Keys are matched after uppercasing, so name= and NAME= are the same key; a repeated key is
      // applied again.
      switch (key)
      {
        case META_KEY_NAME:
          // validate package name
          if (!PackageNameRegex.IsMatch(value_raw))
          {
            debugWriter.LogMessage(
              "*** ERROR *** Line {0}: Package name '{1}' is not valid",
              contents.LineNumber, value_raw);
            return false;
          }
          manifest.Name = value_raw;
          missing_header_fields &= ~RequiredHeaderFields.Name;
          break;
        case META_KEY_VERSION:
        {
          PalPackageVersion ver;
          if (!TryParseVersion(value_raw, out ver))
          {
            debugWriter.LogMessage(
              "*** ERROR *** Line {0}: Package version '{1}' is not valid",
              contents.LineNumber, value_raw);
            return false;
          }
          manifest.Version = ver;
          missing_header_fields &= ~RequiredHeaderFields.Version;
        }
          break;
        case META_KEY_VARIANT:
          manifest.Variant = value_raw;
          break;
        // Only the exact strings 1 and 0 are accepted.
        case META_KEY_SCHEDULED:
          if (value_raw == "1")
            manifest.UseSchedule = true;
          else if (value_raw == "0")
            manifest.UseSchedule = false;
          else
          {
            debugWriter.LogMessage(
              "**** ERROR *** Line {0}: Invalid value '{1}' for SCHEDULED, must be 1 or 0",
              contents.LineNumber, value_raw);
            return false;
          }
          break;
        case META_KEY_DESCRIPTION:
          manifest.Description = value_raw;
          break;
        case META_KEY_ENGINE:
          // Rejects a value that isn't an integer or that exceeds this engine's version 0:
          // ENGINE=0 passes, while ENGINE=1 and ENGINE=x fail.
          if (int.TryParse(value_raw, out engine_needed)
            ? engine_needed > EngineVersion
            : true)
          {
            debugWriter.LogMessage(
              "*** ERROR *** Line {0}: This file requires engine version '{1}'",
              contents.LineNumber, value_raw);
            return false;
          }
          break;
        default:
          // unknown attribute
          debugWriter.LogMessage(
            "*** WARNING *** Line {0}: Header field '{1}' ('{2}') is unknown",
            contents.LineNumber, key, value_raw);
          break;
      }
    }
    // A null line means the text ended before any command or ENDHEADER, which fails even if NAME
    // and VERSION were seen.
    if (line == null)
    {
      debugWriter.LogMessage(
        "*** ERROR *** Line {0}: Hit premature EOF while reading headers",
        contents.LineNumber);
      return false;
    }
    else if (missing_header_fields != RequiredHeaderFields.None)
    {
      debugWriter.LogMessage(
        "*** ERROR *** Line {0}: One or more required header fields missing: {1}",
        contents.LineNumber, missing_header_fields);
      return false;
    }
    return true;
  }

  /// <summary>
  /// Relative command locations are resolved against location.
  /// </summary>
  public static PalPackageManifest ParseManifest(
    Uri location, TextReader contents, IPalLogger debugLogger)
  {
    var debugWriter = new PalComponentLogger(debugLogger, ComponentName);

    var manifest = new PalPackageManifest();
    manifest.BaseUri = location;

    // parse the header
    LineReader reader = new LineReader(contents);
    if (!ReadManifestHeader(manifest, reader, debugWriter))
    {
      debugWriter.LogMessage("*** ERROR *** Failed to read manifest header");
      return null;
    }

    // read in the commands
    var commands = new List<CommandBase>();
    string content;
    while ((content = reader.ReadCooked()) != null)
    {
      if (debugWriter.DebugMode)
        debugWriter.LogMessage(
          "*** Line {0}: PACKAGE COMMAND: '{1}'", reader.LineNumber, content);
      // A fresh parser is made for each line, carrying the manifest location used to resolve
      // relative paths.
      var pcp = new PalPackageCommandParser(location, debugLogger);
      CommandBase cmd = pcp.ParseCommand(content);
      if (cmd == null)
      {
        debugWriter.LogMessage("*** ERROR *** Line {0}: invalid command", reader.LineNumber);
        return null;
      }
      // Nop lines are checked as valid commands but not kept, so they never reach the engine.
      if (cmd.CommandClass == CommandClass.Nop)
        continue;
      cmd.ManifestFilename = PalEngineUtil.GetLocationName(location);
      // LineNumber is read after ReadCooked returns and feeds the engine's execute, skip and error
      // messages.
      cmd.ManifestLineNumber = reader.LineNumber;
      cmd.ManifestText = content;
      commands.Add(cmd);
    }

    manifest.Commands = commands.ToArray();
    return manifest;
  }

}

}
