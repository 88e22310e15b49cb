/*
 * Holds the location of a device package.
 */
using System;

namespace Atlas.PalEngine
{
   public class PalDevicePackageCommand
   {
      public Uri Location;
   }
}
