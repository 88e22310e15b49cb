/*
 * Builds the reply to a PCC credit request. ApplyPosResults reads a payment response and sets the
 * decision, message, approval code, net approved amount, media type and masked card number.
 * BuildRawMessage then turns those values into reply fields, falling back to the original
 * request's raw fields or "*" wherever a value is empty. The properties must be filled, by
 * ApplyPosResults or by direct assignment, before BuildRawMessage is called. Every approved reply
 * also gets a sanitized copy whose card-number field is replaced.
 */
using System.Linq;

namespace OperaServiceLibrary.NordaRex
{
    public class PCCCreditReply : IPosResponse
    {
        /// <summary>
        /// The originating request supplies the mode, reference number, transaction type, amount
        /// and raw fields that BuildRawMessage copies, and also the gratuity field that
        /// ApplyPosResults subtracts.
        /// </summary>
        private PCCCreditMessage _origMessage;
        private PositouchDecision _decision;
        private string _message;
        private string _approvalCode;
        private decimal _approvedAmount;
        private decimal? _accountBalance;
        private string _mediaType;
        private string _cardNumber;
        /// <summary>
        /// Static, so one counter is shared by every reply instance; only approved replies advance
        /// it.
        /// </summary>
        private static int _seqnum;

        public PCCCreditReply(PCCCreditMessage orig)
        {
            _origMessage = orig;
        }

        public PositouchDecision Decision
        {
            get { return _decision; }
            set { _decision = value; }
        }

        public string Message
        {
            get { return _message; }
            set { _message = value; }
        }

        public string ApprovalCode
        {
            get { return _approvalCode; }
            set { _approvalCode = value; }
        }

        public decimal ApprovedAmount
        {
            get { return _approvedAmount; }
            set { _approvedAmount = value; }
        }

        public decimal? AccountBalance
        {
            get { return _accountBalance; }
            set { _accountBalance = value; }
        }

        public string MediaType
        {
            get { return _mediaType; }
            set { _mediaType = value; }
        }

        public string CardNumber
        {
            get { return _cardNumber; }
            set { _cardNumber = value; }
        }

        public IMessage BuildRawMessage()
        {
            string[] fields;
            // A non-approved reply carries just the decision code and message. In multi-thread
            // mode the code is raised by 10 and the request's reference number goes between them:
            // a decision whose numeric value is 2 yields "12", reference, message, and otherwise
            // yields "2", message.
            if (Decision != PositouchDecision.Approved)
            {
                int fieldOffset;
                int decision = (int)Decision;
                if (_origMessage.MultiThreadMode)
                {
                    fields = new string[3];
                    decision += 10;
                    fields[1] = _origMessage.ReferenceNumber;
                    fieldOffset = 2;
                }
                else
                {
                    fields = new string[2];
                    fieldOffset = 1;
                }
                fields[0] = decision.ToString();
                fields[fieldOffset] = this.Message;
            }
            else
            {
                // The modulo keeps the sequence number in 0–999, so the 1234th approval sends 234.
                int seqnum = System.Threading.Interlocked.Increment(ref _seqnum) % 1000;
                // A card number set on the reply wins. Otherwise request field 5 is used, and if
                // that field contains '=' only the number extracted by
                // CAPMSUtilities.ExtractCardNumber is kept.
                string cardNumber = string.IsNullOrEmpty(this.CardNumber) ?
                        (_origMessage.RawMessage.Fields[5].Contains('=') ?
                            CAPMSUtilities.ExtractCardNumber(_origMessage.RawMessage.Fields[5]) : _origMessage.RawMessage.Fields[5])
                        : this.CardNumber;
                // A zero ApprovedAmount counts as unset, so the reply echoes the requested amount
                // instead.
                decimal amount = this.ApprovedAmount == 0 ? _origMessage.Amount : this.ApprovedAmount;
                // Empty request fields become "*". A null AccountBalance leaves index 11 null. An
                // empty MediaType is derived from the chosen card number. For debit requests,
                // index 13 is "3" when the media type is "98" and "1" otherwise.
                fields = new string[] {
                    "250",
                    seqnum.ToString(),
                    (_origMessage.TransType == PositouchTransType.Void || _origMessage.TransType == PositouchTransType.VoidCredit) ? "V" : "A",
                    "1",
                    cardNumber, //index#4
                    string.IsNullOrEmpty(_origMessage.RawMessage.Fields[6]) ? "*" : _origMessage.RawMessage.Fields[6],
                    _origMessage.RawMessage.Fields[2],
                    string.IsNullOrEmpty(this.ApprovalCode) ? "*" : this.ApprovalCode,
                    _origMessage.RawMessage.Fields[9],
                    amount.ToString("F2"),
                    _origMessage.RawMessage.Fields[11],
                    (AccountBalance.HasValue ? AccountBalance.Value.ToString("F2") : null),
                    "*",
                    _origMessage.TransType == PositouchTransType.DebitRequest ?
                        (MediaType == "98" ? "3" : "1") : "*", // Request cash/Approved cash
                    string.IsNullOrEmpty(_origMessage.RawMessage.Fields[15]) ? "*" : _origMessage.RawMessage.Fields[15],
                    string.IsNullOrEmpty(MediaType) ? Utilities.GetMediaType(cardNumber) : MediaType,
                    "*",
                    _origMessage.RawMessage.Fields[12],
                    _origMessage.RawMessage.Fields[13],
                    "*",
                    "*",
                    this.Message
                };
            }

            PCCMessage raw = _origMessage.RawMessage.CreateReply(fields);

            // Only non-approved replies have fewer than four fields; they hold no card number, so
            // the reply itself is marked sanitized.
            if (raw.Fields.Length < 4)
            {
                raw.IsSanitized = true;
            }
            else
            {
                // The clone lets the sent reply keep the real card number while the copy is
                // edited.
                PCCMessage rawsan = raw.Clone();
                // Index 4 of the copy takes the request's sanitized field 5, or "*" when the request
                // has no sanitized version, so the copy never carries the reply's card number.
                rawsan.Fields[4] = _origMessage.RawMessage.SanitizedVersion != null ?
                    _origMessage.RawMessage.SanitizedVersion.Fields[5] : "*";
                rawsan.IsSanitized = true;
                raw.SanitizedVersion = rawsan;
            }

            return raw;
        }

        /// <summary>
        /// A null converted response returns at once and leaves every property unchanged. The
        /// request is cast with "as", so a non-request object reaches GetMediaType as null.
        /// </summary>
        public void ApplyPosResults(object oresponse, object orequest)
        {
            WelsaLor.POSResponse response = WelsaLor.Utilities.ConvertEx.ConvertToPosResponse(oresponse);
            WelsaLor.POSRequest request = orequest as WelsaLor.POSRequest;

            if (response == null) return;
            // Only "A" approves; any other decision code, including null, is treated as a decline.
            if (response.Decision == "A")
            {
                this.Decision = PositouchDecision.Approved;

                //GHI 10017 Add printing detail for approved transaction
                if (response.EntryMode == "icc")
                {
                    this.Message = Utilities.GenerateApprovedEMVReciept(response);
                }
                else
                {
                    this.Message = "*";
                }

            }
            else
            {
                this.Decision = PositouchDecision.Declined;

                //GHI 10017 Add printing detail for decline transaction due to EMV
                if (response.ErrorCode == "3126")
                {
                    this.Message = Utilities.GenerateChipDeclineMessage(response);
                }
                else
                {
                    // A decline with no message text falls back to the error code, e.g. "Error:
                    // 51".
                    this.Message = string.IsNullOrEmpty(response.Message) ? "Error: " + response.ErrorCode : response.Message;
                }
            }
            this.ApprovalCode = response.ApprovalCode;

            decimal gratuityAmount;
            // Request field 15 is treated as a gratuity and removed from the approved amount: a
            // response of 55.00 with "5.00" in field 15 gives 50.00. An empty or unparseable field
            // counts as 0.
            if (!decimal.TryParse(_origMessage.RawMessage.Fields[15], out gratuityAmount)) gratuityAmount = 0;
            this.ApprovedAmount = response.ApprovedAmount - gratuityAmount;
            // The balance is always cleared, so an approved reply built afterwards sends null at
            // that position.
            this.AccountBalance = null;
            this.MediaType = Utilities.GetMediaType(response, request);
            this.CardNumber = response.MaskedCardNumber;
        }
        public PosMessageType MessageType { get { return PosMessageType.OutletCharge; } }
    }
}
