namespace SimpleMsrLib
{
    /// <summary>
    /// One field id and its value bytes for IDTechSecureMag.SetFields, which writes them as
    /// field id, length byte, value.
    /// </summary>
    internal class IDTechSetting
    {
        public readonly IDTechFields Field;
        private readonly byte[] _value;

        public IDTechSetting(IDTechFields field, byte[] value)
        {
            Field = field;
            _value = value;
        }

        public int GetByteCount()
        {
            return _value.Length;
        }

        /// <summary>
        /// Returns the number of bytes copied.
        /// </summary>
        public int CopyTo(byte[] buffer, int offset)
        {
            _value.CopyTo(buffer, offset);
            return _value.Length;
        }
    }
}
