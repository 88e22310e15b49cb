namespace OperaServiceLibrary
{
    /// <summary>
    /// Helps to simplify Parser.
    /// It classifies head of request.
    /// </summary>
    internal class IslSelector
    {
        internal string name;
        /// <summary>
        /// For V2P1 this field holds at least the V2P3 fields.
        /// </summary>
        internal string[] fields;       //for V2P1 this field contains at least v2p3
        internal string[] fields1;      //V2P3 field which doesn't exist in v2p1
        internal string className;
        internal ParseMessage parse;
        internal bool UseXMLDeserialization = true;
    }
}
