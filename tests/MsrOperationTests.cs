using System.Threading;
using MsrLib;
using Xunit;

namespace Tests
{
    public class MsrOperationTests
    {
        // A device that reads a card during the payment and asks for authorization the way the
        // drivers do: a card-read event with CardReadEventCallbacks, then an Authorize event.
        internal class SwipeDevice : MsrDeviceDriverBase
        {
            public string ForcedCardType;
            public HostResponseData HostResponse;
            public SwipeDevice() : base(new MsrDeviceCreateParams()) { }
            public override PaymentState BeginPayment(PaymentOptions p)
            {
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    var cb = new CardReadEventCallbacks(CurrentOperation, LogTarget);
                    cb.EventComplete += c =>
                    {
                        ForcedCardType = ((CardReadEventCallbacks)c).NewPaymentOptions?.ForceCardType;
                        OnOperationEvent(new MsrOperationEventFields { EventType = MsrEventType.Authorize, NotificationType = MsrEventNotificationType.ResponseRequired });
                    };
                    OnOperationEvent(new MsrOperationEventFields { EventType = MsrEventType.CardRead, NotificationType = MsrEventNotificationType.Informational, EventCallbacks = cb });
                });
                return new PaymentState();
            }
            public override HostResponseStatus ProcessHostResponse(HostResponseData r)
            {
                HostResponse = r;
                // The device's answer comes back on its own thread.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    OnOperationEvent(new MsrOperationEventFields { EventType = MsrEventType.PaymentComplete, NotificationType = MsrEventNotificationType.OneWay, Result = MsrOperationResult.Success });
                    SetStateIdle();
                });
                return HostResponseStatus.Success;
            }
            public override void CancelPayment() { SetStateIdle(); }
            // What the driver does when its operation is over takes a moment (RBA stops its watchdog).
            public bool Released;
            protected override void AfterCurrentOperationCompleted(IMsrOperation operation) { Thread.Sleep(100); Released = true; }
            public override string DevicePath => "test";
            public override void PreInitialize() { }
            public override void GetIdentity(MsrDeviceProperties identity) { }
            public override void Initialize(bool laneOpen) { }
            public override MsrDeviceFeatureStatus IsFeatureSupported(MsrDeviceFeature feature) => MsrDeviceFeatureStatus.Unknown;
            public override void RequestRead(CardReadOptions options) { }
            public override void CancelRequestRead() { }
            public override bool KeysNeeded => false;
            public override bool LoadKeys(HostResponseData result) => false;
            public override bool BeginKeyExchange(bool force) => false;
        }

        [Fact]
        public void PaymentEventsReachTheCallerAndItsAnswersReachTheDevice()
        {
            var dev = new SwipeDevice();
            var op = dev.OpenPaymentOperation(new PaymentOptions());
            var auth = new HostResponseData();
            op.Event += (s, e) =>
            {
                if (e.EventType == MsrEventType.CardRead)
                    ((ICardReadEventCallbacks)e.GetEventCallbacks()).UpdatePaymentOptions(new PaymentOptions { ForceCardType = "gc" });
                else if (e.EventType == MsrEventType.Authorize)
                    ((IAuthorizeEventCallbacks)e.GetEventCallbacks()).ProcessAuthResponse(auth);
            };
            op.Begin();
            Assert.Equal(MsrOperationRunResult.Complete, op.Run(null, 5000, true));
            Assert.Equal("gc", dev.ForcedCardType);
            Assert.Same(auth, dev.HostResponse);
            // The device is free for the next operation once the caller sees the end.
            Assert.Null(dev.CurrentOperation);
            Assert.True(dev.Released);
        }

        [Fact]
        public void UnansweredAuthorizeAbortsThePayment()
        {
            var dev = new SwipeDevice();
            var op = dev.OpenPaymentOperation(new PaymentOptions());
            op.Begin();
            Assert.Equal(MsrOperationRunResult.Complete, op.Run(null, 5000, true));
            Assert.Null(dev.HostResponse);
            Assert.True(op.AsyncCompleted);
        }
    }
}
