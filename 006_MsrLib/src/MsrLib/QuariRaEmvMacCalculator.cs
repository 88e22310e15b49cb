/*
 * Builds the byte blocks over which a MAC is computed, for a transaction request, a transaction
 * response and a key-load response, each from PaymentState fields. Every builder first checks the
 * fields it needs and throws on missing or malformed values. It then concatenates space-padded
 * text fields in a set order. The request block is built as bytes so that track 2 data is copied
 * as is. The two response blocks are built as text and encoded as ASCII.
 */
using System;
using System.Text;

namespace MsrLib {
    internal abstract class MacCalculator {
        public abstract byte[] GetTransactionRequestMacBlock(PaymentState state);
        public abstract byte[] GetTransactionResponseMacBlock(PaymentState state);

        public abstract byte[] GetKeyLoadResponseMacBlock(PaymentState state);
    }

    internal class QuariRaEmvMacCalculator : MacCalculator {
        /// <summary>
        /// Writes s and then spaces up to totalWidth, so the value is left-justified; "T1" at width
        /// 5 becomes "T1   ". A longer s is written whole, not cut. Null or empty gives totalWidth
        /// spaces.
        /// </summary>
        private static StringBuilder AppendPadLeft(StringBuilder sb, String s, int totalWidth) {
            if (String.IsNullOrEmpty(s)) {
                return sb.Append(' ', totalWidth);
            } //- String is null or empty
            sb.EnsureCapacity(sb.Length + totalWidth);
            sb.Append(s);
            if (s.Length < totalWidth) {
                sb.Append(' ', totalWidth - s.Length);
            } //- Need padding
            return sb;
        } //- AppendPadLeft

        /// <summary>
        /// Right-justifies: spaces come first, then s, so "T1" at width 5 becomes "   T1". Longer
        /// values are not cut.
        /// </summary>
        private static StringBuilder AppendPadRight(StringBuilder sb, String s,
                                                    int totalWidth) {
            if (String.IsNullOrEmpty(s)) {
                return sb.Append(' ', totalWidth);
            } //- String is null or empty

            sb.EnsureCapacity(sb.Length + totalWidth);
            if (s.Length < totalWidth) {
                sb.Append(' ', totalWidth - s.Length);
            } //- Need padding
            sb.Append(s);
            return sb;
        } //- AppendPadRight

        /// <summary>
        /// Byte-builder forms of the text helpers above, with the same padding results. The request
        /// block uses them.
        /// </summary>
        private static ByteArrayBuilder AppendPadLeft(ByteArrayBuilder sb, String s, int totalWidth) {
            if (String.IsNullOrEmpty(s)) {
                return sb.Append(' ', totalWidth);
            } //- String is null or empty
            sb.Append(s);
            if (s.Length < totalWidth) {
                sb.Append(' ', totalWidth - s.Length);
            } //- Need padding
            return sb;
        } //- AppendPadLeft

        private static ByteArrayBuilder AppendPadRight(ByteArrayBuilder sb, String s,
                                                       int totalWidth) {
            if (String.IsNullOrEmpty(s)) {
                return sb.Append(' ', totalWidth);
            } // String is null or empty
            if (s.Length < totalWidth) {
                sb.Append(' ', totalWidth - s.Length);
            } // Need padding
            return sb.Append(s);
        } //- AppendPadRight

        public override byte[] GetTransactionRequestMacBlock(PaymentState bb) {
            const string messageType = "00";
            const string path = "001";

            if (bb == null) {
                throw new ArgumentNullException("bb");
            }
            string terminalID = bb.TerminalId;
            if (String.IsNullOrEmpty(terminalID)) {
                throw new Exception("bb.TerminalId is not set!");
            }

            decimal? finalPaymentAmount = bb.FinalPaymentAmount;
            if (!finalPaymentAmount.HasValue) {
                throw new Exception("FinalPaymentAmount is not set!");
            }

            // The amount in hundredths, later written with F0 so it has no decimal places: 12.34
            // becomes 1234.00 and then "1234".
            decimal amount = finalPaymentAmount.Value * 100;

            string transactionCode;
            // Unspecified counts as a purchase. Any mode other than purchase or return has no
            // code, so the block is not built.
            switch (bb.PaymentMode) {
            case PaymentMode.Unspecified:
            case PaymentMode.Purchase:
                transactionCode = "00";
                break;
            case PaymentMode.Return:
                transactionCode = "04";
                break;
            default:
                throw new Exception("Don't know transaction code for PaymentMode " +
                                    bb.PaymentMode.ToString() + "!");
            } //- switch

            string interacSequenceNumber = bb.InteracSequenceNumber;
            if (interacSequenceNumber == null) {
                throw new Exception("InteracSequenceNumber is not set!");
            } //- interacSequenceNumber == null
            // Only the last 10 characters are used below, so longer values are cut from the left:
            // "123456789012" gives "3456789012".
            if (interacSequenceNumber.Length < 10) {
                throw new Exception("InteracSequenceNumber is invalid (must be at least 10 digits)");
            } //- interacSequenceNumber Length < 10

            byte[] track2;
            int track2Start;
            int track2End;

            // Get the track2 bytes

            if ((track2 = bb.Track2) != null) {
                // At least 3 bytes keep the checks at Length - 2 and Length - 1 in range.
                if (track2.Length < 3) {
                    throw new Exception("I am 99% sure that the value stored in the Track2 field is not correct.");
                } //- Empty Track2 
                track2Start = 0;
                track2End = track2.Length;
                // Sentinels are stripped so the block wraps the data in exactly one ';' and one
                // '?'. A '?' one byte before the end also counts, and the byte after it is
                // dropped: ";1234=5678?X" keeps bytes 1 to 9, "1234=5678".
                if (track2[0] == ';') {
                    track2Start++;
                } //- skip ;
                if (track2[track2End - 2] == '?') {
                    track2End -= 2;
                } else if (track2[track2End - 1] == '?') {
                    track2End--;
                } //- tail is ;
            } else if ((track2 = bb.Track2SredMac) != null) {
                track2Start = 0;
                track2End = track2.Length;
            } else {
                throw new Exception("Neither Track2 nor Track2SredMac is available");
            } //- No track2 

            ByteArrayBuilder sb = new ByteArrayBuilder(38 + track2End - track2Start);

            // Field order: message type, terminal ID padded to 16, transaction code, amount digits
            // with no fixed width, path, the last 10 sequence characters, then track 2 between ';'
            // and '?'.
            sb.Append(messageType);
            AppendPadLeft(sb, bb.TerminalId, 16);
            sb.Append(transactionCode);
            sb.Append(amount.ToString("F0"));
            sb.Append(path).Append(interacSequenceNumber, interacSequenceNumber.Length - 10, 10);
            sb.Append(';');
            sb.Append(track2, track2Start, track2End - track2Start);
            sb.Append('?');
            return sb.ToByteArray();
        } //- GetTransactionRequestMacBlock

        public override byte[] GetTransactionResponseMacBlock(PaymentState bb) {
            const string messageType = "00";

            if (bb == null) {
                throw new ArgumentNullException("bb");
            }
            string terminalID = bb.TerminalId;
            if (String.IsNullOrEmpty(terminalID)) {
                throw new Exception("bb.TerminalId is not set!");
            }

            string transactionCode;
            switch (bb.PaymentMode) {
            case PaymentMode.Unspecified:
            case PaymentMode.Purchase:
                transactionCode = "00";
                break;
            case PaymentMode.Return:
                transactionCode = "04";
                break;
            default:
                throw new Exception("Don't know transaction code for PaymentMode " +
                                    bb.PaymentMode.ToString() + "!");
            } //- switch

            string hostControlData = bb.HostControlData;
            if (String.IsNullOrEmpty(hostControlData)) {
                throw new Exception("HostControlData is missing!");
            }
            // Comma-separated. Field 0 must be GPEH and field 1 is the 3-character bank response
            // code, so "GPEH,000,..." gives "000". Split always returns at least one element, so
            // field 0 exists before the length check.
            string[] hostControlDataParts = hostControlData.Split(',');
            if (hostControlDataParts[0] != "GPEH") {
                throw new Exception("Unexpected HostControlData format code: " + hostControlDataParts[0]);
            }
            if (hostControlDataParts.Length < 2) {
                throw new Exception("Error parsing HostControlData (too few fields)");
            }
            string bankResponseCode = hostControlDataParts[1];
            if (bankResponseCode.Length != 3) {
                throw new Exception("Error parsing HostControlData (BankResponseCode '" + bankResponseCode + "' wrong length)");
            }
            StringBuilder sb = new StringBuilder();

            sb.Append(messageType);
            AppendPadLeft(sb, bb.TerminalId, 16);
            sb.Append(transactionCode);
            sb.Append(bankResponseCode);
            // An empty ApprovalCode still takes 8 spaces.
            AppendPadLeft(sb, bb.ApprovalCode, 8);
            // Each key is appended only when present, so the block's length depends on which keys
            // are set. The key-load block always includes all three, with a missing key becoming
            // 16 spaces.
            if (!String.IsNullOrEmpty(bb.MacKey)) {
                AppendPadLeft(sb, bb.MacKey, 16);
            }
            if (!String.IsNullOrEmpty(bb.FieldKey)) {
                AppendPadLeft(sb, bb.FieldKey, 16);
            }
            if (!String.IsNullOrEmpty(bb.PinKey)) {
                AppendPadLeft(sb, bb.PinKey, 16);
            }
            // ASCII encoding turns any non-ASCII character into '?'.
            return Encoding.ASCII.GetBytes(sb.ToString());
        } //- GetTransactionResponseMacBlock

        public override byte[] GetKeyLoadResponseMacBlock(PaymentState bb) {
            const string messageType = "00";
            const string responseCode = "95";
            const string path = "007";

            if (bb == null) {
                throw new ArgumentNullException("bb");
            }
            string terminalID = bb.TerminalId;
            if (String.IsNullOrEmpty(terminalID)) {
                throw new Exception("bb.TerminalId is not set!");
            }
            // Layout: message type, terminal ID padded to 16, the fixed response code and path,
            // then the MAC, field and PIN keys, each padded to 16.
            StringBuilder sb = new StringBuilder();

            sb.Append(messageType);
            AppendPadLeft(sb, bb.TerminalId, 16);
            sb.Append(responseCode);
            sb.Append(path);
            AppendPadLeft(sb, bb.MacKey, 16);
            AppendPadLeft(sb, bb.FieldKey, 16);
            AppendPadLeft(sb, bb.PinKey, 16);
            return Encoding.ASCII.GetBytes(sb.ToString());
        } //- GetKeyLoadResponseMacBlock
    }
} //- MsrLib
