using System.Collections;
using System.Collections.Generic;

namespace MsrLib.Fpe {
    /// <summary>
    /// Interface with FPE-related methods that all readers must implement
    /// </summary>
    public interface IFpePackingListWriter {
        /// <summary>
        /// Creates a write request to FileWriter.  The write request is a
        /// IDictionary that must include the two elements:
        /// Request.File.Name, which is the filename of the file to write; and
        /// Request.File.Content, which is the content of the file.
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        IDictionary CreateFileWriteRequest(string filename);
    }

    /// <summary>
    /// Receives the data as an ordered list of name and SecretString pairs, so a name may appear
    /// more than once; returns the encoded string.
    /// </summary>
    public delegate string SfeEncodeCallback(IList<KeyValuePair<string, SecretString>> sfeData);
}
