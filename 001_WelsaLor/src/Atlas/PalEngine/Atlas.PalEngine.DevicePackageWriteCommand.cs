/*
 * Command of class DevicePackageWrite that names where the package to write is located.
 */
using System;

namespace Atlas.PalEngine
{
   public class DevicePackageWriteCommand : CommandBase
   {
      Uri _fileSource;

      public override CommandClass CommandClass
      {
         get { return CommandClass.DevicePackageWrite; }
      }

      public Uri PackageLocation
      {
         get { return this._fileSource; }
         set { this._fileSource = value; }
      }
   }
}
