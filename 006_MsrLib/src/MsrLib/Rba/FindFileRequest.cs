/*
 * Serializable holder for a file lookup request: a file name and a hash algorithm name, stored as
 * given with no checks.
 */
using System;

namespace MsrLib.Rba {
    [Serializable]
    public sealed class FindFileRequest {
        private String _filename;
        private String _hashAlgorithm;

        public String Filename {
            get { return _filename; }
            set { _filename = value; }
        }

        public String HashAlgorithm {
            get { return _hashAlgorithm; }
            set { _hashAlgorithm = value; }
        }
    }
}
