/*
 * Decides whether a device is handled by the CPX driver and which Telium stream type wraps it. The
 * inherited GetFactoryMethod calls GetStreamFactory first; only when that returns a constructor
 * does CreateMsrDeviceObject build a CpxMsrDevice over the new stream.
 */
namespace ObviRia
{
  using System.Collections.Generic;
  using System.Linq;

  using MsrLib;

  using HidDevice= MsrLib.IHidDevice;
  using HidDeviceInfo= MsrLib.IHidDeviceInfo;
  using SocketDevice= MsrLib.SocketDevice;
  using LibUsbDeviceWrapper= MsrLib.LibUsbDeviceWrapper;

  internal sealed class CpxMsrDeviceFactory
                      : TeliumMsrDeviceFactory, IMsrDeviceFactory
  {
    private readonly MsrLibKernelImpl _kernel;
    private static readonly int[] cpx_vidpid;

    public CpxMsrDeviceFactory(MsrLibKernelImpl kernel)
    {
      _kernel= kernel;
    }

    static CpxMsrDeviceFactory()
    {
      cpx_vidpid = new List<int>(GetVidPids()).ToArray();
    }

    private static int VidPid(int vid, int pid)
    {
      // Packs the vendor ID into the high 16 bits: VidPid(0x079B, 0x0028) gives 0x079B0028.
      return (vid << 16) | pid;
    }

    private static IEnumerable<int> GetVidPids()
    {
      yield return VidPid(0x079B, 0x0028);
    }

    protected override bool IsUsbDeviceSupported(int vid, int pid)
    {
      if (vid == 0x079B &&
          pid == 0x0028) {
        // When the `usb079B0028_is_rba` setting is true, this USB ID is reported as unsupported
        // here even though it otherwise matches.
        if (Treat079B0028AsRba(_kernel)) {
          return false;
        }

        return true;
      }

      return false;
    }

    protected override StreamFactory GetStreamFactory(MsrDeviceCreateParams cp)
    {
      MsrDeviceProperties props = cp.DeviceProperties;

      var driver = props.Driver;
      // An explicit driver property takes priority over USB ID matching; any driver name other
      // than "cpx" is rejected without looking at the IDs.
      if (driver != null) {
        if (driver != "cpx") {
          return null;
        }
      } else {
        if (!IsUsbDeviceSupported(cp)) {
          return null;
        }
      }

      // The type checks run in order and the first match wins, so a device object that implements
      // more than one of these types gets the earliest matching stream constructor.
      object device = cp.Device;

      if (device is SocketDevice) {
        return CreateStreamFromSocketDevice;
      }

      if (device is IGenericStreamDevice) {
        return CreateStreamFromGenericStreamDevice;
      }

      if (device is HidDevice) {
        return CreateStreamFromHidDevice;
      }

      if (device is HidDeviceInfo) {
        return CreateStreamFromHidDeviceInfo;
      }

      if (device is LibUsbDeviceWrapper) {
        return CreateStreamFromLibUsb;
      }

      return null;
    }

    private bool Treat079B0028AsRba()
    {
      return Treat079B0028AsRba(_kernel);
    }

    internal static bool Treat079B0028AsRba(MsrLibKernelImpl kernel)
    {
      // When the setting is absent, the default of false leaves the device treated as CPX.
      return MsrLibConfig.GetBoolSetting(kernel, "usb079B0028_is_rba", false);
    }

    protected override IMsrDeviceDriver CreateMsrDeviceObject(TeliumStreamBase stream,
                                                              MsrDeviceCreateParams cp)
    {
      return new CpxMsrDevice(stream, cp);
    }
  }
}
