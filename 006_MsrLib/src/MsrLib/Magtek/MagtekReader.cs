using System;
using System.IO;
using System.Text;
using System.Threading;
using MsrLib;
using SimpleMsrLib;

namespace MsrLib.Magtek
{
    /// <summary>
    /// MagTek HID swipe readers (vendor id 0x0801). Each swipe is one input report: after the
    /// report id, the decode status and the length of tracks 1-3, the card encode type, then
    /// each track's text in a field of 110 bytes. A track whose decode status is not 0 is left out.
    /// </summary>
    internal class MagtekReader : HidCardReader
    {
        private const int MagtekVendorId = 0x0801;
        private const int TrackFieldLength = 110;
        private const int TrackDataStart = 8;

        protected MagtekReader(IHidDevice dev, TextWriter debugWriter) : base(dev, debugWriter)
        {
        }

        public static bool IsKnownReader(IHidDeviceCommon dev, HidCardReaderMode mode)
        {
            return dev.VendorId == MagtekVendorId && (mode == HidCardReaderMode.HID || mode == HidCardReaderMode.Unknown);
        }

        /// <summary>
        /// Opens the reader and starts reading swipes on a background thread, which ends when the
        /// device is disposed or removed.
        /// </summary>
        public static MagtekReader Create(IHidDevice dev, TextWriter debugWriter)
        {
            var reader = new MagtekReader(dev, debugWriter);
            var thread = new Thread(reader.ReadSwipes);
            thread.IsBackground = true;
            thread.Start();
            return reader;
        }

        private void ReadSwipes()
        {
            try
            {
                IHidDevice d;
                while ((d = dev) != null)
                {
                    byte[] report = new byte[d.InputReportByteLength];
                    if (d.ReadInputReport(report, 0, report.Length) <= 0)
                        return;
                    var fields = ParseInputReport(report);
                    if (fields == null)
                    {
                        LogMessage(MsrLib.Logging.MsrLogLevel.Error, "Unable to parse MagTek input report");
                        continue;
                    }
                    OnCardSwiped(new CardSwipedEventArgs(fields));
                }
            }
            catch (ObjectDisposedException) { }
            catch (IOException) { }
        }

        public static CardSwipedEventFields ParseInputReport(byte[] report)
        {
            if (report.Length < TrackDataStart + 3 * TrackFieldLength)
                return null;
            var fields = new CardSwipedEventFields();
            fields.Track1 = GetTrack(report, 0);
            fields.Track2 = GetTrack(report, 1);
            fields.Track3 = GetTrack(report, 2);
            if (fields.Track1 == null && fields.Track2 == null)
                return null;
            return fields;
        }

        private static string GetTrack(byte[] report, int track)
        {
            int len = report[4 + track];
            if (report[1 + track] != 0 || len == 0 || len > TrackFieldLength)
                return null;
            return Encoding.ASCII.GetString(report, TrackDataStart + track * TrackFieldLength, len);
        }

        public override string GetSerialNumber()
        {
            return dev.GetSerialNumber();
        }
    }
}
