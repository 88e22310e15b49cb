/*
 * Serializable holder for the answer to a file lookup: a one-character result code, a file size
 * and a hash value string, all stored as given without validation.
 */
using System;

namespace MsrLib.Rba {
    [Serializable]
    public sealed class FindFileResult {
        private Char _result;
        private Int64 _fileSize;
        private String _hashValue;

        public Char Result {
            get { return _result; }
            set { _result = value; }
        }

        public Int64 FileSize {
            get { return _fileSize; }
            set { _fileSize = value; }
        }

        public String HashValue {
            get { return _hashValue; }
            set { _hashValue = value; }
        }
    }
}
