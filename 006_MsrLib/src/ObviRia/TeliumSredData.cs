/*
 * Holds the result of a card read: masked card details as strings and, for unencrypted reads, the
 * raw tracks as SecretString. FromCleartext fills the masked fields from track2. GetClearPan
 * extracts the PAN from track2 when the read was not encrypted. Dispose clears both tracks.
 */
using System;
using MsrLib;
using FpeLib;

namespace ObviRia
{
    class TeliumSredData : IDisposable
    {
        public bool Success;
        public bool manual;
        public bool cryptflag;
        public string errorMessage;
        public string serviceCode;
        public string first6;
        public string last4;
        public string maskedpan;
        public string languageCode;

        public string iccarddata;
        public string aespan;
        public string lscarddata;
        public string nameOnCard;
        public bool mod10ok;

        public SecretString clearTrack1;
        public SecretString clearTrack2;

        public SecretString GetClearPan()
        {
            return GetClearPan(false);
        }

        /// <summary>
        /// Refuses when cryptflag is set, or when track2 is missing or empty. In those cases it
        /// returns null or throws, depending on nullIfUnavailable.
        /// </summary>
        public SecretString GetClearPan(bool nullIfUnavailable)
        {
            if (cryptflag)
            {
                if (nullIfUnavailable)
                    return null;
                throw new Exception("Cannot get clear PAN, MSR output was encrypted");
            }

            if (clearTrack2 != null && clearTrack2.Length > 0)
                return ExtractPanFromTrack2(clearTrack2, nullIfUnavailable);

            if (nullIfUnavailable)
                return null;
            throw new Exception("Cannot get clear PAN, track2 is not present");
        }

        private static SecretString ExtractPanFromTrack2(SecretString track2, bool nullIfUnavailable)
        {
            return MsrPaymentUtil.ExtractPanFromTrack2(track2, nullIfUnavailable);
        }

        /// <summary>
        /// Track2 is split at '=', and the PAN-derived fields are filled only when '=' is past
        /// index 10. For example, a 16-digit PAN puts '=' at 16, so first6 is characters 0-5, last4
        /// is 12-15, and serviceCode is 21-23, five characters after '='. languageCode is read only
        /// when track2 is exactly 37 characters long. track2 must not be null.
        /// </summary>
        public static TeliumSredData FromCleartext(SecretString track1, SecretString track2)
        {
            var sd = new TeliumSredData();
            sd.clearTrack1 = track1;
            sd.clearTrack2 = track2;
            sd.cryptflag = false;
            sd.errorMessage = null;

            int pos = track2.IndexOf('=');
            if (pos > 10)
            {
                if (pos >= 6)
                    sd.first6 = track2.Substring(0, 6);

                if (pos > 4)
                    sd.last4 = track2.Substring(pos - 4, 4);

                sd.maskedpan = track2.GetMasked(0, pos, 6, 4, '0');

                if (pos + 5 + 3 <= track2.Length)
                {
                    sd.serviceCode = track2.Substring(pos + 5, 3);

                    if (track2.Length == 37)
                    {
                        sd.languageCode = track2.Substring(35, 2);
                    }
                }
            }

            return sd;
        }

        /// <summary>
        /// Clears each track's contents before dropping the reference; a second call finds both
        /// null and does nothing.
        /// </summary>
        public void Dispose()
        {
            if (clearTrack2 != null)
            {
                clearTrack2.Clear();
                clearTrack2 = null;
            }
            if (clearTrack1 != null)
            {
                clearTrack1.Clear();
                clearTrack1 = null;
            }
        }
    }
}
