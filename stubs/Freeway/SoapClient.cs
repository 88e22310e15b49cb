// Stands in for the payment gateway's client library (Freeway.Clients) and for the gateway behind it:
// a plain stand-in that never contacts a network and answers each request from the request itself.
//  - Decline rule: a charge amount (purchaseTotals.chargeAmount) whose cents are 13, e.g. "10.13", is
//    declined. A decline is decision "REJECT", reasonCode "203"; an approval is "ACCEPT", "100".
//  - orderRequestID names an earlier accepted request (capture, void, credit, follow-up, reauth); an id it
//    does not know is declined, and so is a void, a follow-up or a lone capture without one.
//  - A card number (card.accountNumber, a clear track 2 or the tracks of a P2PE read, decrypted under the
//    stand-in RBA terminal's key) gives a token derived from it; a card of type
//    "token" must carry a token issued here. Accepted requests and issued tokens (with their card
//    numbers, which the TardisLib token service gives back) are kept as plain files in one folder
//    under the system's temp folder, where every program on the machine finds them.
//  - Each service set to run gets its reply block, with the amount echoed on approval; a DCC quote is at
//    a fixed 0.9 EUR (978) per unit, and a key change (adminService) gets 16-digit keys derived from the
//    request id with their MAC (see Mac).
//  - A reversal (torService) gets only the decision.
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Freeway.Clients.SoapWebReference;

namespace Freeway.Clients
{
    public enum CredentialMixMode
    {
        SoapCredentialsOverrideConfiguration,
        MixDigitalIdentityWithTransactionNumbers
    }

    public class FreewayConfiguration
    {
        public string ServerUrl { get; set; }
        public string ClientId { get; set; }
        public string StoreId { get; set; }
        public string TerminalId { get; set; }
        public CredentialMixMode MixCredentials { get; set; }
        public int Timeout { get; set; }
    }

    public class SoapClient
    {
        internal const string Approved = "100", Declined = "203";

        private static readonly string Store = Path.Combine(Path.GetTempPath(), "FreewayStandIn");

        public ReplyMessage RunTransaction(FreewayConfiguration cfg, RequestMessage req)
        {
            var rsp = new ReplyMessage { requestID = NewRequestId(), merchantReferenceCode = req.merchantReferenceCode };
            string amount = req.purchaseTotals == null ? null : req.purchaseTotals.chargeAmount;
            TokenInformation ti = TokenInformationOf(req.card, req.pos);
            bool needsPrior = Run(req.voidService?.run) || Run(req.ccFollowupService?.run) || (Run(req.ccCaptureService?.run) && !Run(req.ccAuthService?.run));
            string[] prior = string.IsNullOrEmpty(req.orderRequestID) ? null : Kept("request." + req.orderRequestID);
            bool known = string.IsNullOrEmpty(req.orderRequestID) ? !needsPrior : prior != null;
            if (prior != null)
            {
                string pan;
                ti = ti ?? Token(prior[0], out pan);
                amount = amount ?? prior[1];
            }
            decimal value;
            bool approved = known && !(req.card != null && req.card.cardType == "token" && ti == null)
                && !(decimal.TryParse(amount, NumberStyles.Number, CultureInfo.InvariantCulture, out value) && (int)(value * 100) % 100 == 13);
            rsp.decision = approved ? "ACCEPT" : "REJECT";
            rsp.reasonCode = approved ? Approved : Declined;
            if (Run(req.torService?.run))
                return rsp;

            string auth = approved ? rsp.requestID.Substring(0, 6).ToUpperInvariant() : null, echoed = approved ? amount : null;
            string code = approved ? "00" : "05", message = approved ? "APPROVED" : "DECLINED";
            if (Run(req.ccAuthService?.run))
                rsp.ccAuthReply = new CCAuthReply { amount = echoed, authorizationCode = auth, partialAmount = "N", processorResponseCode = code, processorResponseMessage = message };
            if (Run(req.ccCaptureService?.run))
                rsp.ccCaptureReply = new CCCaptureReply { amount = echoed, partialAmount = "N", processorResponseCode = code, processorResponseMessage = message };
            if (Run(req.ccCreditService?.run))
                rsp.ccCreditReply = new CCCreditReply { amount = echoed, authorizationCode = auth, processorResponseCode = code, processorResponseMessage = message };
            if (Run(req.voidService?.run) && approved)
                rsp.voidReply = new VoidReply { prevRequestID = req.orderRequestID };
            if (Run(req.dccService?.run) && approved && decimal.TryParse(req.dccService.amount, NumberStyles.Number, CultureInfo.InvariantCulture, out value))
                rsp.dccReply = new DccReply { rate = "0.9000", margin = "3.50", foreignCurrency = "978", foreignCurrencyAlpha = "EUR", foreignAmount = (value * 0.9m).ToString("F2", CultureInfo.InvariantCulture) };
            if (Run(req.adminService?.run) && approved)
            {
                rsp.adminReply = new AdminReply();
                rsp.networkData = new NetworkData { macKey = DigitsOf(rsp.requestID + "mac", 16), pinKey = DigitsOf(rsp.requestID + "pin", 16), fieldKey = DigitsOf(rsp.requestID + "field", 16) };
                rsp.networkData.mac = Mac(rsp.networkData.macKey, rsp.networkData.macKey + rsp.networkData.fieldKey + rsp.networkData.pinKey);
            }
            if (Run(req.tokenCreateService?.run))
                rsp.tokenCreateReply = new TokenCreateReply { reasonCode = ti == null ? Declined : Approved };
            if (approved)
            {
                rsp.tokenInformation = ti;
                Keep("request." + rsp.requestID, ti?.token, amount);
            }
            return rsp;
        }

        private static bool Run(string run)
        {
            return run == "true";
        }

        internal static string NewRequestId()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// The token information for a card number in the card or a clear track 2 (issuing its token),
        /// or for a token issued earlier; null when there is neither.
        /// </summary>
        internal static TokenInformation TokenInformationOf(Card card, Pos pos)
        {
            string pan;
            if (card != null && card.cardType == "token")
                return Token(card.accountNumber, out pan);
            Match m = Regex.Match(card == null ? "" : card.accountNumber ?? "", @"^(\d{12,19})$");
            if (!m.Success)
                m = Regex.Match(pos == null ? "" : pos.track2 ?? "", @"^;?(\d{12,19})=(\d\d)(\d\d)");
            if (!m.Success && pos != null && pos.tracke != null)
                m = Regex.Match(Decrypted(pos.tracke, pos.trackKsn), @"\x1c;?(\d{12,19})=(\d\d)(\d\d)");
            if (!m.Success)
                return null;
            pan = m.Groups[1].Value;
            string last4 = pan.Substring(pan.Length - 4);
            var ti = new TokenInformation
            {
                token = DigitsOf(pan, pan.Length - 4) + last4,
                accountNumberMasked = pan.Substring(0, 6) + new string('X', pan.Length - 10) + last4,
                cardExpirationMonth = m.Groups[2].Success ? m.Groups[3].Value : card?.expirationMonth,
                cardExpirationYear = m.Groups[2].Success ? m.Groups[2].Value : card?.expirationYear
            };
            Keep(ti, pan);
            return ti;
        }

        /// <summary>
        /// A token issued here, with its card number (for the token service, TardisLib, to give back);
        /// null for any other.
        /// </summary>
        internal static TokenInformation Token(string token, out string pan)
        {
            string[] t = Kept("token." + token);
            pan = t?[4];
            return t == null ? null : new TokenInformation { token = t[0], accountNumberMasked = t[1], cardExpirationMonth = t[2], cardExpirationYear = t[3] };
        }

        internal static void Keep(TokenInformation ti, string pan)
        {
            Keep("token." + ti.token, ti.token, ti.accountNumberMasked, ti.cardExpirationMonth, ti.cardExpirationYear, pan);
        }

        private static void Keep(string name, params string[] lines)
        {
            lock (Store)
            {
                Directory.CreateDirectory(Store);
                File.WriteAllLines(Path.Combine(Store, name), lines);
            }
        }

        /// <summary>
        /// The lines kept under name (an empty line is null); null when nothing is kept under it.
        /// </summary>
        private static string[] Kept(string name)
        {
            string path = Path.Combine(Store, name);
            lock (Store)
                return Regex.IsMatch(name, @"^\w+\.\w+$") && File.Exists(path) ? Array.ConvertAll(File.ReadAllLines(path), l => l.Length == 0 ? null : l) : null;
        }

        /// <summary>
        /// The tracks of a P2PE read (track 1, FS, track 2) from the IV and cipher text in hex, triple-DES
        /// under the key the stand-in terminal makes from the key serial number.
        /// </summary>
        private static string Decrypted(string hex, string ksn)
        {
            byte[] data = new byte[hex.Length / 2], iv = new byte[8];
            for (int i = 0; i < data.Length; i++)
                data[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            Array.Copy(data, iv, 8);
            using (var des = TripleDES.Create())
            using (var md5 = MD5.Create())
            {
                des.Key = md5.ComputeHash(Encoding.GetEncoding("ISO-8859-1").GetBytes(ksn ?? ""));
                des.IV = iv;
                return Encoding.GetEncoding("ISO-8859-1").GetString(des.CreateDecryptor().TransformFinalBlock(data, 8, data.Length - 8));
            }
        }

        /// <summary>
        /// The MAC of a key change as the stand-in CPX terminal checks it: the first 4 bytes, in hex, of
        /// an HMAC-SHA256 under the new MAC key over the MAC, field and PIN keys, which end the driver's
        /// key-load block.
        /// </summary>
        private static string Mac(string key, string keys)
        {
            using (var hmac = new HMACSHA256(Encoding.ASCII.GetBytes(key)))
                return BitConverter.ToString(hmac.ComputeHash(Encoding.ASCII.GetBytes(keys)), 0, 4).Replace("-", "");
        }

        /// <summary>
        /// count decimal digits taken from the SHA-256 hash of text, so the same text gives the same digits.
        /// </summary>
        internal static string DigitsOf(string text, int count)
        {
            byte[] hash;
            using (var sha = SHA256.Create())
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
            var sb = new StringBuilder(count);
            for (int i = 0; i < count; i++)
                sb.Append(hash[i % hash.Length] % 10);
            return sb.ToString();
        }
    }
}
