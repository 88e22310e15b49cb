/*
 * Ways a Linux device notifier can detect changes: none, polling the device list, or watching the
 * dev directory.
 */
namespace LibUsbDotNet.DeviceNotify.Linux {
  internal enum LinuxDeviceNotifierMode {
    None = 0,
    PollDeviceList,
    MonitorDevDirectory
  }
}
