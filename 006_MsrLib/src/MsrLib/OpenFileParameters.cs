/*
 * Carries the path, FileMode and FileAccess for a file request as settable properties with no
 * validation. LocalStorageHelper.OpenFile rejects a null instance, names Path in its no-service
 * error and otherwise hands the object to the storage service.
 */
using System;
using System.IO;

namespace MsrLib
{
   [Serializable]
   public sealed class OpenFileParameters
   {
      private string _path;
      private FileMode _mode;
      private FileAccess _access;

      public string Path
      {
         get
         {
            return _path;
         }

         set
         {
            _path = value;
         }
      }

      public FileMode Mode
      {
         get
         {
            return _mode;
         }

         set
         {
            _mode = value;
         }
      }

      public FileAccess Access
      {
         get
         {
            return _access;
         }

         set
         {
            _access = value;
         }
      }
   }
}
