using System;
using System.Threading;
using Atlas.PalEngine;
using MsrLib;

namespace WelsaLor.SynolixPal
{
    /// <summary>
    /// Adapters for the device on one lane, chosen by its driver: rba, fpe, or one that refuses
    /// writes.
    /// </summary>
    internal class MsrLibPalDeviceAdapterFactory : IPalDeviceAdapterFactory
    {
        private readonly MsrDeviceLane _lane;
        private readonly IPalUiControl _uiControl;
        private readonly PalComponentLogger _logger;
        private readonly string _deviceId;

        private MsrLibPalDeviceAdapterFactory(MsrDeviceLane lane, IPalUiControl uiControl, IPalLogger logger, string deviceId)
        {
            _lane = lane;
            _uiControl = uiControl;
            _logger = new PalComponentLogger(logger, "MsrLibPalDeviceAdapterFactory");
            _deviceId = deviceId;
        }

        /// <summary>
        /// Null when the lane has no device; the factory keeps that device's id across reboots.
        /// </summary>
        public static IPalDeviceAdapterFactory Create(MsrDeviceLane lane, IPalUiControl uiControl, IPalLogger logger)
        {
            IMsrDeviceInstance device = lane.Device;
            if (device == null || device.Disconnected)
                return null;
            return new MsrLibPalDeviceAdapterFactory(lane, uiControl, logger, device.Properties.ConfigKey);
        }

        public string DeviceId
        {
            get { return _deviceId; }
        }

        public IPalDeviceAdapter CreateAdapter(int timeoutMs)
        {
            int start = Environment.TickCount;
            IMsrDeviceInstance device;
            while ((device = _lane.Device) == null || device.Disconnected)
            {
                if (Environment.TickCount - start >= timeoutMs)
                    return null;
                Thread.Sleep(100);
            }
            switch (device.Properties.Driver)
            {
                case "rba":
                    return new RbaPalDeviceAdapter(device, _uiControl);
                case "fpe":
                    return new FpePalDeviceAdapter(device, _uiControl);
                default:
                    _logger.LogMessage("Driver '{0}' cannot take updates", device.Properties.Driver);
                    return new UnsupportedDriverDeviceAdapter(device, _uiControl);
            }
        }
    }
}
