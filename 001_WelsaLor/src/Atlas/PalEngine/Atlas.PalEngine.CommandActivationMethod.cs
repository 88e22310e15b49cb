namespace Atlas.PalEngine
{
   /// <summary>
   /// What a command needs before it takes effect. Ordered from least to most: the engine keeps
   /// the highest one that its commands require.
   /// </summary>
   public enum CommandActivationMethod
   {
      None = 0,
      CycleOffline = 1,
      Reboot = 2,
   }
}
