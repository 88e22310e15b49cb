namespace ObviRia
{
    /// <summary>
    /// Renumbering would break the match with the binary_mac values.
    /// </summary>
    internal enum SessionKeyType
    {
        // same as binary_mac values
        PinKey = 0,
        MacKey = 1, // Also known as track key
        FieldKey = 2
    }
}
