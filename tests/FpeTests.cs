using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using MsrLib;
using MsrLib.Fpe;
using Xunit;

namespace Tests
{
    [Collection("MsrLibKernel")]
    public class FpeTests
    {
        const string Card = "4111111111111111";

        // A LaneConfig tcp entry with deviceType "fpe" reaches the stand-in FPE terminal through
        // the kernel's factories (SocketDevice as its own stream pump); a card read, a swiped
        // payment, a signature, a file write and a package write then run through FpeMsrDevice.
        [Fact]
        public void LaneAttachesFpeTerminalThenReadsCardTakesPaymentSignatureAndFiles()
        {
            var terminal = new RbaTerminal.FpeTerminal(0, Card);
            terminal.Start();
            var detached = new ManualResetEvent(false);
            try
            {
                MsrDeviceLane lane = RbaTests.AttachLane(terminal, 4, "fpe");
                lane.DeviceRemoved += (s, e) => detached.Set();
                Assert.Equal("fpe", lane.Device.Properties.Driver);
                Assert.Equal("80000001", lane.Device.Properties.AppSerialNumber);
                // the idle screen that opening the lane asked for reports itself before anything starts
                Thread.Sleep(1000);

                var read = Run(lane.Device.OpenCardReadOperation(new CardReadOptions()), null);
                Assert.Equal(MsrEventType.CardRead, read[0].EventType);
                Assert.Equal("411111******1111", read[0].GetMaskedPan(6, 4, '*'));
                Assert.StartsWith("411111******1111=", read[0].Track2Masked);
                Assert.True(read[0].Encrypted);

                var paid = Run(lane.Device.OpenPaymentOperation(new PaymentOptions { TenderAmount = 12.34m }), e =>
                {
                    if (e.EventType == MsrEventType.Authorize)
                        ((IAuthorizeEventCallbacks)e.GetEventCallbacks()).ProcessAuthResponse(
                            new HostResponseData { Decision = "ACCEPT", ApprovalCode = "A1B2C3", ApprovedAmount = 12.34m });
                });
                var auth = paid.Find(e => e.EventType == MsrEventType.Authorize);
                Assert.Equal(12.34m, auth.TransactionAmount);
                Assert.NotNull(auth.Track2Encrypted);
                Assert.Contains(paid, e => e.EventType == MsrEventType.PaymentComplete);

                var signed = Run(lane.Device.OpenSigCapOperation(new SigCapOptions { Prompt = "Sign" }), null);
                var sig = signed.Find(e => e.EventType == MsrEventType.SignatureData).SigCapData;
                Assert.Equal(new[] { "PenUp", "0,0", "31,10", "40,10" }, sig.GetDataPoints().Select(p => p.IsPenUp ? "PenUp" : p.X + "," + p.Y));

                lane.Device.Ioctl(FpeLib.FpeMsrDevice.IOCTL_FPE_WRITE_FILE, FileRequest("forms.dat", new string('x', 2000)));
                // The package: the packing list, then each file the terminal asks for, then it restarts.
                lane.Device.Ioctl(FpeLib.FpeMsrDevice.IOCTL_FPE_WRITE_PACKAGE, new PackingList());
                Assert.True(detached.WaitOne(10000), "terminal did not restart");
                Assert.Equal(new string('x', 2000), terminal.Files["forms.dat"]);
                Assert.Equal("one", terminal.Files["a.dat"]);
                Assert.Equal("two", terminal.Files["b.dat"]);
            }
            finally
            {
                MsrLibKernel.Uninitialize();
                terminal.Stop();
            }
        }

        static List<MsrOperationEventArgs> Run(IMsrOperation op, Action<MsrOperationEventArgs> onEvent)
        {
            var events = new List<MsrOperationEventArgs>();
            using (op)
            {
                op.Event += (s, e) =>
                {
                    events.Add(e);
                    if (onEvent != null)
                        onEvent(e);
                };
                op.Begin();
                Assert.Equal(MsrOperationRunResult.Complete, op.Run(null, 20000, true));
            }
            return events;
        }

        static IDictionary FileRequest(string name, string contents)
        {
            return new Hashtable { { "filename", name }, { "contents", Encoding.ASCII.GetBytes(contents) } };
        }

        class PackingList : IFpePackingListWriter
        {
            public IDictionary CreateFileWriteRequest(string filename)
            {
                switch (filename)
                {
                    case "PACKINGLIST": return FileRequest(filename, "a.dat\r\nb.dat\r\n");
                    case "a.dat": return FileRequest(filename, "one");
                    default: return FileRequest(filename, "two");
                }
            }
        }
    }
}
