namespace MonoLibUsb.Profile
{
    /// <summary>
    /// Added is zero, so a default value reads as Added.
    /// </summary>
    internal enum AddRemoveType : int
    {
        Added = 0,
        Removed = 1
    }
} // end namespace MonoLibUsb.Profile
