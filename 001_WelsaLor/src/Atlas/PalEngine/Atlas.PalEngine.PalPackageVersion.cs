namespace Atlas.PalEngine
{
   /// <summary>
   /// A package version a.b.c.d, one byte each, packed into an int with a in the high byte.
   /// Versions compare unsigned, so a major version of 128 or more still sorts above lower ones.
   /// </summary>
   public struct PalPackageVersion
   {
      private readonly int _packed;

      public PalPackageVersion(int packed)
      {
         this._packed = packed;
      }

      public static bool operator >(PalPackageVersion a, PalPackageVersion b)
      {
         return (uint)a._packed > (uint)b._packed;
      }

      public static bool operator <(PalPackageVersion a, PalPackageVersion b)
      {
         return (uint)a._packed < (uint)b._packed;
      }

      public override string ToString()
      {
         return string.Format("{0}.{1}.{2}.{3}",
            (this._packed >> 24) & 0xFF, (this._packed >> 16) & 0xFF, (this._packed >> 8) & 0xFF, this._packed & 0xFF);
      }
   }
}
