using System.Xml.Serialization;

namespace WelsaLor
{
    /// <summary>
    /// Represents an XML request for a signature, returned in the request's sigFormat.
    /// </summary>
    [XmlRoot("sigCapRequest")]
    public class SigCapRequest : FormEntryCommon, IRequestBase<SigCapResponse>
    {
        protected override ResponseBase CreateResponseImpl()
        {
            return CreateResponse();
        }

        public SigCapResponse CreateResponse()
        {
            return InitializeResponseObject(new SigCapResponse());
        }

        public override RequestType RequestType { get { return RequestType.SigCap; } }

        /// <summary>
        /// The prompt the device shows while it takes the signature.
        /// </summary>
        public string prompt { get; set; }
    }

    /// <summary>
    /// Represents an XML response to a signature request.
    /// </summary>
    [XmlRoot("sigCapResponse")]
    public class SigCapResponse : ResponseBase
    {
        public SignatureFormatType sigFormat { get; set; }
        public bool ShouldSerializesigFormat()
        { return sigFormat != SignatureFormatType.None; }

        public string signature { get; set; }
    }
}
