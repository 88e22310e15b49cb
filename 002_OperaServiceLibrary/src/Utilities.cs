/*
 * Prepares payment messages for logs and receipts. It serializes requests and responses to XML and
 * masks card numbers and tokens before logging them. It masks track-2 and EMSR fields inside
 * MICROS messages that are split on 0x1C, maps PosiTouch commands and card prefixes to request and
 * media types, and builds EMV receipt text. FigaroReceiptSettings reads receipt options from
 * application settings and from a stringtables.xml file in the base directory, reloading the
 * tables only when the file's write time changes. LegacyReceiptResponseFormatter copies chip tags
 * from a TransactionResponse into a POSResponse, and the EMV receipt methods read those
 * POSResponse fields afterwards. ReceiptData only holds fields and their defaults.
 */
using System;
using System.IO;
using System.Text;

using Freeway.Clients.SoapWebReference;
using WelsaLor;
using MsrLib;
using OperaServiceLibrary.SyroLix;
using WelsaLor.Utilities;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using ChipTags = OperaServiceLibrary.SyroLix.ChipTags;

namespace OperaServiceLibrary
{
    /// <summary>
    /// Static helpers with no state of their own; each one works only on the arguments it is given.
    /// </summary>
    public class Utilities
    {
        /// <summary>
        /// Text that ScrubEmsrBlock writes in place of a masked EMSR field value.
        /// </summary>
        public const string SecureMessage = "MaskedForSecurity";

        //
        // Introduced after migration to WelsaLor 2.4.x.
        // Log RequestPOSMessageEx (TransactionRequest).  This request comes from the app server in XML
        // format, and we already have this string as is.  But for the purposes of consistent logging
        // format, we'll turn this into a string.
        //
        internal static string LogRequest(LogEntry entry, object treq, string name)
        {
            // The XML is logged under the caller's name with no scrubbing, and the same string is
            // returned.
            string str = Serialize.SerializeToXml(treq, false);
            entry.LogMessage(name, str, false, true);
            return str;
        }

        //
        // SOAP Web Reference change.
        // Log to SOAP request messages using RequestMessage class in the
        // assembly generated from SOAP Web References.
        //
        public static string LogRequest(LogEntry entry, RequestMessage req)
        {
            string str = Serialize.SerializeToXml(req, false);
            // Only the logged copy has its token element scrubbed; the caller gets the unscrubbed
            // XML back.
            string scrubbed = Scrubber.Scrub(str, "<token>");
            entry.LogMessage("RequestMessage", scrubbed, false, true);
            return str;
        }

        //
        // Log request after signature is removed.
        //
        public static string LogRequest(LogEntry entry, POSRequest preq)
        {
            // The request type is saved so it can be put back once logging is done, because the
            // object belongs to the caller.
            POSRequestType originalreqtype = preq.RequestType;

            //
            // Only log requests we know.  Otherwise,
            // MessageSerializer (accessible via Serializ.GetSerializer)
            // will throw.
            //
            if (false == POSRequestWrapper.IsPOSRequestType(originalreqtype))
                preq.RequestType = POSRequestType.NOTSET;

            // TransactionId and LaneId are taken out before the card number is scrubbed. This
            // stripped but unscrubbed XML is what the method returns, and it shows NOTSET when the
            // type was replaced.
            string unscrubbed = Serialize.StripUselessFields(Serialize.SerializeToXml(preq, false), new string[] { "TransactionId", "LaneId" });
            string str = Scrubber.Scrub(unscrubbed, "<CardNumber>");

            // Only the copy with the card number scrubbed reaches the log.
            entry.LogMessage("PosRequest", str, false, true);

            // This runs only after serializing and logging, so if either of them throws, the
            // request is left with RequestType NOTSET.
            preq.RequestType = originalreqtype;

            return unscrubbed;
        }

        internal static string LogResponse(LogEntry entry, object prsp)
        {
            // The object is serialized before its type is checked. A type that matches none of the
            // three branches is never logged, but its XML is still returned.
            string str = Serialize.SerializeToXml(prsp, false);

            if (prsp is POSResponse)
            {
                // The Token element is scrubbed only in the logged copy; the returned XML keeps
                // it.
                string scrubbed = Scrubber.Scrub(str, "<Token>");
                entry.LogMessage("PosResponse", scrubbed, false, true);
            }
            else if (prsp is ReplyMessage)
            {
                // Reply messages are logged without scrubbing.
                entry.LogMessage("ReplyResponse", str, false, true);
            }
            else if (prsp is TransactionResponse) // Introduced after migration to WelsaLor 2.4.x
            {
                string scrubbed = Scrubber.Scrub(str, "<Token>");
                entry.LogMessage("TransactionResponse", scrubbed, false, true);
            }

            return str;
        }

        /// <summary>
        /// Works on the object that Clone returns and returns that object. CardData is read as
        /// pipe-separated fields, and only the seventh field (index 6) is masked. An empty
        /// CardData, or one with fewer than seven fields, comes back as it is.
        /// </summary>
        public static TransactionResponse MaskCardData(TransactionResponse transactionResponse)
        {
            TransactionResponse ret = transactionResponse.Clone();
            if (!string.IsNullOrEmpty(ret.CardData))
            {
                string[] fields = ret.CardData.Split('|');
                if (fields.Length >= 7)
                {
                    fields[6] = Scrubber.MaskTrack2(fields[6]);
                    // The string is rejoined with the same separator, so the field positions do
                    // not change.
                    ret.CardData = string.Join("|", fields);
                }
            }

            return ret;
        }

        public static string ScrubEmsrBlock(string message, string key)
        {
            Regex rx =
                new Regex("[(\u001d|\u001c)]" + key + "\u001e([ -~])+[(\u001d|\u001c)]",
                    RegexOptions.IgnoreCase);

            // Match finds only the first block; any later block with the same key is left
            // unmasked.
            Match m = rx.Match(message);
            if (m.Success)
            {
                // The replacement is written with the key as the caller passed it, even when the
                // message used other letter case.
                string ReplaceWith = key + "\u001e" + SecureMessage;

                // The cut keeps the opening delimiter at m.Index and resumes at the match's last
                // character, the closing delimiter. With a match at 0 of length 7, the prefix is
                // one character and the suffix starts at 6.
                int ind = m.Index;
                int len = m.Length - 1;

                message =
                    message.Substring(0, ind + 1) +
                    ReplaceWith +
                    message.Substring(len + ind);
            }

            return message;
        }

        /// <summary>
        /// Masks the two track fields of a CA_REQ message that has already been split on FS, and
        /// rejoins it with FS. Array entries are replaced in place. Fields 4 and 6 are masked, or
        /// fields 5 and 7 when field 2 starts with "VER", so the array needs at least 7 entries (8
        /// when shifted).
        /// </summary>
        public static string ScrubCardNumberFromCAREQ(string[] message)
        {
            int versionOption = 0;
            // A "VER" field at index 2 pushes every field after it one place to the right, so both
            // indexes shift by one.
            if (IsMicroTokenizationEnabled(message, 2))
            {
                versionOption = 1;
            }
            message[4 + versionOption] = Scrubber.MaskTrack2(message[4 + versionOption]);
            message[6 + versionOption] = Scrubber.MaskTrack2(message[6 + versionOption]);
            return string.Join(new string((char)0x1c, 1), message);
        }

       /// <summary>
       /// Works like ScrubCardNumberFromCAREQ, but for BX_REQ. Here the version field sits at index
       /// 1 and the masked fields are 5 and 7, or 6 and 8 when shifted.
       /// </summary>
       public static string ScrubCardNumberFromBXReq(string[] message)
        {
            int versionOption = 0;
            if (IsMicroTokenizationEnabled(message, 1))
            {
                versionOption = 1;
            }

            message[5 + versionOption] = Scrubber.MaskTrack2(message[5 + versionOption]);
            message[7 + versionOption] = Scrubber.MaskTrack2(message[7 + versionOption]);
            return string.Join(new string((char)0x1c, 1), message);
        }

        /// <summary>
        /// Reports whether the field at versionIndex exists and starts with "VER" (case-sensitive).
        /// If the array is too short, or the field has fewer than three characters, the result is
        /// false rather than an exception.
        /// </summary>
        public static bool IsMicroTokenizationEnabled(string[] message, int versionIndex)
        {
            if (message.Length > versionIndex)
            {
                if (message[versionIndex].Length >= 3 && message[versionIndex].Substring(0, 3) == "VER")
                {
                    // means MICROS in POS-based Tokenization mode
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// The PS and PB EMSR blocks are masked first. Masking keeps every FS, so the field
        /// positions that the CA_REQ and BX_REQ maskers count stay the same afterwards.
        /// </summary>
        public static string ScrubSensitiveDataFromMicros(string message)
        {
            string scrubbedmessage = Utilities.ScrubEmsrBlock(message, "PS");
            scrubbedmessage = Utilities.ScrubEmsrBlock(scrubbedmessage, "PB");
            // The type check reads the message as passed in, but the split uses the scrubbed text.
            // Messages of any other type get only the EMSR masking.
            if (IsCA_Req(message))
            {
                string[] MessageParts = scrubbedmessage.Split((char)0x1C);
                scrubbedmessage = ScrubCardNumberFromCAREQ(MessageParts);
            }
            else if (IsBX_Req(message))
            {
                string[] MessageParts = scrubbedmessage.Split((char)0x1C);
                scrubbedmessage = ScrubCardNumberFromBXReq(MessageParts);
            }

            return scrubbedmessage;
        }

        public static bool IsBX_Req(string message)
        {
            return IsTypeOfMicroMessage(message, "BX_REQ");
        }

        public static bool IsCA_Req(string message)
        {
            return IsTypeOfMicroMessage(message, "CA_REQ");
        }

        /// <summary>
        /// Generic method for checking MICROS message type.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="type">Type of message. Example - "BX_REQ"</param>
        /// <returns></returns>
        public static bool IsTypeOfMicroMessage(string message, string type)
        {
            // The first 0x02 character is the anchor; a message without one is never treated as a
            // typed MICROS message.
            int indOfSOH = message.IndexOf((char)0x02);

            if (indOfSOH<0) // message doesn't have recordtype 
            {
                return false;
            }
            // The record type is taken to start four characters after the anchor. With the anchor
            // at index 0, "BX_REQ" is compared with characters 4 to 9.
            int recordType_beginIndex = indOfSOH + 2 + 1 + 1;

            // This keeps Substring from throwing when the message ends before the type could fit.
            if ((recordType_beginIndex + type.Length) > message.Length)
            {
                //Way to protect substing call
                return false;
            }

            if (message.Substring(recordType_beginIndex, type.Length) == type)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Keeps only the last four characters before '=' and replaces the others with 'X'. The
        /// text after the first '=' is kept, as in "4111111111111111=..." becoming
        /// "XXXXXXXXXXXX1111=...". Without '=' the input is returned unchanged.
        /// </summary>
        public static string ScrubCardNumberFromTrack2(string track2)
        {
            if (track2.Contains("="))
            {
                string[] track2Split = track2.Split('=');
                string cardNumber = new string('X', track2Split[0].Length - 4) + track2Split[0].Substring(track2Split[0].Length - 4);
                track2 = cardNumber + "=" + track2Split[1];
            }
            return track2;
        }

        /// <summary>
        /// Hides a hand-keyed card number but its last four digits: "4111111111111111" becomes
        /// "XXXXXXXXXXXX1111".
        /// </summary>
        public static string SanitizeCardNumber(string cardNumber)
        {
            // A number of four characters or fewer is returned as it is, since there is nothing
            // before the last four to hide.
            if (cardNumber.Length <= 4)
                return cardNumber;
            return new string('X', cardNumber.Length - 4) + cardNumber.Substring(cardNumber.Length - 4);
        }

        /// <summary>
        /// The PosiTouch command as the request type that serves it; the commands the service does
        /// not handle throw.
        /// </summary>
        public static POSRequestType ConvertPosiTouchRequestType(NordaRex.PositouchTransType transType)
        {
            switch (transType)
            {
                case NordaRex.PositouchTransType.Authorize:
                    return POSRequestType.Authorization;
                // Gratuity and TipAdjust both map to Capture.
                case NordaRex.PositouchTransType.Gratuity:
                case NordaRex.PositouchTransType.TipAdjust:
                    return POSRequestType.Capture;
                // PostAuth and DebitRequest both map to Sale, and Void and VoidCredit both map to
                // Void.
                case NordaRex.PositouchTransType.PostAuth:
                case NordaRex.PositouchTransType.DebitRequest:
                    return POSRequestType.Sale;
                case NordaRex.PositouchTransType.Credit:
                    return POSRequestType.Refund;
                case NordaRex.PositouchTransType.Void:
                case NordaRex.PositouchTransType.VoidCredit:
                    return POSRequestType.Void;
                default:
                    throw new NotSupportedException("PosiTouch command " + transType + " is not supported");
            }
        }

        /// <summary>
        /// The PosiTouch media type of a card number by its prefix; Unknown (99) for a masked or
        /// empty number.
        /// </summary>
        public static string GetMediaType(string cardNumber)
        {
            NordaRex.PositouchMediaType mediaType = NordaRex.PositouchMediaType.Unknown;
            int prefix;
            // Only six leading characters that parse as an integer are classified. A masked prefix
            // such as "XXXXXX", or a number shorter than six characters, stays Unknown.
            if (cardNumber != null && cardNumber.Length >= 6 && int.TryParse(cardNumber.Substring(0, 6), out prefix))
            {
                // These are the first two, three and four digits of the six-digit prefix. For
                // 222100: p2 = 22, p3 = 222, p4 = 2221, which gives Mastercard.
                int p2 = prefix / 10000, p3 = prefix / 1000, p4 = prefix / 100;
                // The ranges are checked in this order and the first match wins. A prefix that
                // parses but matches none of them is Other, not Unknown.
                if (p2 == 34 || p2 == 37)
                    mediaType = NordaRex.PositouchMediaType.Amex;
                else if (prefix / 100000 == 4)
                    mediaType = NordaRex.PositouchMediaType.Visa;
                else if ((p2 >= 51 && p2 <= 55) || (p4 >= 2221 && p4 <= 2720))
                    mediaType = NordaRex.PositouchMediaType.Mastercard;
                else if (p4 == 6011 || p2 == 65 || (p3 >= 644 && p3 <= 649))
                    mediaType = NordaRex.PositouchMediaType.Discover;
                else if (p2 == 36 || p2 == 38 || (p3 >= 300 && p3 <= 305))
                    mediaType = NordaRex.PositouchMediaType.DinersClub;
                else if (p2 == 35)
                    mediaType = NordaRex.PositouchMediaType.JCB;
                else
                    mediaType = NordaRex.PositouchMediaType.Other;
            }
            // The caller receives the enum's numeric value as text, not its name.
            return ((int)mediaType).ToString();
        }

        /// <summary>
        /// Debit for a debit card, else the media type of the reply's card number (or the
        /// request's, when the reply has none).
        /// </summary>
        public static string GetMediaType(POSResponse response, POSRequest request)
        {
            // The comparison is exact and case-sensitive, so a CardType of "Debit" goes on to
            // prefix classification.
            if (response.CardType == "debit")
                return ((int)NordaRex.PositouchMediaType.Debit).ToString();
            // A null request with an empty masked number passes null along, which gives Unknown.
            return GetMediaType(string.IsNullOrEmpty(response.MaskedCardNumber) ? request?.CardNumber : response.MaskedCardNumber);
        }

        /// <summary>
        /// The chip details PosiTouch prints for an approved EMV card.
        /// </summary>
        public static string GenerateApprovedEMVReciept(POSResponse response)
        {
            return GetEmvReceiptText("APPROVED", response);
        }

        /// <summary>
        /// The chip details PosiTouch prints when the card declined the transaction.
        /// </summary>
        public static string GenerateChipDeclineMessage(POSResponse response)
        {
            return GetEmvReceiptText("DECLINED BY CARD", response);
        }

        private static string GetEmvReceiptText(string result, POSResponse response)
        {
            // The labelled parts become just "AID:", "TVR:" or "TSI:" when their value is null or
            // empty.
            string[] parts = { result, response.Tag50, "AID:" + response.emvAID, "TVR:" + response.emvTVR, "TSI:" + response.emvTSI, response.CVMMethod };
            // Null or empty parts, and bare labels ending in ':', are dropped. For example,
            // "APPROVED", "VISA CREDIT", AID A0001, no TVR, TSI E800 and no CVM give "APPROVED
            // VISA CREDIT AID:A0001 TSI:E800". A Tag50 or CVM text that itself ends in ':' would
            // be dropped too.
            return string.Join(" ", Array.FindAll(parts, p => !string.IsNullOrEmpty(p) && !p.EndsWith(":")));
        }
    }
}

namespace OperaServiceLibrary.ReceiptData
{
    /// <summary>
    /// Receipt settings: string tables are read from a file beside the application and cached, and
    /// every other option is read from application settings on each access.
    /// </summary>
    class FigaroReceiptSettings : IReceiptSettings
    {
        /// <summary>
        /// These two fields are shared across calls and decide whether the cached tables can be
        /// reused.
        /// </summary>
        private Atlas.Utilities.StringTables _stringTables;
        private DateTime _stringTablesModifyDate;
        private Atlas.Utilities.StringTables GetStringTables()
        {
            var filename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stringtables.xml");
            try
            {
                var fileInfo = new FileInfo(filename);
                var modifyDate = fileInfo.LastWriteTimeUtc;
                // The cache is reused only when tables have been loaded and the file's write time
                // equals the recorded one; any change triggers a reload.
                if (_stringTables != null && modifyDate == _stringTablesModifyDate)
                    return _stringTables;

                // The new time is recorded before loading, so if loading throws, later calls with
                // the same write time keep returning any tables loaded earlier instead of
                // retrying.
                _stringTablesModifyDate = modifyDate;
                using (Stream fileStream = fileInfo.OpenRead())
                {
                    _stringTables = Atlas.Utilities.StringTables.LoadFromXmlFile(fileStream);
                }

                return _stringTables;
            }
            catch (Exception)
            {
                // Any failure, including a missing file when OpenRead runs, yields a new empty
                // table set. That set is not cached.
                return new Atlas.Utilities.StringTables();
            }
        }

        public Atlas.Utilities.LanguageTable GetLanguageTable(string language, string tableName)
        {
            return GetStringTables().GetLanguageTable(language, tableName);
        }

        public BinMap GetBinMap(string cardType)
        {
            return BinMapManager.GetBinMap(cardType);
        }

        public bool CertificationMode
        {
            // Only "true", in any letter case, turns this on; a missing or different value means
            // false. The other boolean settings below follow the same rule.
            get { return "true".Equals(System.Configuration.ConfigurationManager.AppSettings["certificationMode"], StringComparison.OrdinalIgnoreCase); }
        }

        public bool DisplayPreAuthTransType
        {
            get { return "true".Equals(System.Configuration.ConfigurationManager.AppSettings["displayPreAuthTransType"], StringComparison.OrdinalIgnoreCase); }
        }

        public string MerchantCurrencyCode
        {
            // Only a missing key falls back to USD; an empty value is returned as it is.
            get { return System.Configuration.ConfigurationManager.AppSettings["merchantCurrencyCode"] ?? "USD"; } // default  "USD"
        }

        public bool PrintSignatureLine
        {
            get { return "true".Equals(System.Configuration.ConfigurationManager.AppSettings["printSignatureLine"], StringComparison.OrdinalIgnoreCase); }
        }

        public string SignatureDisclaimer
        {
            // Returns null when the key is missing.
            get { return System.Configuration.ConfigurationManager.AppSettings["signatureDisclaimer"]; }
        }
    }
    /// <summary>
    /// Fills the receipt fields of a POSResponse from a TransactionResponse's chip data, terminal
    /// action codes and card data, using the injected settings to look up the issuer name.
    /// </summary>
    internal class LegacyReceiptResponseFormatter : IReceiptResponseFormatter
    {
        readonly IReceiptSettings _receiptSettings;

        public LegacyReceiptResponseFormatter(IReceiptSettings settings)
        {
            _receiptSettings = settings;
        }

        /// <summary>
        /// The argument must be hex that Convert accepts, such as "0x42". Only the low six bits of
        /// the first CVM byte are decoded, so 0x42 gives 0x02, which is PIN. Codes 01 to 05 mean
        /// PIN, 00 means failure, 1F means no CVM required, and every other code falls back to signature.
        /// </summary>
        static string decodeCVM(string tag9F34)
        {
            string valuestr;
            // Convert.ToInt16 with base 16 accepts the "0x" prefix that PopulateReceiptData adds;
            // text that is not hex throws.
            int val = Convert.ToInt16(tag9F34, 16);

            switch (val & 0x3F)
            {
                case 0x00:
                    valuestr = "Fail CVM Processing";
                    break;

                case 0x01:
                    valuestr = "Verified by PIN";
                    break;

                case 0x02:
                    valuestr = "Verified by PIN";
                    break;

                case 0x03:
                    valuestr = "Verified by PIN";
                    break;

                case 0x04:
                    valuestr = "Verified by PIN";
                    break;

                case 0x05:
                    valuestr = "Verified by PIN";
                    break;

                // 0x1E and every unlisted code give the same text, so adding a case changes only
                // the code it names.
                case 0x1e:
                    valuestr = "Signature";
                    break;

                case 0x1f:
                    valuestr = "No CVM Required";
                    break;
                default:
                    valuestr = "Signature";
                    break;
            }
            return valuestr;
        }

        public void PopulateReceiptData(POSRequest preq, POSResponse tr, TransactionRequest treq, TransactionResponse trsp)
        {
            // When a signature is requested, nothing is filled in, not even the issuer name.
            if (treq.GetSignature)
                return;

            ChipData cdata = trsp.ReceiptChipData;
            if (cdata != null)
            {
                string temp;
                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.Clear();
                // Most tags are uppercased. Tag50 is copied without uppercasing, and a tag missing
                // from the chip data stays null because of the ?. operator.
                tr.emvAID = cdata.GetPrintableValue(ChipTags.DedicatedFileDFName)?.ToUpper();
                tr.emvTVR = cdata.GetPrintableValue(ChipTags.TerminalVerificationResults)?.ToUpper();
                tr.emvIAD = cdata.GetPrintableValue(ChipTags.IssuerApplicationData)?.ToUpper();
                tr.emvTSI = cdata.GetPrintableValue(ChipTags.TransactionStatusInformation)?.ToUpper();
                tr.emvARC = cdata.GetPrintableValue(ChipTags.AuthorisationResponseCode)?.ToUpper();
                tr.Tag50 = cdata.GetPrintableValue(ChipTags.ApplicationLabel);
                tr.Tag5F2A = cdata.GetPrintableValue(ChipTags.TransactionCurrencyCode)?.ToUpper();
                tr.Tag5F34 = cdata.GetPrintableValue(ChipTags.ApplicationPrimaryAccountNumberPANSequenceNumber)?.ToUpper();
                tr.Tag82 = cdata.GetPrintableValue(ChipTags.ApplicationInterchangeProfile)?.ToUpper();
                tr.Tag95 = cdata.GetPrintableValue(ChipTags.TerminalVerificationResults)?.ToUpper();
                tr.Tag9A = cdata.GetPrintableValue(ChipTags.TransactionDate)?.ToUpper();
                tr.Tag9C = cdata.GetPrintableValue(ChipTags.TransactionType)?.ToUpper();

                //DOLLAR AMOUNT, AUTHORISED (NUMERIC)
                temp = cdata.GetPrintableValue(ChipTags.AmountAuthorisedNumeric)?.ToUpper();
                decimal t;
                // The amount is read as minor units: "000000001234" becomes 12.34, formatted "F2".
                // If it doesn't parse, Tag9F02 keeps whatever value tr already held. Tag9F03 below
                // works the same way.
                if (decimal.TryParse(temp, out t)) tr.Tag9F02 = (t / 100).ToString("F2");

                //DOLLAR AMOUNT, OTHER (NUMERIC)
                temp = cdata.GetPrintableValue(ChipTags.AmountOtherNumeric)?.ToUpper();
                if (decimal.TryParse(temp, out t)) tr.Tag9F03 = (t / 100).ToString("F2");

                // The first three characters and the last one are dropped: an eight-character
                // value "abcdefgh" gives "DEFG". Requiring a length of at least four keeps
                // Substring in range, and a length of exactly four gives an empty string.
                temp = cdata.GetPrintableValue(ChipTags.ApplicationUsageControl); if (temp != null && temp.Length >= 4) tr.Tag9F07 = temp.ToUpper().Substring(3, temp.Length - 4);
                tr.Tag9F0D = cdata.GetPrintableValue(ChipTags.IssuerActionCodeDefault)?.ToUpper();
                tr.Tag9F0E = cdata.GetPrintableValue(ChipTags.IssuerActionCodeDenial)?.ToUpper();
                tr.Tag9F0F = cdata.GetPrintableValue(ChipTags.IssuerActionCodeOnline)?.ToUpper();
                tr.Tag9F10 = cdata.GetPrintableValue(ChipTags.IssuerApplicationData)?.ToUpper();
                tr.Tag9F12 = cdata.GetPrintableValue(ChipTags.ApplicationPreferredName)?.ToUpper();
                tr.Tag9F1A = cdata.GetPrintableValue(ChipTags.TerminalCountryCode)?.ToUpper();
                tr.Tag9F26 = cdata.GetPrintableValue(ChipTags.ApplicationCryptogram)?.ToUpper();
                tr.Tag9F27 = cdata.GetPrintableValue(ChipTags.CryptogramInformationData)?.ToUpper();

                //CARDHOLDER VERIFICATION METHOD (CVM) RESULTS
                tr.Tag9F34 = cdata.GetPrintableValue(ChipTags.CardholderVerificationMethodCVMResults)?.ToUpper();
                // Only the first byte, the first two hex characters, is decoded. For example,
                // "420300" becomes "0x42", which gives "Verified by PIN".
                if (tr.Tag9F34 != null && tr.Tag9F34.Length >= 2)
                    tr.CVMMethod = decodeCVM("0x" + tr.Tag9F34.Substring(0, 2));

                //APPLICATION TRANSACTION COUNTER (ATC)
                tr.Tag9F36 = cdata.GetPrintableValue(ChipTags.ApplicationTransactionCounterATC)?.ToUpper();

                //UNPREDICTABLE NUMBER
                tr.Tag9F37 = cdata.GetPrintableValue(ChipTags.UnpredictableNumber)?.ToUpper();

                //printed only on declines
                var defaultTAC = trsp.TACDefault;
                // Each terminal action code comes from the response itself, not from the chip
                // data, and is set only when present.
                if (defaultTAC != null)
                    tr.TagDF03 = defaultTAC.ToUpper();
                var denialTAC = trsp.TACDenial;
                if (denialTAC != null)
                    tr.TagDF04 = denialTAC.ToUpper();
                var onlineTAC = trsp.TACOnline;
                if (onlineTAC != null)
                    tr.TagDF05 = onlineTAC.ToUpper();

                tr.Tag50 = cdata.GetPrintableValue(ChipTags.ApplicationLabel);
                tr.Tag5F2A = cdata.GetPrintableValue(ChipTags.TransactionCurrencyCode)?.ToUpper();
                tr.Tag5F34 = cdata.GetPrintableValue(ChipTags.ApplicationPrimaryAccountNumberPANSequenceNumber)?.ToUpper();
                tr.Tag82 = cdata.GetPrintableValue(ChipTags.ApplicationInterchangeProfile)?.ToUpper();
                tr.Tag95 = cdata.GetPrintableValue(ChipTags.TerminalVerificationResults)?.ToUpper();
                tr.Tag9A = cdata.GetPrintableValue(ChipTags.TransactionDate)?.ToUpper();
                tr.Tag9C = cdata.GetPrintableValue(ChipTags.TransactionType)?.ToUpper();

                //Store all the EMV tags in a string
                stringBuilder.Append(tr.emvAID != null ? "emvAID: " + tr.emvAID : "");
                // The 29 slots always appear in a fixed order with 28 '|' separators. A missing
                // tag leaves an empty slot, so positions do not shift.
                stringBuilder.Append("|");
                stringBuilder.Append(tr.emvTVR != null ? "emvTVR: " + tr.emvTVR : "");
                stringBuilder.Append("|");
                stringBuilder.Append(tr.emvIAD != null ? "emvIAD: " + tr.emvIAD : "");
                stringBuilder.Append("|");
                stringBuilder.Append(tr.emvTSI != null ? "emvTSI: " + tr.emvTSI : "");
                stringBuilder.Append("|");
                stringBuilder.Append(tr.emvARC != null ? "emvARC: " + tr.emvARC : "");
                stringBuilder.Append("|");
                stringBuilder.Append(tr.Tag50 != null ? "Tag50: " + tr.Tag50 : "");
                stringBuilder.Append("|");
                stringBuilder.Append(tr.Tag5F2A != null ? "Tag5F2A: " + tr.Tag5F2A : "");
                stringBuilder.Append("|");
                stringBuilder.Append(tr.Tag5F34 != null ? "Tag5F34: " + tr.Tag5F34 : "");
                stringBuilder.Append("|");
                stringBuilder.Append(tr.Tag82 != null ? "Tag82: " + tr.Tag82 : "");
                stringBuilder.Append("|");
                stringBuilder.Append(tr.Tag95 != null ? "Tag95: " + tr.Tag95 : "");
                stringBuilder.Append("|");
                stringBuilder.Append(tr.Tag9A != null ? "Tag9A: " + tr.Tag9A : "");
                stringBuilder.Append("|");
                stringBuilder.Append(tr.Tag9C != null ? "Tag9C: " + tr.Tag9C : "");
                stringBuilder.Append("|");
                stringBuilder.Append(tr.Tag9F02 != null ? "Tag9F02: " + tr.Tag9F02 : "");
                stringBuilder.Append("|");
                stringBuilder.Append(tr.Tag9F03 != null ? "Tag9F03: " + tr.Tag9F03 : "");
                stringBuilder.Append("|");
                stringBuilder.Append(tr.Tag9F07 != null ? "Tag9F07: " + tr.Tag9F07 : "");
                stringBuilder.Append("|");
                stringBuilder.Append(tr.Tag9F0D != null ? "Tag9F0D: " + tr.Tag9F0D : "");
                stringBuilder.Append("|");
                stringBuilder.Append(tr.Tag9F0E != null ? "Tag9F0E: " + tr.Tag9F0E : "");
                stringBuilder.Append("|");
                stringBuilder.Append(tr.Tag9F0F != null ? "Tag9F0F: " + tr.Tag9F0F : "");
                stringBuilder.Append("|");
                stringBuilder.Append(tr.Tag9F10 != null ? "Tag9F10: " + tr.Tag9F10 : "");
                stringBuilder.Append("|");
                stringBuilder.Append(tr.Tag9F12 != null ? "Tag9F12: " + tr.Tag9F12 : "");
                stringBuilder.Append("|");
                stringBuilder.Append(tr.Tag9F1A != null ? "Tag9F1A: " + tr.Tag9F1A : "");
                stringBuilder.Append("|");
                stringBuilder.Append(tr.Tag9F26 != null ? "Tag9F26: " + tr.Tag9F26 : "");
                stringBuilder.Append("|");
                stringBuilder.Append(tr.Tag9F27 != null ? "Tag9F27: " + tr.Tag9F27 : "");
                stringBuilder.Append("|");
                stringBuilder.Append(tr.Tag9F34 != null ? "Tag9F34: " + tr.Tag9F34 : "");
                stringBuilder.Append("|");
                stringBuilder.Append(tr.Tag9F36 != null ? "Tag9F36: " + tr.Tag9F36 : "");
                stringBuilder.Append("|");
                stringBuilder.Append(tr.Tag9F37 != null ? "Tag9F37: " + tr.Tag9F37 : "");
                stringBuilder.Append("|");
                stringBuilder.Append(tr.TagDF03 != null ? "TagDF03: " + tr.TagDF03 : "");
                stringBuilder.Append("|");
                stringBuilder.Append(tr.TagDF04 != null ? "TagDF04: " + tr.TagDF04 : "");
                stringBuilder.Append("|");
                stringBuilder.Append(tr.TagDF05 != null ? "TagDF05: " + tr.TagDF05 : "");

                // The joined string is set only when chip data exists; otherwise EmvTagData keeps
                // its earlier value.
                tr.EmvTagData = stringBuilder.ToString();
            }

            // set the Issuer
            var cardInfo = CardDataBlock.Parse(trsp.CardData);
            // The issuer is looked up whether or not chip data was present. The card type falls
            // back to "credit" when the parsed block has none.
            if (cardInfo != null)
            {
                var cardTypeName = cardInfo[CardDataField.ccCardType] ?? "credit";
                var maskedCard = trsp.MaskedCardNumber;

                tr.IssuerName = ReceiptUtil.GetIssuerName(_receiptSettings, cardTypeName, maskedCard, true);
            }
        }
    }
}

namespace OperaServiceLibrary.ReceiptData
{
    using MsrLib;

    /// <summary>
    /// Carries the data for one receipt as public fields with defaults.
    /// </summary>
    public class ReceiptData
    {
        /// <summary>
        /// Defaults to the local time at which the object is built, not the time the transaction
        /// ran.
        /// </summary>
        public DateTime TransactionDate = DateTime.Now;
        /// <summary>
        /// The string defaults are visible placeholder text, so a field that was never set shows up
        /// on output instead of being blank.
        /// </summary>
        public string CardType = "(fixme-CardType)";
        public string MaskedCard = "(fixme-MaskedCard)";
        public string FreewayCardEntry = "(fixme-CardEntry)";
        public string TransType = "PURCHASE";
        public string ApprovalCode = "(fixme-ApprovalCode)";
        public string CheckNumber = "(fixme-CheckNumber)";
        public string FrewayRequestId = "(fixme-FreewayRequestId)";
        public MsrLib.FallbackMode FallbackMode;
        public bool IsPartialApproval;

        /// <summary>
        /// Addtional BaseAmount data for Level 2/3 processing
        /// </summary>
        public decimal BaseAmount = 0m;
        /// <summary>
        /// Amounts start at zero, so an amount that was never set reads as 0.
        /// </summary>
        public decimal TipAmount = 0m;
        public decimal TotalAmount = 0m;
        public string AccountBalance;
        public bool PrintPinVerified;
        public bool PrintSignatureLine;
        public string PostSignatureLines;
        public string ReceiptMessage { get; set; }
        public string TransactionTotalCurrency;
        public string TransactionTotal;
        public bool PrintEmvData;
        public bool IsChipDecline;
        public ChipData ChipData;
        public string TACDefault;
        public string TACDenial;
        public string TACOnline;
    }
    
}
