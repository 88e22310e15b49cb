using System;


namespace Synolix.Codec.Cobol

{
    /// <summary>
    /// Defines a logical field that is constrained to a fixed width, as is common in
    /// COBOL message formats.
    /// </summary>

    [Serializable]
    public sealed class CobolField
    {
        /// <summary>
        /// Both fields are readonly and set only in the constructor, so a field never changes after
        /// it is built.
        /// </summary>
        readonly string _name;
        readonly int _length;

        public string Name
        {
            get { return _name; }
        }

        public int Length
        {
            get { return _length; }
        }

        public CobolField(string name, int length)
        {
            if (name == null) throw new ArgumentNullException("name");
            // Zero is accepted, so a field may have no width; only negative lengths are rejected.
            if (length < 0) throw new ArgumentOutOfRangeException("length", length, "length may not be negative");

            _name = name;
            _length = length;
        }
    }
}
