namespace MsrLib
{
    internal class EnumeratedHidDevice : EnumeratedDevice
    {
        public EnumeratedHidDevice( IHidDeviceInfo device ) : base( new MsrDeviceProperties(), device )
        {
            Properties.DevicePath = device.DevicePath;
            Properties.Populate( device );
        }
    }
}
