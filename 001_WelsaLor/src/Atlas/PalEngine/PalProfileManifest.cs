/*
 * Holds a parsed profile: its own location and its package manifest entries in file order. Each
 * entry keeps the source file name, line number and text it was parsed from, along with the
 * resolved package manifest URI.
 */
using System;
using MiscUtil;

namespace Atlas.PalEngine
{
public class PalProfileManifest
{
  public Uri BaseUri;
  public PalProfileManifestEntry[] Entries;
}

public class PalProfileManifestEntry
{
  private string _filename;
  private int _lineNumber;
  private string _rawText;
  private string _firmwareType;
  private Uri _manifestFile;

  public string SourceFilename
  {
    get { return _filename; }
    set { _filename = value; }
  }

  public int SourceLineNumber
  {
    get { return _lineNumber; }
    set { _lineNumber = value; }
  }

  public string SourceText
  {
    get { return _rawText; }
    set { _rawText = value; }
  }

  public Uri PackageManifestLocation
  {
    get { return _manifestFile; }
    set { _manifestFile = value; }
  }
}

}
