/*
 * Wraps a parsed credit request and uses its entry mode to decide whether field 5 holds a
 * hand-keyed account number or track 2 data. The constructor builds a masked copy of the message
 * and attaches it to the raw message, so the raw message's trace output shows the masked copy. The
 * request conversion adds a credit-specific merchant reference code.
 */
namespace OperaServiceLibrary.NordaRex
{
    using WelsaLor;

    public class PCCCreditMessage : PCCRequestBase
    {
        /// <summary>
        /// Indexed by the numeric entry mode, so 0 is manual, 1 swiped and 2 rfid; any mode outside
        /// that range gives a null name.
        /// </summary>
        public static readonly string[] EntryModeNames = { "manual", "swiped", "rfid" };

        int entryMode;
        public string EntryModeName
        {
            get
            {
                if (entryMode < 0 || entryMode >= EntryModeNames.Length) return null;
                return EntryModeNames[entryMode];
            }
        }

        public PCCCreditMessage(IMessage rawmsg)
            : base(rawmsg)
        {
            // int.Parse throws if field 2 is not a whole number, so construction fails for such
            // messages.
            entryMode = int.Parse(m.Fields[2]);

            // Clone copies the field array, so masking the copy leaves the original field 5
            // unchanged for the request conversion.
            PCCMessage sanitized = m.Clone();

            if (sanitized.Fields[5] != "*")
            {
                //Some fields apparently contain the full account number, which we need to conceal
                if (entryMode == 0)
                {
                    //entry mode is manual - hide the account number
                    sanitized.Fields[5] = Utilities.SanitizeCardNumber(sanitized.Fields[5]);
                }
                else
                {
                    //entry mode is swipe/rfid - partially hide the account number
                    sanitized.Fields[5] = Utilities.ScrubCardNumberFromTrack2(sanitized.Fields[5]);
                }
                sanitized.IsSanitized = true;
                // With the copy attached, the raw message's trace string prints the masked fields
                // instead of a redaction marker.
                m.SanitizedVersion = sanitized;
            }
        }

        public string Track2
        {
            get
            {
                // Track 2 and account number are exclusive: mode 0 exposes field 5 only as an
                // account number, and every other mode exposes it only as track 2.
                if (entryMode == 0) return null;
                return m.Fields[5];
            }
        }

        public string AccountNumber
        {
            get
            {
                if (entryMode == 0) return m.Fields[5];
                return null;
            }
        }

        public override PosMessageType MessageType
        {
            get
            {
                if (TransType == PositouchTransType.Authorize) return PosMessageType.CreditAuth;
                else if (TransType == PositouchTransType.Gratuity) return PosMessageType.BatchTransfer;
                else return PosMessageType.Unknown;
            }
        }

        public string ExpirationMonth
        {
            get
            {
                string exp = Fields[ExpDateIdx];
                if (exp.Length == 0) return null;
                // Field 6 is MMYY, so "1226" gives month "12" and year "26".
                return exp.Substring(0, 2);
            }
        }

        public string ExpirationYear
        {
            get
            {
                string exp = Fields[ExpDateIdx];
                if (exp.Length == 0) return null;
                return exp.Substring(2, 2);
            }
        }

        public string TransDate
        {
            get
            {
                return m.Fields[TransDateIdx];
            }
        }

        public string TransTime
        {
            get
            {
                return m.Fields[TransTimeIdx];
            }
        }

        public override POSRequest CreateFCCRequest()
        {
            POSRequest esrr = base.CreateFCCRequest();
            // Replaces the base class's date-time code with the private label flag, terminal
            // number, time and date joined by hyphens.
            esrr.MerchantReferenceCode = m.Fields[PrivateLabelFlagIdx] + "-" + TerminalNumber + "-" + TransTime + "-" + TransDate;
            return esrr;
        }
    }
}
