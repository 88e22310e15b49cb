using MsrLib;
using MsrLib.Logging;
using MsrLib.Magtek;

namespace SimpleMsrLib {
  /// <summary>
  /// Selects the "simple" driver for a HID card reader that HidCardReader accepts (ID TECH or
  /// MagTek), either with no driver named or with "simple" named.
  /// </summary>
  internal class SimpleMsrDeviceFactory : IMsrDeviceFactory {
    public MsrDeviceFactoryMethod GetFactoryMethod(MsrDeviceCreateParams cp, IMsrLogger logger) {
      string driver = cp.DeviceProperties.Driver;
      if (driver != null && driver != "simple") return null;
      var hid = cp.Device as IHidDeviceCommon;
      if (hid == null || !(hid is IHidDevice || hid is IHidDeviceInfo)) return null;
      if (!HidCardReader.IsAcceptableCardReader(hid)) return null;
      // The device is opened only when the returned method runs.
      return delegate(MsrDeviceCreateParams createParams) {
        IHidDevice dev = createParams.Device as IHidDevice ?? ((IHidDeviceInfo)createParams.Device).Open();
        return new SimpleMsrDevice(OpenReader(dev), createParams);
      };
    }

    static HidCardReader OpenReader(IHidDevice dev) {
      if (IDTechSecureMag.IsHidModeReader(dev))
        return IDTechSecureMag.OpenReader(dev, true, null);
      return MagtekReader.Create(dev, null);
    }
  }
}
