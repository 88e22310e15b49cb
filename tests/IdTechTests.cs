using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MsrLib;
using Xunit;

namespace Tests
{
    [Collection("MsrLibKernel")]
    public class IdTechTests
    {
        const string Track1 = "%B411111******1111^STANDIN/TEST CARD^2912*****?";
        const string Track2 = ";411111******1111=2912*****?";
        const int Enciphered = (47 + 28 + 7) / 8 * 8;

        // An ID TECH SecureMag (0ACD:2510) reported by an enumerator gets the simple driver through
        // the kernel's factories; during a card read a report in a format the reader does not
        // send (0x81) is refused, and the encrypted swipe (format 0x87) that follows is the read.
        [Fact]
        public void SecureMagSwipeIsCardReadAndUnknownFormatIsRefused()
        {
            var reader = new SecureMag();
            var attached = new ManualResetEvent(false);
            MsrDeviceLane lane = null;
            EventHandler onCreated = (s, e) =>
            {
                lane = (MsrDeviceLane)s;
                lane.DeviceAttached += (s2, e2) => attached.Set();
            };
            MsrLibKernel.LaneCreated += onCreated;
            try
            {
                MsrLibKernel.Initialize();
                MsrLibKernel.RegisterMsrDeviceEnumerator(new OneDeviceEnumerator(new EnumeratedHidDevice(reader)), 5);
                Assert.True(attached.WaitOne(10000), "reader not attached");
                Assert.Equal("simple", lane.Device.Properties.Driver);
                Assert.Equal("SM100200", lane.Device.Properties.AppSerialNumber);

                var read = new List<MsrOperationEventArgs>();
                using (var op = lane.Device.OpenCardReadOperation(new CardReadOptions()))
                {
                    op.Event += (s, e) => read.Add(e);
                    op.Begin();
                    reader.Swipe(Report(0x81));
                    reader.Swipe(Report(0x87));
                    Assert.Equal(MsrOperationRunResult.Complete, op.Run(null, 10000, true));
                }
                var swipe = Assert.Single(read);
                Assert.Equal(MsrEventType.CardRead, swipe.EventType);
                Assert.Equal(Track1, swipe.Track1Masked);
                Assert.Equal(Track2, swipe.Track2Masked);
                Assert.True(swipe.Encrypted);
                Assert.Equal("tdes", swipe.EncryptionMode);
                Assert.Equal(Enciphered * 2, swipe.TrackBothEncrypted.Length);
                Assert.Equal("ffff9876543210e00001", swipe.TrackKsn);
                Assert.Null(swipe.Track2);
            }
            finally
            {
                MsrLibKernel.LaneCreated -= onCreated;
                MsrLibKernel.Uninitialize();
            }
        }

        /// <summary>
        /// Report id, STX, length (little-endian), format, card type, track mask, track lengths,
        /// encryption flags (TDES, KSN present), the masked tracks, both tracks enciphered (padded
        /// to 8 bytes), the KSN, then LRC, checksum and ETX.
        /// </summary>
        internal static byte[] Report(byte format)
        {
            var body = new List<byte> { format, 0x80, 0x03, (byte)Track1.Length, (byte)Track2.Length, 0, 0x41 };
            body.AddRange(Encoding.ASCII.GetBytes(Track1 + Track2));
            body.AddRange(new byte[Enciphered]);
            body.AddRange(new byte[] { 0xFF, 0xFF, 0x98, 0x76, 0x54, 0x32, 0x10, 0xE0, 0x00, 0x01 });
            var report = new List<byte> { 0, 0x02, (byte)body.Count, (byte)(body.Count >> 8) };
            report.AddRange(body);
            report.AddRange(new byte[] { 0, 0, 0x03 });
            return report.ToArray();
        }

        internal sealed class OneDeviceEnumerator : IMsrDeviceEnumerator
        {
            readonly EnumeratedDevice _device;
            IMsrDeviceEnumeratorCallbacks _callbacks;

            public OneDeviceEnumerator(EnumeratedDevice device) { _device = device; }
            public void SetCallbackObject(IMsrDeviceEnumeratorCallbacks callbacks) { _callbacks = callbacks; }
            public void Start() { ThreadPool.QueueUserWorkItem(_ => _callbacks.DeviceAttached(_device)); }
            public EnumeratedDeviceCollection FindDevices(bool manuallyTriggered) { return null; }
            public void Stop() { }
        }

        /// <summary>
        /// The reader's HID side: input reports the test queues, and a feature report answer
        /// (ACK, STX, field, length, value, ETX, LRC) to a get-field request for the serial number.
        /// </summary>
        internal sealed class SecureMag : IHidDevice, IHidDeviceInfo
        {
            readonly BlockingCollection<byte[]> _reports = new BlockingCollection<byte[]>();
            byte _field;

            public void Swipe(byte[] report) { _reports.Add(report); }

            public int VendorId { get { return 0x0ACD; } }
            public int ProductId { get { return 0x2510; } }
            public string DevicePath { get { return "hid:0acd:2510"; } }
            public int Revision { get { return 1; } }
            public string GetManufacturerName() { return "ID TECH"; }
            public string GetProductName() { return "SecureMag"; }
            public string GetSerialNumber() { return null; }
            public int FeatureReportByteLength { get { return 64; } }
            public int OutputReportByteLength { get { return 0; } }
            public int InputReportByteLength { get { return 256; } }
            public int Usage { get { return 1; } }
            public int UsagePage { get { return 0xFF00; } }
            public event EventHandler DeviceRemoved { add { } remove { } }
            public IHidDevice Open() { return this; }

            public IAsyncResult BeginReadInputReport(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
            {
                var read = Task.Factory.StartNew(s =>
                {
                    byte[] report = _reports.Take();
                    Array.Copy(report, 0, buffer, offset, Math.Min(count, report.Length));
                    return report.Length;
                }, state);
                read.ContinueWith(t => callback(t));
                return read;
            }

            public int EndReadInputReport(IAsyncResult asyncResult) { return ((Task<int>)asyncResult).Result; }

            public bool SetFeatureReport(byte[] buffer)
            {
                if (buffer[2] == 0x52)
                    _field = buffer[3];
                return true;
            }

            public bool GetFeatureReport(byte[] buffer, out int nRead)
            {
                byte[] value = _field == 78 ? new byte[] { 8 }.Concat(Encoding.ASCII.GetBytes("SM100200")).ToArray() : new byte[] { 0 };
                var reply = new List<byte> { 0x06, 0x02, _field, (byte)value.Length };
                reply.AddRange(value);
                reply.Add(0x03);
                reply.Add(reply.Skip(1).Aggregate((byte)0, (a, b) => (byte)(a ^ b)));
                reply.CopyTo(buffer, 1);
                nRead = reply.Count;
                return true;
            }

            public void FlushQueue() { }
            public int ReadInputReport(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
            public void WriteOutputReport(byte[] data, int offset, int count) { throw new NotSupportedException(); }
            public byte[] GetFeatureReport(byte reportId) { throw new NotSupportedException(); }
            public void Dispose() { _reports.CompleteAdding(); }
        }
    }
}
