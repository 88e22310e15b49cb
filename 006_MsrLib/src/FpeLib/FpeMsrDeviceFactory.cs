/*
 * Decides whether a device described by MsrDeviceCreateParams can be driven by FpeMsrDevice and,
 * if so, returns a delegate that builds one. GetStreamFactory accepts the device when its Driver
 * property is "fpe", or, with no Driver set, when its USB vendor and product ids match. It then
 * picks a stream builder by the type of the device object. The returned delegate runs that builder
 * and, when it yields stream parameters, wraps them in an FpeMsrDevice.
 */
using MsrLib;
using LibUsbDotNet;
using MsrLib.Logging;

namespace FpeLib {
    internal class FpeMsrDeviceFactory : IMsrDeviceFactory {
        private readonly MsrLibKernelImpl _kernel;

        public FpeMsrDeviceFactory(MsrLibKernelImpl kernel) {
            _kernel = kernel;
        }

        protected static bool IsUsbDeviceSupported(int vid, int pid) {
            return (vid == 5395 && pid == 48);
        }

        /// <summary>
        /// Returns null when the device is not supported. The delegate returns null when no stream
        /// can be built, for example when a LibUsb device fails to open. The builder is chosen from
        /// cp but applied to the params the delegate later receives, so their Device must be of the
        /// same kind for the builder's casts to succeed.
        /// </summary>
        public MsrDeviceFactoryMethod GetFactoryMethod(MsrDeviceCreateParams cp, IMsrLogger logger) {
            StreamFactory fact = GetStreamFactory(cp);
            if (fact == null) return null;
            return delegate(MsrDeviceCreateParams createParams) {
                object retval = null;
                FpeMsrDeviceCreateParams streamparams = fact(createParams);
                if (streamparams != null)
                    retval = CreateMsrDeviceObject(streamparams, createParams);
                return retval;
            };
        }


        protected bool IsUsbDeviceSupported(MsrDeviceCreateParams cp) {
            MsrDeviceProperties propBag = cp.DeviceProperties;
            int vid = propBag.GetUsbVendorId();
            // A negative id means the id is not known, which counts as unsupported.
            if (vid < 0) return false;
            int pid = propBag.GetUsbProductId();
            if (pid < 0) return false;
            return IsUsbDeviceSupported(vid, pid);
        }

        protected StreamFactory GetStreamFactory(MsrDeviceCreateParams cp) {
            MsrDeviceProperties propBag = cp.DeviceProperties;
            // An explicit Driver decides on its own; the USB id check runs only when no Driver is
            // set.
            if (propBag.Driver != null) {
                if (propBag.Driver != "fpe") return null;
            } else {
                if (!IsUsbDeviceSupported(cp)) return null;
            }

            object device = cp.Device;
            // An object that is both a stream device and a pump is used as it is; a LibUsb wrapper
            // must first be opened and wrapped in a LibUsbStreamDevice.
            if (device is IGenericStreamDevice && device is IStreamPump)
                return CreateEasy;
            if (device is LibUsbDeviceWrapper)
                return CreateFromLibUsb;
            return null;
        }


        protected static FpeMsrDeviceCreateParams CreateEasy(MsrDeviceCreateParams cp) {
            return new FpeMsrDeviceCreateParams {
                Device = (IGenericStreamDevice)cp.Device,
                Pump = (IStreamPump)cp.Device
            };
        }

        protected static FpeMsrDeviceCreateParams CreateFromLibUsb(MsrDeviceCreateParams cp) {
            LibUsbDeviceWrapper wrapper = (LibUsbDeviceWrapper)cp.Device;
            UsbDevice libUsbDevice;
            if (!wrapper.Open(out libUsbDevice)) return null;
            LibUsbStreamDevice stream = LibUsbStreamDevice.Create(libUsbDevice);
            return new FpeMsrDeviceCreateParams {
                Device = stream,
                Pump = stream
            };
        }


        protected delegate FpeMsrDeviceCreateParams StreamFactory(MsrDeviceCreateParams cp);

        protected IMsrDeviceDriver CreateMsrDeviceObject(FpeMsrDeviceCreateParams stream, MsrDeviceCreateParams cp) {
            return new FpeMsrDevice(stream, cp);
        }
    }
}
