/*
 * Exposes a SocketDevice as an enumerated device whose properties carry its path and the given
 * driver type, which ToString prints before the device.
 */
using System;

namespace MsrLib
{
    internal class EnumeratedSocketDevice : EnumeratedDevice
    {
        public EnumeratedSocketDevice( string driverType, SocketDevice dev ) :
            base( new MsrDeviceProperties(), dev )
        {
            Properties.DevicePath = dev.DevicePath;
            Properties.Driver = driverType;
        }

        public override string ToString()
        {
            return string.Format( "SocketDevice(Type = {0}, {1})", Properties.Driver, _deviceObject );
        }
    }
}
