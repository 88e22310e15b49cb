using System;
using System.Collections.Generic;
using MsrLib.Logging;
#if !MONO
using MsrLibIoKitProxy;
#else
using IoKitWrap;
#endif

namespace MsrLib.IoKit
{
    class IoKitHidDeviceEnumerator : IMsrDeviceEnumerator
    {
        #region IMsrDeviceEnumerator Members

        private IMsrDeviceEnumeratorCallbacks _callbacks;
        public void SetCallbackObject(IMsrDeviceEnumeratorCallbacks callbacks)
        {
            _callbacks = callbacks;
        }

        public void Start()
        {
            if (_manager == null)
            {
                _manager = new IoHidManager();
                _manager.DeviceArrived += new EventHandler<IoKitDeviceArrivalEventArgs>(_manager_DeviceArrived);
            }
        }

        void _manager_DeviceArrived(object sender, IoKitDeviceArrivalEventArgs e)
        {
            if (!_gotFirstFind)
                return;

            if (_callbacks.Logger.WillLog(MsrLogLevel.Debug1))
                _callbacks.Logger.LogMessage(MsrLogLevel.Debug1, "IOKit: Device arrived: {0:x4}:{1:x4} ({2} {3})", e.Device.VendorId, e.Device.ProductId, e.Device.GetManufacturerName(), e.Device.GetProductName());

            _callbacks.DeviceAttached (new EnumeratedHidDevice(e.Device));
        }

        public EnumeratedDeviceCollection FindDevices(bool manuallyTriggered)
        {
            _gotFirstFind = true;
            
            IoKitHidDeviceInfo[] devs = _manager.GetCurrentDevices();
            List<EnumeratedDevice> coll = new List<EnumeratedDevice>(devs.Length);
            foreach (IoKitHidDeviceInfo info in devs)
                coll.Add (new EnumeratedHidDevice(info));

            return new EnumeratedDeviceCollection (coll.ToArray());
        }

        public void Stop()
        {
            _manager.Dispose();
            _manager = null;
        }

        #endregion

        public override string ToString()
        {
            return GetType().Name;
        }
        private IoHidManager _manager;
        private bool _gotFirstFind;
    }
}
