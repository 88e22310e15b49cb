/*
 * Holds a certificate and its id, mapped to the XML element certificateGetResponse.
 */
using MsrLib;
using System.Xml.Serialization;

namespace WelsaLor
{
    [XmlRoot("certificateGetResponse")]
    public class CertificateGetResponse
    {
        public string certificate;
        public string certificateId;
    }
}
