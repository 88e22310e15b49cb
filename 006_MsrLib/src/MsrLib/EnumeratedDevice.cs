using System;
using MsrLib.IoKit;

namespace MsrLib
{
    /// <summary>
    /// Owns a device object until OpenDevice hands it to the caller; Dispose destroys it only while
    /// still owned.
    /// </summary>
    public class EnumeratedDevice : IDisposable
    {
        private MsrDeviceProperties _deviceProperties;
        protected object _deviceObject;
        private bool _opened;

        public EnumeratedDevice( MsrDeviceProperties props, object devobj )
        {
            if ( props == null ) {
                throw new ArgumentNullException( "props" );
            }

            _deviceProperties = props;
            _deviceObject = devobj;
        }

        // property bag.
        public string DevicePath
        {
            get { return _deviceProperties.DevicePath; }
        }

        public MsrDeviceProperties Properties
        {
            get { return _deviceProperties; }
        }

        // device.
        /// <summary>
        /// Returns device object. Transfers responsibility for
        /// destroying the device object from the MsrLib implementation
        /// to the caller.
        /// </summary>
        public object OpenDevice()
        {
            try {
                return _deviceObject;
            }
            finally {
                _opened = true;
            }
        }


        /// <summary>
        /// Returns the device object, behind the property object.
        /// </summary>
        public object DeviceObject
        {
            get { return _deviceObject; }
        }

        #region IDisposable Members

        /// <summary>
        /// Destroys the device object unless it has been handed
        /// to the caller through <see cref="OpenDevice" />.
        /// </summary>
        public void Dispose()
        {
            // Dispose can run more than once and will destroy the object again each time while
            // unopened.
            if ( !_opened ) {
                MsrLibKernelImpl.DestroyDeviceObject( _deviceObject );
            }
        }

        #endregion

        // provide type description
        public virtual string GetTypeName()
        {
            if ( _deviceObject != null ) {
                return _deviceObject.GetType().Name;
            }
            return GetType().Name;
        }

        public override string ToString()
        {
            // Falls back to the path when there is no device object.
            return string.Format( "{0}({1})", GetTypeName(), DeviceObject ?? DevicePath );
        }
    }
}
