using System;
using WelsaLor.Utilities;

namespace OperaServiceLibrary
{
    // Convenience class for representing EMSR fields in a dictionary
    internal class EmsrDict
    {
        /// <summary>
        /// Keys are unique; Add with a key that is already there throws, going by how Dictionary
        /// behaves.
        /// </summary>
        DictionaryEx<string, string> emsrDict = new DictionaryEx<string, string>();

        // Constructor for building the dict
        internal EmsrDict(string dataBlock)
        {
            if (!String.IsNullOrEmpty(dataBlock))
            {
                // Group separator (29) splits the entries and record separator (30) splits each
                // key from its value.
                string[] strippedDataBlocks = Ascii.ToBinary(dataBlock).Split((char)29);

                foreach (string str in strippedDataBlocks)
                {
                    string[] emsrBits = str.Split((char)30);
                    // An entry with no separator, or with more than one, is dropped.
                    if (emsrBits.Length == 2)
                        emsrDict.Add(emsrBits[0], emsrBits[1]);
                }
            }
        }

        // Indexer for returning a value
        internal string this[string index]
        {
            get
            {
                // Reading a key that is not present throws rather than returning null.
                return emsrDict[index];
            }
        }
    }
}
