/*
 * Collects card-read data into a Pos and a Card, plus copies of some fields as top-level
 * properties, from either an MsrOperationEventArgs or a CardDataBlock. The two sources fill
 * different subsets. The event-args path sets the AVS fields, transaction amount and MagicCookie
 * but leaves card at its defaults. The CardDataBlock path fills card and extra Pos fields such as
 * caps, cardPresent and track3, but no AVS, amount or cookie. MsrType and TrackKsn are kept both
 * on the object and inside pos.
 */
using Freeway.Clients.SoapWebReference;

namespace WelsaLor
{
    public class CardSwipeEvents
    {
        public decimal? TransactionAmount { get; set; }
        public string MagicCookie { get; set; }

        public Pos pos = new Pos();
        public Card card = new Card();
        public CardSwipeEvents(MsrLib.MsrOperationEventArgs e)
        {
            AvsStreet = e.AvsStreet;
            AvsZip = e.AvsZip;
            CardType = e.CardType;
            PinBlock = e.PinBlock;
            PinKsn = e.PinKsn;
            pos.track1 = e.GetTrack1String();
            pos.track1e = e.Track1Encrypted;
            pos.track1len = e.GetTrack1PlaintextLengthString();
            pos.track2 = e.GetTrack2String();
            pos.track2e = e.Track2Encrypted;
            pos.track2len = e.GetTrack2PlaintextLengthString();
            pos.tracke = e.TrackBothEncrypted;
            pos.entryMode = e.GetEntryModeString();
            pos.encMode = e.GetEncryptionModeString();
            pos.chipData = e.GetChipDataString();
            // The chained assignment stores one value in pos and in the property, so the two are
            // equal at construction; later changes to either are not mirrored.
            MsrType = pos.msrType = e.MsrType;
            TrackKsn = pos.trackKsn = e.TrackKsn;

            pos.fallbackReason = e.GetFallbackReasonString();

            TransactionAmount = e.TransactionAmount;
            MagicCookie = e.MagicCookie;
        }

        public CardSwipeEvents() { }

        public string AvsStreet { get; set; }
        public string AvsZip { get; set; }
        public string CardType { get; set; }
        public string PinBlock { get; set; }
        public string PinKsn { get; set; }
        public string MsrType { get; set; }
        public string TrackKsn { get; set; }
        public CardSwipeEvents(CardDataBlock cdb)
        {
            // Replaces the default Pos built by the field initializer; MsrType and TrackKsn below
            // are read back from it.
            pos = GetPosObject(cdb);

            card.accountType = cdb[CardDataField.accountType];
            CardType = card.cardType = cdb[CardDataField.cardType];
            PinBlock = card.pinBlock = cdb[CardDataField.pinBlock];
            PinKsn = card.pinKsn = cdb[CardDataField.pinKsn];
            MsrType = pos.msrType;
            TrackKsn = pos.trackKsn;
        }
        /// <summary>
        /// Copies each CardDataField entry one-to-one into a fresh Pos, storing whatever the
        /// indexer returns for each field as is.
        /// </summary>
        private static Pos GetPosObject(CardDataBlock emsrData)
        {
            Pos pos = new Pos();

            pos.entryMode = emsrData[CardDataField.entryMode];
            pos.caps = emsrData[CardDataField.deviceCaps];
            pos.cardPresent = emsrData[CardDataField.cardPresent];
            pos.chipData = emsrData[CardDataField.emvData];
            pos.issuerScriptResults = emsrData[CardDataField.issuerScriptResults];
            pos.fallbackReason = emsrData[CardDataField.fallbackReason];
            pos.encMode = emsrData[CardDataField.encMode];
            pos.msrType = emsrData[CardDataField.msrType];
            pos.track1 = emsrData[CardDataField.track1];
            pos.track1e = emsrData[CardDataField.track1e];
            pos.track1len = emsrData[CardDataField.track1len];
            pos.track2 = emsrData[CardDataField.track2];
            pos.track2e = emsrData[CardDataField.track2e];
            pos.track2len = emsrData[CardDataField.track2len];
            pos.track3 = emsrData[CardDataField.track3];
            pos.tracke = emsrData[CardDataField.tracke];
            pos.trackKsn = emsrData[CardDataField.trackKsn];

            return pos;
        }
    }

}
