using System;
using System.IO;
using System.Text;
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
                bw.Write((byte)b.Length);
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
    }
}
