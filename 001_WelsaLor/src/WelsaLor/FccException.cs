using System;
using System.Text;

namespace WelsaLor
{
    /// <summary>
    /// Exception class to encapsulate the non-100 decision codes returned by Freeway.
    /// The properties of this exception correspond to the properties of the FCC WCF response object.
    /// </summary>
    public class FccException : Exception
    {
        /// <summary>
        /// The three parts are kept separately so callers can check the codes without parsing the
        /// message.
        /// </summary>
        private readonly string _decisionCode;
        private readonly string _errorCode;
        private readonly string _responseMessage;

        /// <summary>
        /// The decision code returned by Freeway.
        /// </summary>
        public string DecisionCode
        {
            get { return _decisionCode; }
        }

        /// <summary>
        /// The error code returned by Freeway.
        /// </summary>
        public string ErrorCode
        {
            get { return _errorCode; }
        }

        /// <summary>
        /// The error message (if any) associated with the decision code.
        /// </summary>
        public string ResponseMessage
        {
            get { return _responseMessage; }
        }

        /// <summary>
        /// Creates a new instance of the <see cref="FccException"/> class with the given decision code, error code and error message.
        /// </summary>
        /// <remarks>
        /// Note that the message returned by this exception will be a concatenation of the decision code, error code and error message.
        /// </remarks>
        /// <param name="decisionCode">The decision code returned by Freeway.</param>
        /// <param name="errorCode">The error code returned by Freeway.</param>
        /// <param name="responseMessage">An error message (if any) associated with the decision code.</param>
        public FccException(string decisionCode, string errorCode, string responseMessage)
            : base(BuildErrorMessage(decisionCode, errorCode, responseMessage))
        {
            _decisionCode = decisionCode;
            _errorCode = errorCode;
            _responseMessage = responseMessage;
        }

        private static string BuildErrorMessage(string decisionCode, string errorCode, string responseMessage)
        {
            var errorMessage = new StringBuilder();
            // The two codes are joined with no separator, and the response message is added after
            // a space only if it is not empty. For example, "2" and "03" with "Declined" give "203
            // Declined".
            errorMessage.Append(decisionCode).Append(errorCode);
            if (!string.IsNullOrEmpty(responseMessage))
                errorMessage.Append(' ').Append(responseMessage);
            return errorMessage.ToString();
        }
    }
}
