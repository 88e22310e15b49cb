/*
 * Base for manifest commands. It records where each command came from in the manifest and optional
 * filters by driver, firmware type and version range. Each IsValidFor check passes when its filter
 * is unset.
 */
using System;

namespace Atlas.PalEngine
{
   public abstract class CommandBase
   {
      private string _filename;
      private int _lineNumber;
      private string _rawText;

      private string _firmwareType;
      private string _minVer;
      private string _maxVer;
      private string _driver;
      private CommandActivationMethod _activationMethod;
      public abstract CommandClass CommandClass { get; }

      public string ManifestFilename
      {
         get { return this._filename; }
         set { this._filename = value; }
      }

      public int ManifestLineNumber
      {
         get { return this._lineNumber; }
         set { this._lineNumber = value; }
      }

      public string ManifestText
      {
         get { return this._rawText; }
         set { this._rawText = value; }
      }

      public string GetManifestLocation()
      {
         string f = this.ManifestFilename ?? "unknown-file";
         return f + ":" + this.ManifestLineNumber.ToString();
      }

      public string FirmwareType
      {
         get { return this._firmwareType; }
         set { this._firmwareType = value; }
      }

      public string MinVer
      {
         get { return this._minVer; }
         set { this._minVer = value; }
      }
      
      public string MaxVer
      {
         get { return this._maxVer; }
         set { this._maxVer = value; }
      }

      public string Driver
      {
         get { return this._driver; }
         set { this._driver = value; }
      }
      public CommandActivationMethod ActivationMethod
      {
         get { return this._activationMethod; }
         set { this._activationMethod = value; }
      }

      public bool IsValidForDriver(string driver)
      {
         if (this.Driver == null)
            return true;
         if (this.Driver == driver)
            return true;
         return false;
      }

      public bool IsValidForFirmwareType(string deviceFirmwareType)
      {
         if (this.FirmwareType == null)
            return true;
         if (this.FirmwareType == deviceFirmwareType)
            return true;
         return false;
      }

      /// <summary>
      /// Bounds are inclusive and compared as ordinal, case-insensitive strings, not numbers:
      /// "10.0" sorts before "9.0". A null device version sorts before any bound, so it fails a
      /// MinVer check.
      /// </summary>
      public bool IsValidForFirmwareVersion(string deviceFirmwareVersion)
      {
         if (this.MinVer != null)
         {
            if (StringComparer.OrdinalIgnoreCase.Compare(deviceFirmwareVersion, this.MinVer) < 0)
               return false;
         }

         if (this.MaxVer != null)
         {
            if (StringComparer.OrdinalIgnoreCase.Compare(deviceFirmwareVersion, this.MaxVer) > 0)
               return false;
         }

         return true;
      }
   }
}
