namespace WelsaLor
{
    /// <summary>
    /// A transport request whose response message is the provided error data.
    /// </summary>
    public class ErrorRequest : RequestBase, ITransportRequest
    {
        private ErrorResponse _errorData;

        public ErrorRequest(ErrorResponse errData)
        {
            ErrorData = errData;
        }

        public override RequestType RequestType
        {
            get { return RequestType.Transport; }
        }

        public ErrorResponse ErrorData
        {
            get { return _errorData; }
            set { _errorData = value; }
        }

        /// <summary>
        /// The transport reply for this request is the stored error data, which may be null if
        /// constructed with null.
        /// </summary>
        public MessageBase GetResponseMessage()
        {
            return ErrorData;
        }
    }
}
