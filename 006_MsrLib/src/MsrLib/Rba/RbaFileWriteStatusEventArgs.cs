/*
 * Cancelable progress data for a file write, carrying the bytes written so far and the total.
 * Handlers can set Cancel, and only this assembly or subclasses can change the counts.
 */
using System;
using System.ComponentModel;

namespace MsrLib.Rba {
    [Serializable]
    public class RbaFileWriteStatusEventArgs : CancelEventArgs {
        private int _bytesWritten;
        private int _bytesTotal;

        public int BytesWritten {
            get { return _bytesWritten; }
            protected internal set { _bytesWritten = value; }
        }

        public int BytesTotal {
            get { return _bytesTotal; }
            protected internal set { _bytesTotal = value; }
        }

        public RbaFileWriteStatusEventArgs(int bytesWritten, int bytesTotal) {
            _bytesWritten = bytesWritten;
            _bytesTotal = bytesTotal;
        }
    }
}
