/*
 * Describes a USB device named in a notification: symbolic name, class GUID, vendor and product
 * ids and serial number. Open reports success as a bool.
 */
using System;

using LibUsbDotNet.Main;

namespace LibUsbDotNet.DeviceNotify.Info {
  internal interface IUsbDeviceNotifyInfo {
    LibUsbDotNet.Main.UsbSymbolicName SymbolicName { get; }
    string Name { get; }
    System.Guid ClassGuid { get; }
    int IdVendor { get; }
    int IdProduct { get; }
    string SerialNumber { get; }
    string ToString();
    bool Open(out UsbDevice usbDevice);
  }
}
