/*
 * Describes a port named in a device notification by its name and string form.
 */
namespace LibUsbDotNet.DeviceNotify.Info {
  internal interface IPortNotifyInfo {
    string Name { get; }
    string ToString();
  }
}
