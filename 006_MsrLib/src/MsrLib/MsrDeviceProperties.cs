/*
 * Stores properties of a device as named string entries in a NameValueCollection, with typed
 * properties reading and writing fixed keys from the nested Keys class. Populate copies
 * identifiers and strings from a USB HID device, formatting numeric values as four lowercase hex
 * digits, and the GetUsb methods parse those strings back into numbers, returning -1 when one is
 * absent or malformed. ConfigKey falls back through several serial numbers when no key was set,
 * and Add drops null or empty values so they never create an entry.
 */
using System;
using System.IO.Ports;
using System.Collections;
using MsrLib.Logging;
using System.Collections.Specialized;

namespace MsrLib {
    /// <summary>
    /// Typical properties for identifying a Freeway device (MSR, bluetooth, etc.)
    /// </summary>
    /// <remarks>
    /// The first two members are used to locate the Freeway device.
    /// The last group are used as data to help client applications manage the Freeway devices.
    /// </remarks>
    public class MsrDeviceProperties : NameValueCollection {
#pragma warning disable 1591

        /// <summary>
        /// Resolution order: an explicitly set ConfigKey, else AppSerialNumber, else
        /// UsbSerialNumber; null only if all three are absent.
        /// </summary>
        internal string ConfigKey {
            get {
                // Each lookup goes through the collection indexer, so a key holding several values
                // yields them joined with commas.
                return this[Keys.ConfigKey] ?? AppSerialNumber ?? UsbSerialNumber;
            }
            set {
                this[Keys.ConfigKey] = value;
            }
        }

        /// <summary>
        /// These strings are the collection keys every property below uses, so renaming one breaks
        /// lookups of values already stored under the old name.
        /// </summary>
        public static class Keys {
            public const string UsbVid = "UsbVid";
            public const string UsbPid = "UsbPid";
            public const string UsbRev = "UsbRev";
            public const string UsbManufacturer = "UsbManufacturer";
            public const string UsbSerialNumber = "UsbSerialNumber";
            public const string UsbPhysicalDescriptor = "UsbPhysicalDescriptor";
            public const string UsbProduct = "UsbProduct";

            public const string Driver = "Driver";
            public const string DevicePath = "DevicePath";

            public const string AppSerialNumber = "AppSerialNumber";
            public const string AppSerialNumber2 = "AppSerialNumber2";
            public const string AppManufacturer = "AppManufacturer";
            public const string AppProduct = "AppProduct";

            public const string FirmwareTypeCode = "FirmwareTypeCode";
            public const string FirmwareVersion = "FirmwareVersion";

            internal const string ConfigKey = "ConfigKey";
        }


        public string UsbVid {
            get { return this[Keys.UsbVid]; }
            set { this[Keys.UsbVid] = value; }
        }

        public string UsbPid {
            get { return this[Keys.UsbPid]; }
            set { this[Keys.UsbPid] = value; }
        }

        public string UsbRev {
            get { return this[Keys.UsbRev]; }
            set { this[Keys.UsbRev] = value; }
        }

        public string UsbManufacturer {
            get { return this[Keys.UsbManufacturer]; }
            set { this[Keys.UsbManufacturer] = value; }
        }

        public string UsbSerialNumber {
            get { return this[Keys.UsbSerialNumber]; }
            set { this[Keys.UsbSerialNumber] = value; }
        }

        public string UsbPhysicalDescriptor {
            get { return this[Keys.UsbPhysicalDescriptor]; }
            set { this[Keys.UsbPhysicalDescriptor] = value; }
        }

        public string UsbProduct {
            get { return this[Keys.UsbProduct]; }
            set { this[Keys.UsbProduct] = value; }
        }

        public string Driver {
            get { return this[Keys.Driver]; }
            set { this[Keys.Driver] = value; }
        }

        public string DevicePath {
            get { return this[Keys.DevicePath]; }
            set { this[Keys.DevicePath] = value; }
        }

        public string AppSerialNumber {
            get { return this[Keys.AppSerialNumber]; }
            set { this[Keys.AppSerialNumber] = value; }
        }

        public string AppSerialNumber2 {
            get { return this[Keys.AppSerialNumber2]; }
            set { this[Keys.AppSerialNumber2] = value; }
        }

        public string AppManufacturer {
            get { return this[Keys.AppManufacturer]; }
            set { this[Keys.AppManufacturer] = value; }
        }

        public string AppProduct {
            get { return this[Keys.AppProduct]; }
            set { this[Keys.AppProduct] = value; }
        }

        public string FirmwareTypeCode {
            // A missing entry reads as "not-available" rather than null, so callers cannot tell it
            // from a stored value with that text.
            get { return this[Keys.FirmwareTypeCode] ?? "not-available"; }
            set { this[Keys.FirmwareTypeCode] = value; }
        }

        public string FirmwareVersion {
            get { return this[Keys.FirmwareVersion] ?? "not-available"; }
            set { this[Keys.FirmwareVersion] = value; }
        }

        /// <summary>
        /// Formats both ids as four lowercase hex digits, so a vendor id of 2049 is stored as
        /// "0801".
        /// </summary>
        private void Populate(IUsbDeviceInfo usbdev) {
            this.UsbVid = usbdev.VendorId.ToString("x4");
            this.UsbPid = usbdev.ProductId.ToString("x4");
        }

        /// <summary>
        /// The USB ids are written first through the private overload, then the revision and the
        /// device's own name and serial strings.
        /// </summary>
        internal void Populate(IHidDeviceCommon device) {
            this.Populate((IUsbDeviceInfo)device);
            this.UsbRev = device.Revision.ToString("x4");
            this.UsbManufacturer = device.GetManufacturerName();
            this.UsbProduct = device.GetProductName();
            // Assignment goes through the indexer, not Add, so an empty serial string is still
            // stored and replaces any earlier value.
            this.UsbSerialNumber = device.GetSerialNumber();
        }

        /// <summary>
        /// Get the first entry in the array of possible entries for a device property.
        /// </summary>
        public string GetFirst(string key)
        {
            // The code treats the stored entry as a list of values and returns the one added
            // first; a missing key or empty list gives null.
            ArrayList al = (ArrayList)BaseGet(key);
            if (al == null || al.Count == 0)
                return (null);
            return ((string)al[0]);
        }

        /// <summary>
        /// Accepts only strings of exactly four characters that parse as hex, so "0801" gives 2049,
        /// while "801" and "zz01" give -1.
        /// </summary>
        static private int DecodeUsbValue(string s) {
            // assume hex from 0000 to ffff
            if (s == null || s.Length != 4)
                return -1;

            int val;
            // HexNumber also allows leading and trailing white space, so " 801" is four characters
            // long and still gives 2049.
            if (!Int32.TryParse(s, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out val))
                return -1;

            return val;
        }

        public int GetUsbVendorId()
        {
            return DecodeUsbValue(this.UsbVid);
        }

        public int GetUsbProductId() {
            return DecodeUsbValue(this.UsbPid);
        }

        public int GetUsbRevision()
        {
            return DecodeUsbValue(this.UsbRev);
        }

        /// <summary>
        /// Null or empty values are dropped without creating the key, so a property that was only
        /// ever added empty reads back as null.
        /// </summary>
        public override void Add(string name, string value) {
            if (string.IsNullOrEmpty(value)) {
                return;
            }
            base.Add(name, value);
        }
    }
}
