/*
 * Carries device attributes in a devInfoResponse body, each one converted from an
 * MsrDeviceAttribute into a class, a key and a text value.
 */
using MsrLib;
using System.Xml.Serialization;

namespace WelsaLor
{
    public class DevInfoAttribute
    {
        public string detailClass { get; set; }
        public string key { get; set; }
        public string value { get; set; }

        public static DevInfoAttribute Convert(MsrDeviceAttribute attr)
        {
            if (attr == null) return null;
            DevInfoAttribute res = new DevInfoAttribute();
            // The four known classes get short names; any other value falls back to its enum name
            // in lower case.
            switch (attr.Class)
            {
                case MsrDeviceAttributeClass.Configuration: res.detailClass = "config"; break;
                case MsrDeviceAttributeClass.Device: res.detailClass = "device"; break;
                case MsrDeviceAttributeClass.Diagnostic: res.detailClass = "diag"; break;
                case MsrDeviceAttributeClass.Status: res.detailClass = "status"; break;
                default: res.detailClass = attr.Class.ToString().ToLowerInvariant(); break;
            }
            res.key = attr.Key;
            res.value = attr.TextValue;
            return res;
        }
    }

    /**
     * 
     * This is NOT a response -- this is the body of a response.
     * 
     **/
    [XmlRoot("devInfoResponse")]
    public class DevInfoResponse : ResponseBase
    {
        /// <summary>
        /// Serialized as an attributes element wrapping one attribute element per entry.
        /// </summary>
        [XmlArray("attributes"), XmlArrayItem("attribute")]
        public DevInfoAttribute[] attributes { get; set; }
    }
}
