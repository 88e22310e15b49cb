using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Threading;
using MsrLib;
using MsrLib.Logging;
using WelsaLor;
using WelsaLor.Util;
using Xunit;

namespace Tests
{
    [Collection("MsrLibKernel")]
    public class CpxTests
    {
        const string Card = "4111111111111111";

        // A lane with a "cpx" tcp entry attaches the stand-in CPX terminal through the registered
        // CPX factory (identity, init script with the Vega EMV_INIT); a swiped payment then loads
        // the keys of the gateway's key change (the terminal checks their MAC), reads the card,
        // raises the authorize event and completes with the host's answer, while a reply with a
        // bad LRC is NAKed and sent again. A P2PE terminal's read (6I.) carries no clear
        // track 2 but the masked card number and track 2 encrypted.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LaneAttachesCpxTerminalThenReadsSwipeAndTakesPayment(bool p2pe)
        {
            var terminal = new RbaTerminal.CpxTerminal(0, Card) { P2pe = p2pe };
            terminal.Start();
            try
            {
                MsrDeviceLane lane = RbaTests.AttachLane(terminal, 4, "cpx");
                Assert.Equal("cpx", lane.Device.Properties.Driver);
                Assert.Equal("STANDIN", lane.Device.Properties.AppManufacturer);

                // the idle screen: the device has settled after the attach
                Assert.True(SpinWait.SpinUntil(() => (terminal.LastScreen ?? "").Contains("nice day"), 10000));
                terminal.CorruptNextFrame = true;
                var paid = new List<MsrOperationEventArgs>();
                using (var op = lane.Device.OpenPaymentOperation(new PaymentOptions { TenderAmount = 12.34m }))
                {
                    op.Event += (s, e) =>
                    {
                        paid.Add(e);
                        if (e.EventType == MsrEventType.RequestKeyExchange)
                            ((IKeyExchangeEventCallbacks)e.GetEventCallbacks()).LoadKeys(new FreewayAuthorizeProcessor(new ConfigHelper(
                                new NameValueCollectionConfigProvider(new NameValueCollection())), NullMsrLogger.NullLogger).RequestKeyExchange(new TransactionRequest { StoreId = "S1", TerminalId = "T1" }, e));
                        else if (e.EventType == MsrEventType.Authorize)
                            ((IAuthorizeEventCallbacks)e.GetEventCallbacks()).ProcessAuthResponse(
                                new HostResponseData { Decision = "ACCEPT", ApprovalCode = "A1B2C3", ApprovedAmount = 12.34m });
                    };
                    op.Begin();
                    Assert.Equal(MsrOperationRunResult.Complete, op.Run(null, 20000, true));
                }
                Assert.Equal(1, terminal.NaksReceived);
                var auth = paid.Find(e => e.EventType == MsrEventType.Authorize);
                Assert.Equal(12.34m, auth.TransactionAmount);
                if (p2pe)
                {
                    Assert.Null(auth.Track2);
                    Assert.Equal("411111XXXXXX1111", auth.GetMaskedPan(6, 4, 'X'));
                    Assert.NotEmpty(auth.Track2Encrypted);
                }
                else
                    Assert.StartsWith(Card + "=", auth.Track2.ToNativeString());
                Assert.Contains(paid, e => e.EventType == MsrEventType.PaymentComplete);
                Assert.Contains("APPROVED", terminal.LastScreen);
            }
            finally
            {
                MsrLibKernel.Uninitialize();
                terminal.Stop();
            }
        }

        // A "[Strings:en]" section of the CPX config file gives the strings a script's {NAME} takes.
        [Fact]
        public void ConfigFileStringsAreLoaded()
        {
            var cfg = new ObviRia.CpxMsrDevice.DeviceConfiguration();
            object parser = Activator.CreateInstance(typeof(ObviRia.CpxMsrDevice).GetNestedType("V2ConfigFileParser", BindingFlags.NonPublic), cfg);
            IniFileParser.Parse(new StringReader("[Strings:en]\nGREETING=Hello there\n"),
                (IniFileParserCallback)Delegate.CreateDelegate(typeof(IniFileParserCallback), parser, "ProcessIniEntry"));
            Assert.Equal("Hello there", cfg.ResolveString(0, "GREETING", null));
        }

        // A reboot the terminal accepts (it ACKs the ER. command) goes through.
        [Fact]
        public void RebootTheTerminalAcceptsSucceeds()
        {
            var terminal = new RbaTerminal.CpxTerminal(0, Card);
            terminal.Start();
            try
            {
                MsrDeviceLane lane = RbaTests.AttachLane(terminal, 4, "cpx");
                Assert.True(SpinWait.SpinUntil(() => (terminal.LastScreen ?? "").Contains("nice day"), 10000));
                lane.Device.Reboot();
            }
            finally
            {
                MsrLibKernel.Uninitialize();
                terminal.Stop();
            }
        }
    }
}
