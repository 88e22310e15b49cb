/*
 * Exception for a failed library operation. It carries an operation result and, when built from
 * error info, a device error code and message.
 */
using System;

namespace MsrLib
{
	[Serializable]
	public class MsrFailureException : MsrException
	{
		private int _errorCode;

		private string _errorMessage;

		private MsrOperationResult _operationResult;

		public int ErrorCode
		{
			get
			{
				return _errorCode;
			}
			private set
			{
				_errorCode = value;
			}
		}

		public string ErrorMessage
		{
			get
			{
				return _errorMessage;
			}
			private set
			{
				_errorMessage = value;
			}
		}

		public MsrOperationResult OperationResult
		{
			get
			{
				return _operationResult;
			}
			private set
			{
				_operationResult = value;
			}
		}

		public MsrFailureException(string message)
			: this(message, MsrOperationResult.Unspecified)
		{
		}

		public MsrFailureException(string message, MsrOperationResult result)
			: base(message)
		{
			_operationResult = result;
		}

		/// <summary>
		/// The message joins the method name, the error code string and the error text, as in
		/// "Read: code / text". The error info's exception becomes the inner exception and the
		/// result is DeviceError. The other constructors leave ErrorCode at 0 and ErrorMessage
		/// null.
		/// </summary>
		public MsrFailureException(string method, MsrErrorInfo msrerr)
			: base(string.Format("{0}: {1} / {2}", method, msrerr.ErrorCodeString, msrerr.Message), msrerr.Exception)
		{
			ErrorCode = msrerr.ErrorCode;
			ErrorMessage = msrerr.Message;
			_operationResult = MsrOperationResult.DeviceError;
		}
	}
}
