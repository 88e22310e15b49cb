using System;
using System.Globalization;
using System.Xml;

namespace WelsaLor.Utilities
{
    public static class ConvertEx
    {
        /// <summary>
        /// The number held by an attribute or element; 0 when the node is absent.
        /// </summary>
        public static long XmlNodeToInt64(XmlNode node)
        {
            return node == null ? 0 : Convert.ToInt64(node.InnerText, CultureInfo.InvariantCulture);
        }

        public static double XmlNodeToDouble64(XmlNode node)
        {
            return node == null ? 0 : Convert.ToDouble(node.InnerText, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A Void of an approved name-value reply that could not be sent back, so the POS (which
        /// never saw the approval) is not charged; null when there is nothing to void.
        /// </summary>
        public static object ConvertPosResponceToVoidPostRequest(object reply, object request)
        {
            POSResponse rsp = reply as POSResponse;
            POSRequest req = request as POSRequest;
            if (rsp == null || req == null || rsp.Decision != "A" || string.IsNullOrEmpty(rsp.RequestId))
                return null;
            return new POSRequest
            {
                RequestType = POSRequestType.Void,
                RequestId = rsp.RequestId,
                StoreId = req.StoreId,
                TerminalId = req.TerminalId,
                RegisterNumber = req.RegisterNumber,
                ClientEnvironment = req.ClientEnvironment,
                MerchantReferenceCode = req.MerchantReferenceCode
            };
        }

        /// <summary>
        /// The same for an XML request and its HTTP reply (headers, then the POSResponse XML): the
        /// Void comes back as XML.
        /// </summary>
        public static object ConvertHttpPosResponceToVoidPostRequest(object reply, object request)
        {
            string xml = reply as string;
            int idx = xml == null ? -1 : xml.IndexOf("<POSResponse");
            if (idx < 0 || !(request is string))
                return null;
            object voidReq = ConvertPosResponceToVoidPostRequest(
                Serialize.Deserialize<POSResponse>(xml.Substring(idx), false),
                Serialize.Deserialize<POSRequest>((string)request, false));
            return voidReq == null ? null : Serialize.SerializeToXml(voidReq);
        }

        /// <summary>
        /// An ISL reply carries no request id to void by, so no Void is built for Simphony.
        /// </summary>
        public static string ConvertMicrosMessageToVoid(object reply, object request)
        {
            return null;
        }

        /// <summary>
        /// The POS reply a result object holds; null when it is none.
        /// </summary>
        public static POSResponse ConvertToPosResponse(object response)
        {
            return response as POSResponse;
        }
    }
}
