using System;
using MiscUtil;

namespace Atlas.PalEngine
{
internal struct PalProfileCommandParser
{
  public Uri ManifestLocation;
  public IPalLogger DebugWriter;

  public PalProfileCommandParser(
    Uri manifestLocation, IPalLogger debugWriter)
  {
    ManifestLocation = manifestLocation;
    DebugWriter = debugWriter ?? NullPalLogger.Instance;
  }

  public PalProfileManifestEntry ParseCommand(string line)
  {
    CommandLineParser clp = CommandLineParser.Parse(line);
    string[] args = clp.Arguments;

    if (args.Length < 1)
      return null;

    // The first argument names a package directory. For example, "net" in a profile at
    // ".../profiles/p.txt" resolves to ".../profiles/net/manifest.dat". Further arguments are
    // ignored.
    string manifestFilename = args[0] + "/manifest.dat";
    Uri manifestUri = new Uri(ManifestLocation, manifestFilename);

    var entry = new PalProfileManifestEntry();
    entry.PackageManifestLocation = manifestUri;
    return entry;
  }

}

}
