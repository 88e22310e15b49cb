using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MsrLib;
using Xunit;

namespace Tests
{
    [Collection("MsrLibKernel")]
    public class RbaTests
    {
        const string Card = "4111111111111111";

        // A lane set up the way SynolixDaemon does it (lanes opened when created, a tcp entry
        // registered as a NetworkDeviceEnumerator) attaches the terminal through the registered
        // factory for its device type ("rba" unless named). The caller uninitializes the kernel.
        internal static MsrDeviceLane AttachLane(RbaTerminal.LoopbackTerminal terminal, int laneId, string deviceType = "rba")
        {
            var attached = new ManualResetEvent(false);
            MsrDeviceLane lane = null;
            EventHandler onCreated = (s, e) =>
            {
                lane = (MsrDeviceLane)s;
                lane.SetLaneOpen(true);
                lane.DeviceAttached += (s2, e2) => attached.Set();
            };
            MsrLibKernel.LaneCreated += onCreated;
            try
            {
                MsrLibKernel.Initialize();
                MsrLibKernel.RegisterMsrDeviceEnumerator(new NetworkDeviceEnumerator("127.0.0.1", terminal.Port, deviceType), laneId);
                Assert.True(attached.WaitOne(30000), "terminal not attached");
                return lane;
            }
            finally
            {
                MsrLibKernel.LaneCreated -= onCreated;
            }
        }

        // The stand-in terminal attaches to a lane; a card read, a swiped payment and a signature
        // then run through the driver.
        [Fact]
        public void LaneAttachesTerminalThenReadsCardTakesPaymentAndSignature()
        {
            var terminal = new RbaTerminal.Terminal(0, Card);
            terminal.Start();
            try
            {
                MsrDeviceLane lane = AttachLane(terminal, 3);
                Assert.Equal(3, lane.LaneId);
                terminal.ChipInserted = true;
                Assert.True((bool)lane.Device.Ioctl(ObviRia.RbaMsrDevice.IOCTL_RBA_GET_CARD_INSERTED, null));

                var read = new List<MsrOperationEventArgs>();
                using (var op = lane.Device.OpenCardReadOperation(new CardReadOptions()))
                {
                    op.Event += (s, e) => read.Add(e);
                    op.Begin();
                    Assert.Equal(MsrOperationRunResult.Complete, op.Run(null, 20000, true));
                }
                Assert.Equal(MsrEventType.CardRead, read[0].EventType);
                Assert.StartsWith(Card + "=", read[0].Track2.ToNativeString());

                var paid = new List<MsrOperationEventArgs>();
                using (var op = lane.Device.OpenPaymentOperation(new PaymentOptions { TenderAmount = 12.34m }))
                {
                    op.Event += (s, e) =>
                    {
                        paid.Add(e);
                        if (e.EventType == MsrEventType.Authorize)
                            ((IAuthorizeEventCallbacks)e.GetEventCallbacks()).ProcessAuthResponse(
                                new HostResponseData { Decision = "ACCEPT", ApprovalCode = "A1B2C3", ApprovedAmount = 12.34m });
                    };
                    op.Begin();
                    Assert.Equal(MsrOperationRunResult.Complete, op.Run(null, 20000, true));
                }
                var auth = paid.Find(e => e.EventType == MsrEventType.Authorize);
                Assert.Equal(12.34m, auth.TransactionAmount);
                Assert.StartsWith(Card + "=", auth.Track2.ToNativeString());
                Assert.Contains(paid, e => e.EventType == MsrEventType.PaymentComplete);
                Assert.Contains("APA1B2C3", terminal.LastAuthorizationReply);

                var signed = new List<MsrOperationEventArgs>();
                using (var op = lane.Device.OpenSigCapOperation(new SigCapOptions { Prompt = "1" }))
                {
                    op.Event += (s, e) => signed.Add(e);
                    op.Begin();
                    Assert.Equal(MsrOperationRunResult.Complete, op.Run(null, 20000, true));
                }
                var sig = signed.Find(e => e.EventType == MsrEventType.SignatureData).SigCapData;
                Assert.False(sig.Suspect);
                Assert.Equal(new[] { "0,20", "30,0", "70,10", "PenUp" }, sig.GetDataPoints().Select(p => p.IsPenUp ? "PenUp" : p.X + "," + p.Y));
            }
            finally
            {
                MsrLibKernel.Uninitialize();
                terminal.Stop();
            }
        }
    }
}
