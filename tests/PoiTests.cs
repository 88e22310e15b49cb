using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml.Serialization;
using MsrLib;
using MsrLib.Logging;
using WelsaLor;
using WelsaLor.Logging;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The agent as FCCClient starts it, with lane 1 of LaneConfig.xml on the stand-in RBA
    /// terminal and the direct POI commands on a free HTTP port; shared by the tests of one class.
    /// </summary>
    public sealed class PoiAgentFixture : IDisposable
    {
        public readonly RbaTerminal.Terminal Terminal = new RbaTerminal.Terminal(0, "4111111111111111");
        public readonly string Url;
        readonly string _laneConfig = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LaneConfig.xml");
        readonly SynolixDaemon _daemon;

        public PoiAgentFixture()
        {
            Terminal.Start();
            File.WriteAllText(_laneConfig, "<laneConfigMap><lanes><lane id=\"1\" type=\"tcp\" ipAddress=\"127.0.0.1\" port=\""
                + Terminal.Port + "\" deviceType=\"rba\" /></lanes></laneConfigMap>");
            int httpPort = ListenerTests.FreePort();
            Url = "http://127.0.0.1:" + httpPort + "/poi/";
            _daemon = new SynolixDaemon(new WelsaLorLogger("main", MsrLogLevel.Information, true), new NameValueCollection
            {
                { "multiLaneMode", "true" }, { "listenAddress", "127.0.0.1" }, { "listenPort", httpPort.ToString() },
            });
            for (int i = 0; i < 300 && MsrLibKernel.GetLane(1, false)?.Device == null; i++)
                Thread.Sleep(100);
        }

        /// <summary>
        /// POSTs the request's XML to /poi/&lt;verb&gt; and reads the answer as TResponse.
        /// </summary>
        public TResponse Post<TResponse>(string verb, string xml)
        {
            var client = new WebClient();
            client.Headers["Content-Type"] = "application/xml";
            string reply = client.UploadString(Url + verb, xml);
            return (TResponse)new XmlSerializer(typeof(TResponse)).Deserialize(new StringReader(reply));
        }

        public void Dispose()
        {
            _daemon.Stop();
            File.Delete(_laneConfig);
            Terminal.Stop();
        }
    }

    // The direct POI verbs as the agent serves them: SynolixWebServer hands each request to the
    // dispatcher, which runs it on the driver of the lane's device ("rba": RbaPoiDriver).
    [Collection("MsrLibKernel")]
    public class PoiTests : IClassFixture<PoiAgentFixture>
    {
        readonly PoiAgentFixture _agent;

        public PoiTests(PoiAgentFixture agent)
        {
            _agent = agent;
            Assert.NotNull(MsrLibKernel.GetLane(1, false)?.Device);
        }

        [Fact]
        public void FormEntryShowsTheFormWithItsPlaceholdersAndReturnsTheKey()
        {
            _agent.Terminal.KeyedInput = "7";
            var rsp = _agent.Post<FormEntryResponse>("formEntry", "<formEntryRequest><laneId>1</laneId><formId>MSG.K3Z</formId>"
                + "<timeout>20000</timeout><placeholders><ph id=\"PROMPTLINE1\" value=\"Press a key\" /></placeholders></formEntryRequest>");
            Assert.Null(rsp.Decision);
            Assert.Equal(1, rsp.LaneId);
            Assert.Equal("7", rsp.data);
            Assert.Equal("24.MSG.K3Z\x1CTPROMPTLINE1,Press a key", _agent.Terminal.LastDisplay);
        }

        [Fact]
        public void LineDisplayIsNotSupportedOnRba()
        {
            var rsp = _agent.Post<LineDisplayResponse>("lineDisplay", "<lineDisplayRequest><laneId>1</laneId></lineDisplayRequest>");
            Assert.Equal(new[] { "R", "3140" }, new[] { rsp.Decision, rsp.ErrorCode });
        }

        [Fact]
        public void SigCapReturnsThePointsInTheRequestedFormat()
        {
            var rsp = _agent.Post<SigCapResponse>("sigCap", "<sigCapRequest><laneId>1</laneId><sigFormat>scd1</sigFormat>"
                + "<timeout>20000</timeout><prompt>1</prompt></sigCapRequest>");
            Assert.Null(rsp.Decision);
            Assert.Equal(SignatureFormatType.scd1, rsp.sigFormat);
            string points = System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(rsp.signature));
            Assert.StartsWith("SCD1:", points);
            Assert.EndsWith(":0,20;30,0;70,10;-1,-1", points);
        }

        // As a lane asks for a tip before a sale: "Other" on the preset form (button 4) leads to
        // the keypad entry, whose cents are the tip.
        [Fact]
        public void TipPromptGoesFromThePresetsToATypedAmount()
        {
            _agent.Terminal.KeyedInput = "4";
            var driver = SynolixDispatcher.GetPoiDriver(MsrLibKernel.GetLane(1, false).Device);
            var tip = driver.PromptForTip(new PromptForTipRequest { BaseAmount = 20m, Timeout = 20000,
                Value1 = new TipLabelAndValue(15), Value2 = new TipLabelAndValue(18), Value3 = new TipLabelAndValue(20) });
            Assert.Equal(0.04m, tip);
            Assert.StartsWith("21.", _agent.Terminal.LastDisplay);
        }
    }
}
