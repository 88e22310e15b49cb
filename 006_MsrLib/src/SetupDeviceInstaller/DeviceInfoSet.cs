using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SetupDeviceInstaller {
    /// <summary>
    /// The devices of one setup class (setupapi SetupDiGetClassDevs), read into DeviceInfo objects
    /// at once so the native list can be destroyed before the caller walks them.
    /// </summary>
    internal static class DeviceInfoSet {
        public static DeviceInfo[] GetClassDevices(Guid classGuid, string enumerator, IntPtr hwndParent, GetClassDevsFlags flags) {
            IntPtr set = SetupApi.SetupDiGetClassDevs(ref classGuid, enumerator, hwndParent, flags);
            if (set == SetupApi.INVALID_HANDLE_VALUE) {
                throw new System.ComponentModel.Win32Exception();
            }
            try {
                var devices = new List<DeviceInfo>();
                var data = new SetupApi.DevInfoData();
                data.cbSize = Marshal.SizeOf(typeof(SetupApi.DevInfoData));
                for (int i = 0; SetupApi.SetupDiEnumDeviceInfo(set, i, ref data); i++) {
                    devices.Add(new DeviceInfo(set, data, flags));
                }
                return devices.ToArray();
            } finally {
                SetupApi.SetupDiDestroyDeviceInfoList(set);
            }
        }
    }

    /// <summary>
    /// One device of a set, with the paths of each of its device interfaces read eagerly.
    /// </summary>
    internal sealed class DeviceInfo {
        private readonly Dictionary<Guid, List<string>> _paths = new Dictionary<Guid, List<string>>();

        internal DeviceInfo(IntPtr set, SetupApi.DevInfoData data, GetClassDevsFlags flags) {
            Guid classGuid = data.ClassGuid;
            var intf = new SetupApi.DeviceInterfaceData();
            intf.cbSize = Marshal.SizeOf(typeof(SetupApi.DeviceInterfaceData));
            for (int i = 0; SetupApi.SetupDiEnumDeviceInterfaces(set, ref data, ref classGuid, i, ref intf); i++) {
                List<string> paths;
                if (!_paths.TryGetValue(intf.InterfaceClassGuid, out paths)) {
                    _paths[intf.InterfaceClassGuid] = paths = new List<string>();
                }
                paths.Add(SetupApi.GetDevicePath(set, ref intf));
            }
        }

        public DeviceInterface[] GetInterfaces(Guid interfaceClassGuid) {
            List<string> paths;
            if (!_paths.TryGetValue(interfaceClassGuid, out paths)) {
                return new DeviceInterface[0];
            }
            return new DeviceInterface[] { new DeviceInterface(interfaceClassGuid, paths.ToArray()) };
        }
    }

    internal sealed class DeviceInterface {
        public readonly Guid InterfaceClassGuid;
        public readonly string[] Paths;

        public DeviceInterface(Guid interfaceClassGuid, string[] paths) {
            InterfaceClassGuid = interfaceClassGuid;
            Paths = paths;
        }
    }

    internal static class SetupApi {
        public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        [StructLayout(LayoutKind.Sequential)]
        public struct DevInfoData {
            public int cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public UIntPtr Reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DeviceInterfaceData {
            public int cbSize;
            public Guid InterfaceClassGuid;
            public DeviceInterfaceFlags Flags;
            public UIntPtr Reserved;
        }

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, string enumerator, IntPtr hwndParent, GetClassDevsFlags flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        public static extern bool SetupDiEnumDeviceInfo(IntPtr set, int index, ref DevInfoData data);

        [DllImport("setupapi.dll", SetLastError = true)]
        public static extern bool SetupDiEnumDeviceInterfaces(IntPtr set, ref DevInfoData data, ref Guid interfaceClassGuid, int index, ref DeviceInterfaceData intf);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr set, ref DeviceInterfaceData intf, IntPtr detail, int detailSize, out int requiredSize, IntPtr devInfo);

        [DllImport("setupapi.dll", SetLastError = true)]
        public static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);

        /// <summary>
        /// The detail structure is cbSize (4 bytes) followed by the path; cbSize is 8 on 64-bit
        /// and 6 on 32-bit Windows (with Unicode).
        /// </summary>
        public static string GetDevicePath(IntPtr set, ref DeviceInterfaceData intf) {
            int size;
            SetupDiGetDeviceInterfaceDetail(set, ref intf, IntPtr.Zero, 0, out size, IntPtr.Zero);
            IntPtr detail = Marshal.AllocHGlobal(size);
            try {
                Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
                if (!SetupDiGetDeviceInterfaceDetail(set, ref intf, detail, size, out size, IntPtr.Zero)) {
                    throw new System.ComponentModel.Win32Exception();
                }
                return Marshal.PtrToStringAuto(new IntPtr(detail.ToInt64() + 4));
            } finally {
                Marshal.FreeHGlobal(detail);
            }
        }
    }
}
