/*
 * Routes a raw XML message string by the name of its root element. POSRequest XML is deserialized,
 * run through the inherited RunRequest and serialized back. A SOAP envelope has its request body
 * rewrapped as a RequestMessage and follows the same path. A "Request" root throws, and anything
 * else, or XML that fails to deserialize or rewrap, yields an empty string.
 */
using WelsaLor;
using WelsaLor.Utilities;
using ZENLEVIO.SiO.Common.Database;
using System;
using System.Xml;
using Freeway.Clients;
using Freeway.Clients.SoapWebReference;

namespace OperaServiceLibrary
{
    public class XmlMessage : InputBase
    {
        internal XmlMessage(HttpRequestContext context)
            : base (context)
        {

        }

        internal string DoIt(object request)
        {
            switch (GetMessageType((string)request))
            {
                case "Request":
                    throw new Exception("Opera Requests not supported");
                case "POSRequest":
                    return RunRequest<POSRequest, POSResponse>((string)request);
                case "soap:Envelope":
                    return RunSoapRequest((string)request);
                default:
                    return "";
            }
        }

        /// <summary>
        /// TryDeserialize returning null, for example on XML that does not match the type, makes
        /// the method return "" instead of running the request.
        /// </summary>
        private string RunRequest<req, rsp>(string request)
        {
            object preq = Serialize.TryDeserialize<req>(request, false);

            if (preq == null)
                return "";

            object prsp = RunRequest(preq);

            return Serialize.SerializeToXml(prsp, false);
        }

        /// <summary>
        /// Takes the text between the request tags, wraps it in a RequestMessage root and gives
        /// every child element a fixed xmlns. It then rebuilds the root around the result; any
        /// parsing error returns "".
        /// </summary>
        private string RunSoapRequest(string request)
        {
            try
            {
                // Strip out <request>
                request = "<?xml version=\"1.0\"?><RequestMessage xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">" +
                    StringEx.SubstringBetween(request, "<request>", "</request>", false) + "</RequestMessage>";

                // Set the xmlns
                XmlDocumentEx doc = new XmlDocumentEx(request, true);
                // Each child is cast to XmlElement; a non-element child throws, and the catch
                // turns that into "".
                foreach (XmlElement element in doc.DocumentElement.ChildNodes)
                    element.SetAttribute("xmlns", "http://freeway.pellaren.com/");

                request = "<?xml version=\"1.0\"?><RequestMessage xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">" +
                    doc.DocumentElement.InnerXml + "</RequestMessage>";
            }
            catch
            {
                return "";
            }

            return RunRequest<RequestMessage, ReplyMessage>(request);
        }

        /// <summary>
        /// Returns the first tag name, skipping one leading declaration, so "&lt;?xml
        /// version=\"1.0\"?&gt;&lt;POSRequest a=\"1\"&gt;" gives "POSRequest". It returns null when
        /// there is no tag or no closing '&gt;'.
        /// </summary>
        private string GetMessageType(string message)
        {
            int index = message.IndexOf('<');
            if (index < 0)
                return null;

            if (message[index + 1] == '?')
                index = message.IndexOf('<', index + 1);
            if (index < 0)
                return null;

            int index2 = message.IndexOf('>', index + 1);
            if (index2 < 0)
                return null;

            message = message.Substring(index + 1, index2 - index - 1);
            index2 = message.IndexOf(' ');
            if (index2 < 0)
                return message;
            return message.Substring(0, index2);
        }
    }
}
