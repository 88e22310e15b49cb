/*
 * A base class for device factories that talk through a Telium stream. A subclass chooses a stream
 * constructor from the create parameters, or returns null to decline the device. GetFactoryMethod
 * delays both opening the stream and building the driver until the returned method is invoked.
 * GetStream opens only the stream. The static constructors each wrap one transport type; each
 * casts `cp.Device` to the type that GetStreamFactory has already checked.
 */
namespace ObviRia
{
  using System;

  using MsrLib;
  using MsrLib.Logging;

  internal abstract class TeliumMsrDeviceFactory : IMsrDeviceFactory
  {
    protected abstract StreamFactory GetStreamFactory(MsrDeviceCreateParams cp);

    protected abstract IMsrDeviceDriver CreateMsrDeviceObject(TeliumStreamBase stream,
                                                              MsrDeviceCreateParams cp);

    protected abstract bool IsUsbDeviceSupported(int vid, int pid);

    protected delegate TeliumStreamBase StreamFactory(MsrDeviceCreateParams cp);

    public TeliumMsrDeviceFactory()
    { }

    public MsrDeviceFactoryMethod GetFactoryMethod(MsrDeviceCreateParams cp, IMsrLogger logger)
    {
      StreamFactory stream_fact= GetStreamFactory(cp);
      if (stream_fact == null) {
        return null;
      }

      // The stream constructor was chosen from `cp`, but it runs with the parameters given at call
      // time. When it yields no stream, no driver is built and null is returned.
      Func<MsrDeviceCreateParams, object> ret= createParams => {
        object o= null;
        TeliumStreamBase stm= stream_fact(createParams);
        if (stm != null) {
          o= CreateMsrDeviceObject(stm, createParams);
        }
        return o;
      };
      return new MsrDeviceFactoryMethod(ret);
    }

    public
    TeliumStreamBase
    GetStream(MsrDeviceCreateParams cp)
    {
      var stm_fact = GetStreamFactory(cp);
      if (stm_fact != null) {
        return stm_fact(cp);
      }

      return null;
    }

    protected bool IsUsbDeviceSupported(MsrDeviceCreateParams cp)
    {
      MsrDeviceProperties props = cp.DeviceProperties;

      var vid = props.GetUsbVendorId();
      // A negative value means no USB ID is known for the device, so it is declined before the
      // subclass's ID check runs.
      if (vid < 0) {
        return false;
      }

      var pid = props.GetUsbProductId();
      if (pid < 0) {
        return false;
      }

      return IsUsbDeviceSupported(vid, pid);
    }

    protected
    static
    TeliumStreamBase
    CreateStreamFromSocketDevice(MsrDeviceCreateParams cp)
    {
      return new TeliumNetworkStream((SocketDevice)cp.Device);
    }

    protected
    static
    TeliumStreamBase
    CreateStreamFromGenericStreamDevice(MsrDeviceCreateParams cp)
    {
      return new TeliumGenericStream((IGenericStreamDevice)cp.Device);
    }

    protected
    static
    TeliumStreamBase
    CreateStreamFromHidDeviceInfo(MsrDeviceCreateParams cp)
    {
      IHidDeviceInfo hdi= (IHidDeviceInfo)cp.Device;
      // The device is opened here, so every call to this constructor opens it again.
      return new TeliumHidStream(hdi.Open());
    }

    protected
    static
    TeliumStreamBase
    CreateStreamFromHidDevice(MsrDeviceCreateParams cp)
    {
      IHidDevice hd= (IHidDevice)cp.Device;
      return new TeliumHidStream(hd);
    }

    protected
    static
    TeliumStreamBase
    CreateStreamFromLibUsb(MsrDeviceCreateParams cp)
    {
      LibUsbDeviceWrapper wrapper= (LibUsbDeviceWrapper)cp.Device;
      LibUsbDotNet.UsbDevice usb_device;
      // When Open fails, null is returned, and GetFactoryMethod's delegate then returns null
      // without building a driver.
      if (wrapper.Open(out usb_device)) {
        return new TeliumWin32CdcStream(usb_device);
      }

      return null;
    }
  }
}
