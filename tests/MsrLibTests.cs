using System;
using System.Linq;
using MsrLib;
using OperaServiceLibrary.SyroLix;
using Xunit;

namespace Tests
{
    [Collection("MsrLibKernel")]
    public class MsrLibTests
    {
        class TestLane : MsrDeviceLane
        {
            public TestLane(MsrDeviceLaneCreateParams cp) : base(cp) { }
        }

        [Fact]
        public void KernelCreatesLaneThroughFactoryAndHandsItBackNextTime()
        {
            int made = 0, announced = 0;
            EventHandler onCreated = (s, e) => announced++;
            MsrLibKernel.LaneFactory = cp => { made++; return new TestLane(cp); };
            MsrLibKernel.LaneCreated += onCreated;
            try
            {
                Assert.Null(MsrLibKernel.GetLane(77, false));
                MsrDeviceLane lane = MsrLibKernel.GetLane(77, true);
                Assert.IsType<TestLane>(lane);
                Assert.Equal(77, lane.LaneId);
                Assert.Same(lane, MsrLibKernel.GetLane(77, false));
                Assert.Same(lane, MsrLibKernel.GetLane(77, true));
                Assert.Equal(1, made);
                Assert.Equal(1, announced);
                Assert.Contains(lane, MsrLibKernel.GetAllLanes());
            }
            finally
            {
                MsrLibKernel.LaneCreated -= onCreated;
                MsrLibKernel.LaneFactory = null;
                MsrLibKernel.Uninitialize();
            }
        }

        static byte[] Hex(string s)
        {
            s = s.Replace(" ", "");
            return Enumerable.Range(0, s.Length / 2).Select(i => Convert.ToByte(s.Substring(i * 2, 2), 16)).ToArray();
        }

        [Fact]
        public void EmvTlvParsesIntoChipDataAndSerializesBack()
        {
            // Amount 12.34 (n12), track 2 equivalent (cn, 'D' separator, 'F' pad), and a
            // 130-byte value whose length needs the long form 81 82.
            string big = "DF01 81 82" + string.Concat(Enumerable.Repeat("AB", 130));
            byte[] tlv = Hex("9F02 06 000000001234 57 0D 4111111111111111D25121010F " + big);

            var cd = new ChipData(tlv, false);
            Assert.Equal(3, cd.Count);
            Assert.Equal(130, cd[0xDF01].Value.Length);

            var f = new MsrEventFields();
            MsrLibUtil.ParseChipData(f, cd);
            Assert.Equal(12.34m, f.TransactionAmount);
            Assert.Equal(12.34m, ChipDataElement.CreateBin(0x81, 1234, 4).GetBinValue(2)); // amount, binary
            Assert.Equal("4111111111111111=25121010", f.Track2.ToNativeString());

            Assert.Equal(tlv, cd.SerializeTLV());
        }

        [Fact]
        public void SecretStringMasksCardNumberAsCallersExpect()
        {
            var track2 = (SecretString)System.Text.Encoding.ASCII.GetBytes(";4111111111111111=25121010000000000000?");
            Assert.Equal("411111XXXXXX1111", MsrPaymentUtil.GetMaskedPanFromTrack2(track2, 'X', 6, 4));
            Assert.Equal("XXXXXXXXXXXX1111", MsrPaymentUtil.GetMaskedPanFromTrack2(track2, 'X', 0, 4));
            // The Telium form: mask in place up to the separator.
            Assert.Equal("4111110000001111", track2.GetMasked(1, 16, 6, 4, '0'));
            // Too short to mask: returned whole.
            Assert.Equal("1234", MsrPaymentUtil.GetMaskedPan((SecretString)System.Text.Encoding.ASCII.GetBytes("1234"), 'X', 6, 4));

            track2.Dispose();
            Assert.Equal(0, track2.Length);
        }
    }
}
