/*
 * Decides which packages of a profile a device needs and runs them. PrepareExecute fetches and
 * parses every listed package manifest and compares each against the version the database records
 * for the device. It returns an executor holding the ordered list, or null when anything fails,
 * when a needed package must wait for its schedule, or when nothing needs updating. The executor
 * checks versions again, runs each package with a new PalPackageEngine, records each success in
 * the database and stops at the first failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Atlas.PalEngine
{
public class PalProfileEngine
{
  private const string ComponentName = "PalProfileEngine";

  private readonly IPalAgentDatabase _db;
  private readonly IPalDeviceAdapterFactory _deviceFactory;
  private readonly PalComponentLogger _logger;

  public PalProfileEngine(
    IPalAgentDatabase db, IPalDeviceAdapterFactory deviceFactory, IPalLogger logger)
  {
    _db = db;
    _deviceFactory = deviceFactory;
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

  private List<PalPackageManifest> LoadProfilePackages(
    PalProfileManifest profileManifest, bool offSchedule, bool verbose)
  {
    // get the packages to be executed, in order
    string device_id = _deviceFactory.DeviceId;
    PalProfileManifestEntry[] entries = profileManifest.Entries;
    var packages = new List<PalPackageManifest>();
    for (int i = 0; i < entries.Length; i++)
    {
      Uri pkgUri = entries[i].PackageManifestLocation;
      try
      {
        // open and parse the package
        byte[] data = PalEngineUtil.GetFileContents(ref pkgUri);
        var ms = new MemoryStream(data, false);
        TextReader tr = new StreamReader(ms, Encoding.UTF8);
        PalPackageManifest manifest =
          PalPackageManifestParser.ParseManifest(pkgUri, tr, _logger.Logger);
        PalPackageDbInfo target_ver =
          new PalPackageDbInfo(manifest.Version, manifest.Variant);

        // check whether an upgrade is needed or not
        PalPackageDbInfo installed_ver =
          _db.GetInstalledVersion(device_id, manifest.Name);
        // Up-to-date packages are kept only once an earlier package has been queued: for entries A
        // current, B outdated and C current, the list becomes B, C.
        if (!target_ver.InstallsOver(installed_ver))
        {
          if (verbose)
            LogMessage("Package {0} is already up-to-date for device {1} ({2})",
              manifest.Name, device_id, installed_ver.ToString());
          // if there are already some packages to install, add this one
          // to avoid breaking package chains
          if (packages.Count > 0)
            packages.Add(manifest);
          // otherwise, do nothing
          continue;
        }

        var maybe_offsched = new StringBuilder();
        maybe_offsched.AppendFormat(
          "Update required: package {0} ({1}) needs to be pushed for device {2} (currently {3}).",
          manifest.Name, target_ver, device_id, installed_ver);
        // A single scheduled package that needs updating off-schedule cancels the whole profile,
        // not just itself, because null is returned.
        if (manifest.UseSchedule && offSchedule)
        {
          maybe_offsched.Append("However, this package is configured to only be applied off-hours.");
          LogMessage(maybe_offsched.ToString());
          return null;
        }

        LogMessage(maybe_offsched.ToString());
        packages.Add(manifest);
      }
      catch(Exception ex)
      {
        // Any fetch or parse error also cancels the whole profile; the error is logged with the
        // URI as last resolved.
        LogMessage("Error processing package {0}: {1}",
          PalEngineUtil.GetLocationName(pkgUri), ex);
        return null;
      }
    }

    return packages;
  }

  /// <summary>
  /// Holds the list built by LoadProfilePackages and reaches the engine's database, factory and
  /// logger through the properties below.
  /// </summary>
  private class Executor : IPalProfileExecutor
  {
    private readonly PalProfileEngine engine;
    private readonly bool offSchedule;
    private readonly bool verbose;
    private readonly List<PalPackageManifest> packages;

    public Executor(
      PalProfileEngine engine, bool offSchedule, bool verbose, List<PalPackageManifest> packages)
    {
      this.engine = engine;
      this.offSchedule = offSchedule;
      this.verbose = verbose;
      this.packages = packages;
    }

    private IPalAgentDatabase _db
    {
      get { return engine._db; }
    }

    private IPalDeviceAdapterFactory _deviceFactory
    {
      get { return engine._deviceFactory; }
    }

    private void LogMessage(string message)
    {
      engine.LogMessage(message);
    }

    private void LogMessage(string format, params object[] args)
    {
      engine.LogMessage(format, args);
    }

    private PalComponentLogger _logger
    {
      get { return engine._logger; }
    }

    public bool Execute()
    {
      string device_id = _deviceFactory.DeviceId;

      // execute the manifests in order
      foreach (PalPackageManifest manifest in packages)
      {
        var target_ver =
          new PalPackageDbInfo(manifest.Version, manifest.Variant);

        PalPackageDbInfo installed_ver =
          _db.GetInstalledVersion(device_id, manifest.Name);
        // Versions are checked again at run time, so packages queued only to keep a chain together
        // are skipped here if they are still current.
        if (!target_ver.InstallsOver(installed_ver))
        {
          LogMessage("Package {0} is already up-to-date for device {1} ({2})",
            manifest.Name, device_id, installed_ver.ToString());
          continue;
        }

        // execute it
        LogMessage("Executing package '{0}' from '{1}'",
          manifest.Name, PalEngineUtil.GetLocationName(manifest.BaseUri));

        // Each package gets its own engine, so activation and device check state never carry over
        // between packages.
        var engine = new PalPackageEngine(
          _db, _deviceFactory, manifest, _logger.Logger);

        // Exceptions from the package engine are not caught here and leave later packages unrun.
        if (engine.Execute())
        {
          LogMessage("Successfully pushed package {0} ({1}) to device {2}",
            manifest.Name, target_ver.ToString(), device_id);
          // Only a package that ran to the end is recorded, with its target version and variant.
          _db.OnPackageWritten(device_id, manifest.Name, target_ver);
        }
        else
        {
          LogMessage("Failed to push package {0} version {1} to device {2}",
            manifest.Name, target_ver.ToString(), device_id);
          return false;
        }
      }

      return true;
    }
  }

  /// <summary>
  /// Null covers both failure and nothing to do; only the log tells them apart.
  /// </summary>
  public IPalProfileExecutor PrepareExecute(
    PalProfileManifest profileManifest, bool offSchedule, bool verbose)
  {
    PalProfileManifestEntry[] entries = profileManifest.Entries;

    if (verbose)
      LogMessage(
        "Processing profile from {0} ({1} packages)",
        PalEngineUtil.GetLocationName(profileManifest.BaseUri), entries.Length);

    List<PalPackageManifest> packages =
      LoadProfilePackages(profileManifest, offSchedule, verbose);
    if (packages == null)
      return null;
    else if (packages.Count == 0)
    {
      if (verbose)
        LogMessage("All packages from {0} are up-to-date.", PalEngineUtil.GetLocationName(profileManifest.BaseUri));
      return null;
    }
    return new Executor(this, offSchedule, verbose, packages);
  }

}

}
