/*
 * Describes an XML deviceMap document: a devices list whose device elements carry laneId, address
 * and port attributes for XmlSerializer.
 */
using System;
using System.Xml.Serialization;

namespace WelsaLor
{
    [Serializable]
    public class NetworkDevice
    {
        [XmlAttribute("laneId")]
        public int LaneId;

        [XmlAttribute("address")]
        public string Address;

        [XmlAttribute("port")]
        public int Port;
    }

    [Serializable]
    [XmlRoot("deviceMap")]
    public class NetworkDeviceMap
    {
        [XmlArray("devices")]
        [XmlArrayItem("device")]
        public NetworkDevice[] Devices;
    }
}
