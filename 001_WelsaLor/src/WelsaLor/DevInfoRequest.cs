using MsrLib;
using System.Xml.Serialization;

namespace WelsaLor
{
    /**
     * 
     * This IS a request -- this is what is sent TO the reader.
     * 
     **/
    [XmlRoot("devInfoRequest")]
    public class DevInfoRequest : RequestBaseEx, IRequestBase<DevInfoResponse>
    {
        /// <summary>
        /// Routes the untyped factory to the typed one, so both paths build the response the same
        /// way.
        /// </summary>
        protected override ResponseBase CreateResponseImpl()
        {
            return CreateResponse();
        }

        /// <summary>
        /// Virtual so a subclass can supply a richer response body. InitializeResponseObject ties
        /// the response to this request.
        /// </summary>
        public virtual DevInfoResponse CreateResponse()
        {
            return InitializeResponseObject(new DevInfoResponse());
        }
        public override RequestType RequestType { get { return RequestType.DevInfo; } }
    }
}
