using System;

namespace MsrLib {
	[Serializable]
	public sealed class MsrErrorInfo {
		/// <summary>
		/// No MSR device found.
		/// <para>No MSR device was found or none previously found
		/// has been successfully identified to work with this library.
		/// This does not include known devices that have been denied
		/// in the hopes that another will be identified.
		/// </para>
		/// </summary>
		public static readonly MsrErrorInfo MsrDeviceNotAttached = new MsrErrorInfo(MsrErrors.MsrDeviceNotAttached, "No MSR device attached", null);
		/// <summary>
		/// Numeric code of this error.
		/// </summary>
		private readonly int _errorCode;
		/// <summary>
		/// Contains additional (optional) information about this error.
		/// </summary>
		private readonly string _message;
		/// <summary>
		/// Additional expression of an exception produced as a result of
		/// other error conditions.
		/// </summary>
		private readonly Exception _exception;

		/// <summary>
		/// Create an error info instance.
		/// </summary>
		/// <param name="errorCode">Numeric code of the error</param>
		/// <param name="message">Detailed message describing the nature of the error</param>
		/// <param name="ex">Exception describing the nature of the error, if any</param>
        public MsrErrorInfo(int errorCode, string message, Exception ex) {
			_errorCode = errorCode;
			// Empty messages are stored as null, so Message is either null or non-empty.
			if (!String.IsNullOrEmpty(message)) {
				_message = message;
			}
			_exception = ex;
		}

		/// <summary>
		/// Error match (numeric ordinal)
		/// </summary>
		public int ErrorCode {
			get {
				return _errorCode;
			}
		}

		/// <summary>
		/// Error code as text; codes outside the 16-bit range are shown in hexadecimal.
		/// </summary>
		public string ErrorCodeString {
			get {
				// Codes from -32768 to 65535 print in decimal, e.g. 1167 gives "1167"; others use
				// eight hex digits, e.g. -65536 gives "0xffff0000".
				if (_errorCode < short.MinValue || _errorCode > ushort.MaxValue) {
					return string.Format("0x{0:x8}", _errorCode);
				}
				return _errorCode.ToString();
			}
		}

		/// <summary>
		/// Error message
		/// </summary>
		public string Message {
			get {
				return _message;
			}
		}

		/// <summary>
		/// Exception (if available) that resulted in this error
		/// </summary>
		public Exception Exception {
			get {
				return _exception;
			}
		}
	}
}
