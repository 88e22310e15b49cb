/*
 * Byte codes for USB descriptor types and USB class codes, as they appear in the type and class
 * fields of standard descriptors.
 */
using System;
using LibUsbDotNet.Descriptors;
namespace LibUsbDotNet.Descriptors {
  [Flags]
  internal enum DescriptorType : byte {
    Device = 0x01,
    Configuration = 0x02,
    String = 0x03,
    Interface = 0x04,
    Endpoint = 0x05,

    // v2 only
    DeviceQualifier = 0x06,
    OtherSpeedConfiguration = 0x07,
    InterfacePower = 0x08,
    OTG = 0x09,
    Debug = 0x0A,
    InterfaceAssociation = 0x0B,

    // class-specific
    Hid = 0x21,
    HidReport = 0x22,
    Physical = 0x23,
    Hub = 0x29
  }

  /// <summary>
  /// USB class code
  /// </summary>
  [Flags]
  internal enum ClassCodeType : byte {
    /// <summary>
    /// Class 0x00 in a device descriptor means the class is given in each interface descriptor
    /// instead.
    /// </summary>
    PerInterface = 0x00,
    Audio = 0x01,
    Comm = 0x02,
    Hid = 0x03,
    Printer = 0x07,
    Ptp = 0x06,
    MassStorage = 0x08,
    Hub = 0x09,
    Data = 0x0A,
    VendorSpec = 0xFF
  }
}
