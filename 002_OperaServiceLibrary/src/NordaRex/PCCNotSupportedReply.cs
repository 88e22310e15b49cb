/*
 * Replies to a PCC request with a refusal, whose text defaults to "NOT SUPPORTED". Apart from
 * Message, every response property returns a fixed false, zero, null or empty value and ignores
 * its setter. BuildRawMessage emits a two-field reply, or a three-field reply that includes the
 * request's reference number in multi-thread mode, through the request's CreateReply.
 */
namespace OperaServiceLibrary.NordaRex
{
    public class PCCNotSupportedReply : IPosResponse
    {
        private PCCRequestBase _request;
        private string _message;

        /// <summary>
        /// Chains to the two-argument constructor with the default refusal text.
        /// </summary>
        public PCCNotSupportedReply(PCCRequestBase request)
            : this(request, "NOT SUPPORTED")
        {
        }

        public int MaxMessageLength { get { return int.MaxValue; } }

        public PCCNotSupportedReply(PCCRequestBase request, string message)
        {
            _message = message;
            _request = request;
        }

        #region IPosResponse Members
        public string Message
        {
            get
            {
                return _message;
            }
            set
            {
                _message = value;
            }
        }

        /// <summary>
        /// Like the other fixed properties below, the setter discards the assigned value, so the
        /// getter's constant always holds.
        /// </summary>
        public bool IsAcknowledgement
        {
            get
            {
                return false;
            }
            set { }
        }

        public bool Approved
        {
            get
            {
                return false;
            }
            set {}
        }

        public bool IsOffline
        {
            get
            {
                return false;
            }
            set { }
        }

        public bool QualifiesForDiscount
        {
            get
            {
                return false;
            }
            set { }
        }

        public bool PartialApproval
        {
            get
            {
                return false;
            }
            set { }
        }

        public decimal ApprovedAmount
        {
            get
            {
                return 0.00m;
            }
            set { }
        }

        public decimal? AccountBalance
        {
            get
            {
                return null;
            }
            set { }
        }

        public int SessionId
        {
            get
            {
                return 0;
            }
            set { }
        }

        public string ApprovalCode
        {
            get
            {
                return null;
            }
            set { }
        }

        public string[] SelectionFields
        {
            get
            {
                // Each read returns a new empty array, never null.
                return new string[0];
            }
            set { }
        }

        /// <summary>
        /// The reply shape depends on the request's mode: "216", reference number, message in
        /// multi-thread mode; otherwise "206", message.
        /// </summary>
        public IMessage BuildRawMessage()
        {
            string[] fields;
            if (_request.MultiThreadMode)
            {
                fields = new string[] { "216", _request.ReferenceNumber, _message };
            }
            else
            {
                fields = new string[] { "206", _message };
            }

            return _request.RawMessage.CreateReply(fields);
        }

        public PosMessageType MessageType { get { return PosMessageType.OutletCharge; } }
        #endregion
    }
}
