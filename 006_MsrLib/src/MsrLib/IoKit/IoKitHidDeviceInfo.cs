using System;
#if !MONO
using MsrLibIoKitProxy;
#else
using IoKitWrap;
#endif

namespace MsrLib.IoKit
{
    class IoKitHidDeviceInfo : IoKitHidDeviceCommon, IHidDeviceInfo
    {
        public IoKitHidDeviceInfo(IOHIDDeviceRef dev)
            : base (dev)
        {
        }

        #region IUsbDeviceInfo Members

        public IHidDevice Open()
        {
            IOHIDDeviceRef dev = (IOHIDDeviceRef)_dev.Copy();
            try
            {
                int ret = dev.OpenDevice(IOHIDOptionsType.kIOHIDOptionsTypeSeizeDevice);
                if (ret != 0)
                    throw new Exception("Error opening device: " + ret);

                return new IoKitHidDevice(dev);
            }
            catch
            {
                dev.Dispose();
                throw;
            }
        }

        void IDisposable.Dispose()
        {
            // Nothing to dispose...
        }
        #endregion
    }
}
