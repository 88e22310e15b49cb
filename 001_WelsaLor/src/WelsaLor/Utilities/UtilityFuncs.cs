namespace WelsaLor.Utilities
{
  public static class UtilityFuncs
  {
    /// <summary>
    /// ISO issuer identification numbers that start Givex gift card numbers.
    /// </summary>
    public static readonly string[] GivexIsoIin = { "603628" };
  }
}
