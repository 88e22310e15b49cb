/*
 * Device-change event codes and device types whose values match the Windows WM_DEVICECHANGE event
 * and device-type constants, plus the interface a notifier exposes: an Enabled switch and an event
 * raised for each notification.
 */
using System;

namespace LibUsbDotNet.DeviceNotify {
  internal enum EventType {
    DeviceArrival = 0x8000,
    DeviceQueryRemove = 0x8001,
    DeviceQueryRemoveFailed = 0x8002,
    DeviceRemovePending = 0x8003,
    DeviceRemoveComplete = 0x8004,
    DeviceTypeSpecific = 0x8005,
    CustomEvent = 0x8006,
  }

  internal enum DeviceType {
    Oem = 0x00000000,
    DevNode = 0x00000001,
    Volume = 0x00000002,
    Port = 0x00000003,
    Net = 0x00000004,

    DeviceInterface = 0x00000005,
    Handle = 0x00000006,
  }

  /// <summary>
  /// Notifications are delivered through OnDeviceNotify, and Enabled turns delivery on or off.
  /// </summary>
  internal interface IDeviceNotifier {
    bool Enabled { get; set; }

    event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify;
  }
}
