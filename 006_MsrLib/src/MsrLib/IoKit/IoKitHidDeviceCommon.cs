/*
 * Reads identifying and report-size properties of an IOKit HID device through the wrapped device
 * reference, and builds a path string for it from the transport, vendor ID, product ID and
 * location ID. Every property getter queries the device on each call, except DevicePath, which is
 * built once and then cached.
 */
using System;
using System.Text;

namespace MsrLib.IoKit
{
    internal class IoKitHidDeviceCommon
    {
        protected IOHIDDeviceRef _dev;
        private string _path;

        public IoKitHidDeviceCommon( IOHIDDeviceRef dev )
        {
            this._dev = dev;
        }

        private string make_path()
        {
            // The path is cached after the first build, so later property changes on the device do
            // not alter it.
            if ( _path != null ) {
                return _path;
            }
            UInt16 vid, pid;
            StringBuilder sb = new StringBuilder();
            string transport = _dev.GetStringProperty( IoKitLibrary.kIOHIDTransportKey );
            int locid = _dev.GetIntProperty( IoKitLibrary.kIOHIDLocationIDKey );
            // The casts keep the low 16 bits so the x4 format shows four hex digits.
            vid = (UInt16)VendorId;
            pid = (UInt16)ProductId;
            // Transport "USB", vendor 0x1234, product 0xab and location 0x14100000 give
            // "USB_1234_00ab_14100000".
            sb.AppendFormat( "{0}_{1:x4}_{2:x4}_{3:x}", transport, vid, pid, locid );
            return ( _path = sb.ToString() );
        }

        public string DevicePath
        {
            get { return make_path(); }
        }

        public string GetManufacturerName()
        {
            return _dev.GetStringProperty( IoKitLibrary.kIOHIDManufacturerKey );
        }

        public string GetProductName()
        {
            return _dev.GetStringProperty( IoKitLibrary.kIOHIDProductKey );
        }

        public string GetSerialNumber()
        {
            return _dev.GetStringProperty( IoKitLibrary.kIOHIDSerialNumberKey );
        }

        public int VendorId
        {
            get { return _dev.GetIntProperty( IoKitLibrary.kIOHIDVendorIDKey ); }
        }

        public int ProductId
        {
            get { return _dev.GetIntProperty( IoKitLibrary.kIOHIDProductIDKey ); }
        }

        public int Revision
        {
            get { return _dev.GetIntProperty( IoKitLibrary.kIOHIDVersionNumberKey ); }
        }

        public int FeatureReportByteLength
        {
            // Each report length here is the maximum size IOKit reports plus one byte.
            get { return _dev.GetIntProperty( IoKitLibrary.kIOHIDMaxFeatureReportSizeKey ) + 1; }
        }

        public int OutputReportByteLength
        {
            get { return _dev.GetIntProperty( IoKitLibrary.kIOHIDMaxOutputReportSizeKey ) + 1; }
        }

        public int InputReportByteLength
        {
            get { return _dev.GetIntProperty( IoKitLibrary.kIOHIDMaxInputReportSizeKey ) + 1; }
        }

        public int Usage
        {
            get { return _dev.GetIntProperty( IoKitLibrary.kIOHIDDeviceUsageKey ); }
        }

        public int UsagePage
        {
            get { return _dev.GetIntProperty( IoKitLibrary.kIOHIDDeviceUsagePageKey ); }
        }

        public override string ToString()
        {
            // Prints the IDs as four lowercase hex digits followed by the manufacturer and product
            // names.
            return string.Format( "{0:x4}:{1:x4} ({2} {3})", VendorId, ProductId, GetManufacturerName(), GetProductName() );
        }
    }
}
