using System.Xml.Serialization;

namespace WelsaLor
{
    /// <summary>
    /// Represents an XML request to the device's line display.
    /// </summary>
    [XmlRoot("lineDisplayRequest")]
    public class LineDisplayRequest : RequestBaseEx, IRequestBase<LineDisplayResponse>
    {
        protected override ResponseBase CreateResponseImpl()
        {
            return CreateResponse();
        }

        public LineDisplayResponse CreateResponse()
        {
            return InitializeResponseObject(new LineDisplayResponse());
        }

        public override RequestType RequestType { get { return RequestType.LineDisplay; } }
    }

    /// <summary>
    /// Represents an XML response to a line display request.
    /// </summary>
    [XmlRoot("lineDisplayResponse")]
    public class LineDisplayResponse : ResponseBase
    {
    }
}
