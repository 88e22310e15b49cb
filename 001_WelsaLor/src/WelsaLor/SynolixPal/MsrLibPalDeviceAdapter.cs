using System;
using System.Threading;
using Atlas.PalEngine;
using MsrLib;

namespace WelsaLor.SynolixPal
{
    /// <summary>
    /// The PAL engine's view of an MsrLib device: its identity from the device properties, reboot
    /// and disconnect through the device instance. Each driver's subclass writes the files.
    /// </summary>
    internal abstract class MsrLibPalDeviceAdapter : IPalDeviceAdapter
    {
        protected readonly IMsrDeviceInstance _device;
        protected readonly IPalUiControl _uiControl;

        protected MsrLibPalDeviceAdapter(IMsrDeviceInstance device, IPalUiControl uiControl)
        {
            _device = device;
            _uiControl = uiControl;
        }

        public bool IsDisconnected
        {
            get { return _device.Disconnected; }
        }

        public bool WaitForDisconnect(int timeoutMs)
        {
            using (var gone = new ManualResetEvent(false))
            {
                _device.AfterDisconnect((s, e) => { try { gone.Set(); } catch (ObjectDisposedException) { } });
                return gone.WaitOne(timeoutMs);
            }
        }

        public PalDeviceProperties GetDeviceProperties()
        {
            MsrDeviceProperties p = _device.Properties;
            var props = new PalDeviceProperties();
            props.DeviceId = p.ConfigKey;
            props.DriverId = p.Driver;
            props.FirmwareTypeCode = p.FirmwareTypeCode;
            props.FirmwareVersion = p.FirmwareVersion;
            return props;
        }

        public void Reboot()
        {
            _device.Reboot();
        }

        public virtual void CycleOffline()
        {
            throw new NotSupportedException();
        }

        public virtual void WritePackage(PalDevicePackageCommand cmd, PalPackageEngine engine)
        {
            throw new NotSupportedException();
        }

        public abstract void WriteFile(PalDeviceWriteCommand cmd, PalPackageEngine engine);
    }
}
