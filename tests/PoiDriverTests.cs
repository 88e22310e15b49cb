using System;
using System.Linq;
using System.Threading;
using MsrLib;
using WelsaLor;
using WelsaLor.PoiDrivers;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A kernel lane attached to the stand-in RBA terminal, shared by the tests of one class.
    /// </summary>
    public sealed class RbaLaneFixture : IDisposable
    {
        public readonly RbaTerminal.Terminal Terminal = new RbaTerminal.Terminal(0, "4111111111111111");
        public MsrDeviceLane Lane;

        public RbaLaneFixture()
        {
            Terminal.Start();
            var attached = new ManualResetEvent(false);
            EventHandler onCreated = (s, e) =>
            {
                Lane = (MsrDeviceLane)s;
                Lane.SetLaneOpen(true);
                Lane.DeviceAttached += (s2, e2) => attached.Set();
            };
            MsrLibKernel.LaneCreated += onCreated;
            MsrLibKernel.Initialize();
            MsrLibKernel.RegisterMsrDeviceEnumerator(new NetworkDeviceEnumerator("127.0.0.1", Terminal.Port, "rba"), 4);
            bool ok = attached.WaitOne(30000);
            MsrLibKernel.LaneCreated -= onCreated;
            if (!ok)
            {
                Dispose();
                throw new System.TimeoutException("terminal not attached");
            }
        }

        public void Dispose()
        {
            MsrLibKernel.Uninitialize();
            Terminal.Stop();
        }
    }

    // The POI verbs as the dispatcher runs them: the driver chosen for an "rba" device, on the
    // lane's device.
    [Collection("MsrLibKernel")]
    public class PoiDriverTests : IClassFixture<RbaLaneFixture>
    {
        readonly RbaLaneFixture _lane;
        readonly PoiDriver _driver;

        public PoiDriverTests(RbaLaneFixture lane)
        {
            _lane = lane;
            Assert.Equal("rba", lane.Lane.Device.Properties.Driver);
            _driver = new RbaPoiDriver(lane.Lane.Device);
        }

        [Fact]
        public void DevInfoListsTheTerminalsIdentity()
        {
            var rsp = (DevInfoResponse)_driver.DevInfo(new DevInfoRequest { LaneId = 4 });
            Assert.Null(rsp.Decision);
            Assert.Equal(4, rsp.LaneId);
            Assert.Contains(rsp.attributes, a => a.value == "80000001");
        }

        [Fact]
        public void LineDisplayIsNotSupportedOnRba()
        {
            var rsp = _driver.LineDisplay(new LineDisplayRequest());
            Assert.IsType<LineDisplayResponse>(rsp);
            Assert.Equal(new[] { "R", "3140" }, new[] { rsp.Decision, rsp.ErrorCode });
        }

        [Fact]
        public void FormEntryShowsTheFormWithItsPlaceholdersAndReturnsTheKey()
        {
            _lane.Terminal.KeyedInput = "7";
            var req = new FormEntryRequest { formId = "MSG.K3Z", timeout = 20000,
                placeholders = new[] { new FormPlaceholder { id = "PROMPTLINE1", value = "Press a key" } } };
            var rsp = (FormEntryResponse)_driver.FormEntry(req);
            Assert.Null(rsp.Decision);
            Assert.Equal("7", rsp.data);
            Assert.Equal("24.MSG.K3Z\x1CTPROMPTLINE1,Press a key", _lane.Terminal.LastDisplay);
        }

        // "Other" on the preset form (button 4) leads to the keypad entry, whose cents are the tip.
        [Fact]
        public void TipPromptGoesFromThePresetsToATypedAmount()
        {
            _lane.Terminal.KeyedInput = "4";
            var tip = _driver.PromptForTip(new PromptForTipRequest { BaseAmount = 20m, Timeout = 20000,
                Value1 = new TipLabelAndValue(15), Value2 = new TipLabelAndValue(18), Value3 = new TipLabelAndValue(20) });
            Assert.Equal(0.04m, tip);
            Assert.StartsWith("21.", _lane.Terminal.LastDisplay);
        }

        [Fact]
        public void SigCapReturnsThePointsInTheRequestedFormat()
        {
            var rsp = (SigCapResponse)_driver.SigCap(new SigCapRequest { prompt = "1", sigFormat = SignatureFormatType.scd1, timeout = 20000 });
            Assert.Null(rsp.Decision);
            Assert.Equal(SignatureFormatType.scd1, rsp.sigFormat);
            Assert.StartsWith("SCD1:", rsp.signature);
            Assert.EndsWith(":0,20;30,0;70,10;-1,-1", rsp.signature);
        }
    }
}
