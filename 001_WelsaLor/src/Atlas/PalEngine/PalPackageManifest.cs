/*
 * Holds a parsed package: its header values plus its commands, with BaseUri as the manifest's own
 * location.
 */
using System;

namespace Atlas.PalEngine
{
public class PalPackageManifest
{
  public Uri BaseUri;
  public string Name;
  public string Description;
  public string Variant;
  public PalPackageVersion Version;
  public CommandBase[] Commands;
  public bool UseSchedule;
}

}
