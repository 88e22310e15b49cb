using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using MsrLib.Logging;

namespace MsrLib {
    [StructLayout(LayoutKind.Sequential)]
    internal class DevBroadcastHeader
    {
        public int Size;
        public DevBroadcastType Type;
        private int Reserved;

        public DevBroadcastHeader()
        {
            Type = DevBroadcastType.None;
        }

#if MSRDEBUG
        public override String ToString()
        {
            return "DevBroadcastHeader[Type=" + Enum.GetName(typeof(DevBroadcastType), Type) + ",Size=" + Size + "]";
        }
#endif

    }

    internal enum DevBroadcastType
    {
        None = 0,
        Volume = 2,
        Port = 3,
        DeviceInterface = 5,
        Handle = 6,
    }

}
