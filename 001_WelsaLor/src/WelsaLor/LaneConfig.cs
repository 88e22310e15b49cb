using System;
using System.Xml.Serialization;
using WelsaLor.Util;


namespace WelsaLor
{
    /// <summary>
    /// Serialized as XML attributes, one element per lane.
    /// </summary>
    [Serializable]
    public class LaneConfig
    {
        private int _laneid;
        private string _deviceserialnumber;
        private string _ipaddress;
        private int _port;
        private string _deviceType;

        private string _macAddress;

        [XmlAttribute("id")]
        public int LaneId
  {
      get{ return _laneid;}
      set{ _laneid = value;}
  }

  [XmlAttribute("type")]
  public LaneEnumeratorType EnumeratorType { get; set; }

  [XmlAttribute("serialNumber")]
  public string SerialNumber
  {
      get { return _deviceserialnumber; }
      set { _deviceserialnumber = value; }
  }

  [XmlAttribute("ipAddress")]
  public string IPAddress
  {
      get { return _ipaddress; }
      set { _ipaddress = value; }
  }

  [XmlAttribute("port")]
  public int Port
  {
      get { return _port; }
      set { _port = value; }
  }

        [XmlAttribute("deviceType")]
  public string DeviceType
  {
      get { return _deviceType; }
      set { _deviceType = value; }
  }

  [XmlAttribute("macAddress")]
  public string MacAddress
  {
      get { return _macAddress; }
      set { _macAddress = value; }
  }

  /// <summary>
  /// If the LaneConfig didn't resolve the type (typically because none was configured)
  /// use this method to resolve the type based on what was configured.
  /// </summary>
  public LaneEnumeratorType ResolveEnumeratorType()
  {
      // Resolves only when unspecified. IPAddress wins over MacAddress, and only null counts as
      // absent. The result is stored, so later calls return it even if the addresses change.
      if (EnumeratorType == LaneEnumeratorType.unspecified)
      {
          if (IPAddress != null)
          {
              EnumeratorType = LaneEnumeratorType.tcp;
          }
          else if (MacAddress != null)
          {
              EnumeratorType = LaneEnumeratorType.bt;
          }
          else
          {
              EnumeratorType = LaneEnumeratorType.none;
          }
      }
      return EnumeratorType;
  }

    }
}
