/*
 * FileWrite command describing one file to place on a device. It holds the file's source location
 * and its local name. It also says whether the file needs unpacking, whether it is firmware and
 * which version it brings. Its text form is "file".
 */
using System;

namespace Atlas.PalEngine
{
   public class FileWriteCommand : CommandBase
   {
      private bool _unpack;
      private Uri _fileSource;
      private string _localName;
      private string _newVersion;
      private bool _isFirmware;

      public override CommandClass CommandClass
      {
         get { return CommandClass.FileWrite; }
      }

      public string NewVersion
      {
         get { return this._newVersion; }
         set { this._newVersion = value; }
      }

      public bool IsFirmware
      {
         get { return this._isFirmware; }
         set { this._isFirmware = value; }
      }

      public bool UnpackRequired
      {
         get { return this._unpack; }
         set { this._unpack = value; }
      }

      public Uri FileLocation
      {
         get { return this._fileSource; }
         set { this._fileSource = value; }
      }

      public string LocalName
      {
         get { return this._localName; }
         set { this._localName = value; }
      }

      public override string ToString()
      {
         return "file";
      }
   }
}
