using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MsrLib;
using MsrLib.Logging;
using WelsaLor.SynolixConn;
using Xunit;

namespace Tests
{
    public class PoiProxyClientTests
    {
        static byte[] InitMessage(int flags, params string[] pairs)
        {
            var body = new MemoryStream();
            var bw = new BinaryWriter(body);
            bw.Write((ushort)1);    // type INIT
            bw.Write((ushort)1);    // level V1
            bw.Write(flags);
            bw.Write(0);
            bw.Write(pairs.Length / 2);
            foreach (var s in pairs)
            {
                var b = Encoding.UTF8.GetBytes(s);
                if (b.Length > 127)
                    bw.Write((byte)(0x80 | b.Length >> 7));
                bw.Write((byte)(b.Length & 0x7F));
                bw.Write(b);
            }
            var msg = new MemoryStream();
            var mw = new BinaryWriter(msg);
            mw.Write(0x504F4950524F5859UL);
            mw.Write((int)body.Length);
            mw.Write(body.ToArray());
            return msg.ToArray();
        }

        [Fact]
        public void AgentInitMessageGivesWorkstationAndLane()
        {
            var client = new PoiProxyClient(NullMsrLogger.NullLogger, new MemoryStream(InitMessage(2, "workstationId", "WS7", "laneId", "2")));
            client.Start();
            Assert.True(client.WaitUntilReady(5000));
            Assert.True(client.Success);
            Assert.Equal("WS7", client.DeviceInfo["workstationId"]);
            Assert.Equal("2", client.DeviceInfo["laneId"]);
        }

        [Fact]
        public void InitWithoutNoReplyFlagIsRefused()
        {
            var client = new PoiProxyClient(NullMsrLogger.NullLogger, new MemoryStream(InitMessage(0, "workstationId", "WS7")));
            client.Start();
            Assert.True(client.WaitUntilReady(5000));
            Assert.False(client.Success);
        }

        class Callbacks : IMsrDeviceEnumeratorCallbacks
        {
            public EnumeratedDevice Device;
            public IMsrLogger Logger { get { return NullMsrLogger.NullLogger; } }
            public bool AcceptingNewDevices { get { return true; } }
            public void DeviceAttached(EnumeratedDevice device) { Device = device; }
            public bool DeviceAttachedSync(EnumeratedDevice device) { return true; }
        }

        // MsrLib's listener for the same message: a value of 128 bytes or more reads its two-byte length.
        [Fact]
        public void MsrLibListenerReadsLongValue()
        {
            var cb = new Callbacks();
            var listener = new PoiProxyDeviceListener(0);
            listener.SetCallbackObject(cb);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndPoint).Port;
                using (var c = new TcpClient("127.0.0.1", port))
                {
                    var msg = InitMessage(2, "DevicePath", "COM" + new string('1', 150), "Host", "till7");
                    c.GetStream().Write(msg, 0, msg.Length);
                    Assert.True(SpinWait.SpinUntil(() => cb.Device != null, 5000));
                    Assert.Equal("till7", cb.Device.Properties["Host"]);
                }
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
