/*
 * Parses a profile into entries, one per line returned by the line reader's ReadCooked, each
 * stamped with the profile name, line number and text. A line with no arguments is logged and
 * makes the whole parse return null. Unlike a package manifest, a profile has no header section.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Atlas.PalEngine
{
public static class PalProfileManifestParser
{
  private const string ComponentName = "PalProfileManifestParser";

  public static PalProfileManifest ParseManifest(
    Uri location, TextReader contents, IPalLogger debugLogger)
  {
    var debugWriter = new PalComponentLogger(debugLogger, ComponentName);

    var manifest = new PalProfileManifest();
    manifest.BaseUri = location;

    // read in the commands
    LineReader reader = new LineReader(contents);
    var specs = new List<PalProfileManifestEntry>();
    string content;
    while ((content = reader.ReadCooked()) != null)
    {
      if (debugWriter.DebugMode)
        debugWriter.LogMessage(
          "*** Line {0}: PROFILE COMMAND: '{1}'", reader.LineNumber, content);
      // Package paths on each line resolve against the profile's own location.
      var pcp = new PalProfileCommandParser(location, debugWriter.Logger);
      PalProfileManifestEntry spec = pcp.ParseCommand(content);
      if (spec == null)
      {
        debugWriter.LogMessage("*** ERROR *** Line {0}: invalid package specification", reader.LineNumber);
        return null;
      }
      spec.SourceFilename = PalEngineUtil.GetLocationName(location);
      spec.SourceLineNumber = reader.LineNumber;
      spec.SourceText = content;
      specs.Add(spec);
    }

    manifest.Entries = specs.ToArray();
    return manifest;
  }

}

}
