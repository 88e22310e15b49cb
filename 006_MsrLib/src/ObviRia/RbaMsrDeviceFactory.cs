/*
 * Decides which devices the RBA driver takes and how their stream is opened. Support is checked
 * against packed USB vendor and product ids, plus one id that a setting enables. GetStreamFactory
 * then filters on the requested driver name and picks a stream constructor by the device object's
 * type. CreateMsrDeviceObject wraps the resulting stream in RbaMsrDevice.
 */
using System;
using System.Collections.Generic;

namespace ObviRia {
    sealed class RbaMsrDeviceFactory : TeliumMsrDeviceFactory, MsrLib.IMsrDeviceFactory {

        private readonly MsrLib.MsrLibKernelImpl _kernel;
        public RbaMsrDeviceFactory(MsrLib.MsrLibKernelImpl kernel) { _kernel = kernel; }

        static readonly int[] rba_vidpid = new List<int>(GetVidPids()).ToArray();

        /// <summary>
        /// Packs the vendor into the high 16 bits and the product into the low, e.g. VidPid(0xb00,
        /// 0x59) = 0x0B000059.
        /// </summary>
        private static int VidPid(int vid, int pid) {
            return (vid << 16) | (pid);
        }

        /// <summary>
        /// Seventeen ids, all with vendor 0xb00: products 0x59 to 0x64, 0x71 to 0x74, and 0x57.
        /// </summary>
        private static IEnumerable<int> GetVidPids() {
            for (int i = 0x59; i <= 0x64; ++i)
                yield return VidPid(0xb00, i);
            for (int i = 0x71; i <= 0x74; ++i)
                yield return VidPid(0xb00, i);
            yield return VidPid(0xb00, 0x57);
        }

        protected override bool IsUsbDeviceSupported(int vid, int pid) {

            if (Array.IndexOf(rba_vidpid, VidPid(vid, pid)) >= 0)
                return true;

            // Vendor 0x079b product 0x28 counts only when the setting usb079B0028_is_rba is true;
            // it defaults to false.
            if (VidPid(0x079b, 0x28) == VidPid(vid, pid) && MsrLib.MsrLibConfig.GetBoolSetting(_kernel, "usb079B0028_is_rba", false))
                return true;

            return false;
        }

        protected override StreamFactory GetStreamFactory(MsrLib.MsrDeviceCreateParams cp) {
            var ifo = cp.DeviceProperties;
            // With no driver name the device is taken only if its USB ids are supported; "rba"
            // takes it regardless; any other name declines.
            switch (ifo.Driver) {
                case null: // generic driver: use whatever we support.
                    if (!IsUsbDeviceSupported(cp)) return null;
                    break;
                case "rba":
                    break;
                default:
                    return null;
            }

            var dev = cp.Device;

            // Checked in order, so a device matching several types gets the first factory; null if
            // none match.
            if (dev is MsrLib.SocketDevice)
                return CreateStreamFromSocketDevice;
            if (dev is MsrLib.IGenericStreamDevice)
                return CreateStreamFromGenericStreamDevice;
            if (dev is MsrLib.IHidDevice)
                return CreateStreamFromHidDevice;
            if (dev is MsrLib.IHidDeviceInfo)
                return CreateStreamFromHidDeviceInfo;
            if (dev is MsrLib.LibUsbDeviceWrapper)
                return CreateStreamFromLibUsb;

            return null;
        }

        protected override MsrLib.IMsrDeviceDriver CreateMsrDeviceObject(TeliumStreamBase stream, MsrLib.MsrDeviceCreateParams cp) {
            return new RbaMsrDevice(stream, cp);
        }
    }
}
