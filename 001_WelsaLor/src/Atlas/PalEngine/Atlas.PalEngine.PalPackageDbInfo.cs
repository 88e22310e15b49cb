/*
 * Package version plus variant; a null variant is stored as an empty string.
 */
namespace Atlas.PalEngine
{
   public class PalPackageDbInfo
   {
      public readonly PalPackageVersion Version;
      public readonly string Variant;

      public PalPackageDbInfo(PalPackageVersion version, string variant)
      {
         this.Version = version;
         this.Variant = variant ?? "";
      }

      public override string ToString()
      {
         return "version=" + this.Version.ToString() + ", variant=" + this.Variant;
      }

      /// <summary>
      /// A different variant installs regardless of version; with the same variant only a strictly
      /// greater version installs over the installed one.
      /// </summary>
      public bool InstallsOver(PalPackageDbInfo installed_version)
      {
         if (this.Variant != null && this.Variant != installed_version.Variant)
            return true;
         else if (this.Version > installed_version.Version)
            return true;
         else
            return false;
      }
   }
}
