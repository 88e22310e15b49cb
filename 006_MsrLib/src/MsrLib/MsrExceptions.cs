/*
 * Exception types for the MSR library. MsrException carries a message and an optional inner
 * exception. MsrDeviceDisconnectedException derives from it and supplies a default message for a
 * removed device. Both are serializable.
 */
using System;

namespace MsrLib {
    [Serializable]
    public class MsrException : Exception {
        public MsrException(string message)
                : base(message) {
        }

        public MsrException(string message, Exception inner)
                : base(message, inner) {
        }
    } //- MsrException

    [Serializable]
    public class MsrDeviceDisconnectedException : MsrException {
        public MsrDeviceDisconnectedException()
                : this("The MSR device has been removed or disconnected.") {
        }

        public MsrDeviceDisconnectedException(string message)
                : base(message) {
        }
    }
} //- MsrLib
