using System.Text;
using System.Threading;
using MsrLib;
using WelsaLor;
using Xunit;

namespace Tests
{
    public class PaymentStateTests
    {
        // The POI drivers run a device operation through RunSingleEventOperation called as an
        // extension; it returns the operation's last event once the payment has ended.
        [Fact]
        public void SingleEventOperationEndsWithTheLastEvent()
        {
            var op = new MsrOperationTests.SwipeDevice().OpenPaymentOperation(new PaymentOptions());
            SingleEventOperationResult r = op.RunSingleEventOperation(CancellationToken.None, 5000);
            Assert.False(r.Timeout);
            Assert.NotNull(r.Event);
            Assert.NotEqual(MsrEventType.CardRead, r.Event.EventType);
        }

        // A card read fills the masked number from its track 2, and a later gift-card event does
        // not overwrite it.
        [Fact]
        public void CardReadEventMasksTheCardNumberOnce()
        {
            var op = new MsrOperationTests.SwipeDevice().OpenPaymentOperation(new PaymentOptions());
            var psd = new PaymentStateData();
            psd.Update(op, new MsrOperationEventArgs(new MsrOperationEventFields { EventType = MsrEventType.CardRead, Track2 = (SecretString)Encoding.ASCII.GetBytes("4111111111111111=2512101") }, false));
            psd.Update(op, new MsrOperationEventArgs(new MsrOperationEventFields { EventType = MsrEventType.CardRead, CardType = "gc", Track2 = (SecretString)Encoding.ASCII.GetBytes("6036281111111111=2512101") }, false));
            Assert.Equal("411111XXXXXX1111", psd.MaskedCardNumber);
            Assert.Equal("************1111", psd.MaskedLast4Stars);
            Assert.Equal("gc", psd.CardType);
        }
    }
}
