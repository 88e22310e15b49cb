/*
 * Turns a positional QR-code payment message into a POSRequest, runs it, and formats the result as
 * a field-separated reply. Parse fills the private fields in a fixed order. ProcessMessage then
 * calls CreatePosRequest, which picks the request type from the options bits and Base64-decodes
 * the QR data. Transcribe flattens the decoded chip tags, keeping Track2 apart and dropping the
 * listed card-number, expiry and numbered tags. If building the request throws for any reason, a
 * local response with decision "E" asking for a retry is made instead of contacting the service. A
 * FigaroException raised later, while running or formatting, yields the fixed reply from
 * CreateExeptionResponse.
 */
using System;
using System.Collections.Generic;
using System.Text;
using WelsaLor;
using WelsaLor.Utilities;
using OperaServiceLibrary.SyroLix;

namespace OperaServiceLibrary
{
    public class Chqrpay : Request
    {
        private string entryMode;
        private decimal amount;
        /// <summary>
        /// Bit flags from the message: the bits in mask 0x147 select RequestType and bit 0x10 asks
        /// for partial approval; the value is 0 when the field does not parse.
        /// </summary>
        private int options;
        private string transactionTime;
        private string transactionDate;
        private string merchantCheckRef;
        private string transactionType;
        private string employeeNumber;
        private string revenueCenter;
        private string tipAmount;
        private string subTax;
        private string checkNum;
        private string qrCodeData;
        private string checkOpenTime;
        private string uniqueID;

        private const string TRANSTYPE_CreditRefund = "20";
        private const string TRANSTYPE_PURCHASE = "1";
        private const string TRANSTYPE_INQUIRYGC = "31";

        /// <summary>
        /// Called only from ProcessMessage, which treats any exception here as an unreadable QR
        /// code. That includes the request-type checks and Base64 or chip parse failures.
        /// </summary>
        private POSRequest CreatePosRequest()
        {
            var token_limit = -2;

            var request = new POSRequest
            {
                StoreId = StoreId,
                TerminalId = TerminalId,
                ClientEnvironment = ClientEnvironment,

                UserData = uniqueID,
                MerchantReferenceCode = merchantCheckRef,
                ChargeAmount = amount,
                RequestType = RequestType
            };
            // A QR-code refund is accepted only when the message's transaction type is "20";
            // otherwise it is rejected before any chip data is parsed.
            if (request.RequestType == POSRequestType.SyroLixQRCodeRefund && transactionType != TRANSTYPE_CreditRefund)
            {
                throw new FigaroException(ErrorCode.BadlyFormattedRequest, "Not the correct request type");
            }
            // Bit 0x10 lies outside the 0x147 type mask, so it combines with any type: options
            // 0x11 gives a Sale with AllowPartial "Y".
            if ((options & 0x10) == 0x10)
            {
                request.AllowPartial = "Y";
            }
            request.FloorLimit = token_limit;
            // Convert.ToDecimal returns 0 for a null string and throws FormatException on
            // non-numeric text, which ProcessMessage turns into the invalid-QR response.
            request.TaxAmount = System.Convert.ToDecimal(subTax);
            request.TipAmount = System.Convert.ToDecimal(tipAmount);
            request.Offline = false;
            request.CardType = "credit";
            // Leading zeros are stripped, e.g. "000123" becomes "123".
            request.InvoiceNumber = checkNum.TrimStart('0');
            request.RegisterNumber = GetRegisterNumber();
            byte[] qrCodeArray = System.Convert.FromBase64String(qrCodeData);

            //--------------------------------------------------------------------
            // Handling of the QR Code data from the POS
            //
            // 1) Base64 decode the original QRCode byte array from POS
            //
            // 2) Use the Syrolix QRCode/Chip Card parser ChipData class to create a
            //    new tag list or array that can be iterated based on the Syrolix tag man
            //    called "originalData" for 1)
            //
            // 3) Pass the iterator and any associated CHIP tag data to the transcription 
            //    method to split the chip data from the QR CODE and place into a new 
            //    structure that can be added to the POSrequest as EMV_chipData
            //
            // 4) Base64 encode the EMV_chip data structure and add it to POS request or
            //    we can use the Syrolix QRCode/ChipData class to encode its tag list for us 
            //
            //--------------------------------------------------------------------

            ChipData originalData = new ChipData(qrCodeArray, false);

            var newChipCardData = new PosChipData();
            // Fills newChipCardData in place; tags keep the order they had in the QR data.
            Transcribe(newChipCardData, originalData);

            // Only the kept tags are re-encoded, so the forwarded chip data carries none of the
            // tags Transcribe drops or the Track2 tag.
            request.Pos_chipData = Convert.ToBase64String(new ChipData(newChipCardData.TransactionTags).Serialize());
            // Track2 stays null when the QR data has no Track2 tag; the exception from TrimStart
            // then sends ProcessMessage down the invalid-QR path.
            request.Pos_track2 = newChipCardData.Track2.TrimStart('0');

            request.WorkstationId = GetRegisterNumber();
            request.Pos_entryMode = entryMode;

            return request;
        }



        /// <summary>
        /// Accumulator that Transcribe writes into across recursive calls; Track2 holds the decoded
        /// ASCII text and is kept out of TransactionTags.
        /// </summary>
        public class PosChipData
        {
            public List<ChipDataElement> TransactionTags = new List<ChipDataElement>();
            public string Track2 = null;
        }

        /// <summary>
        /// Walks the tag list once and recurses into the value of each template-style tag, so
        /// nested elements land in the same flat PosChipData. A later Track2 tag overwrites an
        /// earlier one.
        /// </summary>
        public static void Transcribe(PosChipData posChipData, ChipData allTags)
        {
            foreach (ChipDataElement element in allTags)
            {
                byte[] bytes;
                switch (element.TagId)
                {

                    case ChipTags.Track2EquivalentData:  // this one is important because it is encoded and needs to be ASCII
                        bytes = null;
                        try
                        {
                            // The decoded buffer is zeroed in the finally block even if the string
                            // conversion throws.
                            bytes = ChipTags.Formats.Decode_cn(element);
                            var track2Str = Encoding.ASCII.GetString(bytes);
                            posChipData.Track2 = track2Str;
                        }
                        finally
                        {
                            if (bytes != null)
                                Array.Clear(bytes, 0, bytes.Length);
                        }
                        break;


                    case 0x56:
                    case 0x58:
                    case ChipTags.ApplicationPrimaryAccountNumberPAN:
                    case ChipTags.ApplicationExpirationDate:
                    case ChipTags.ApplicationPrimaryAccountNumberPANSequenceNumber: // skip PAN Sequence Number
                        // Don't pass on any of these...
                        break;

                    case 0xc0:
                    case 0xc1:
                        // Don't pass these on
                        break;

                    case ChipTags.ApplicationTemplate:
                    case 0x62:
                    case 0xbf64:
                        // The element's value is parsed as its own tag list, and its children go
                        // through the same rules, so a card-number tag inside a template is still
                        // dropped.
                        var source = new ChipData(element.Value, false);
                        Transcribe(posChipData, source);
                        break;

                    default:
                        posChipData.TransactionTags.Add(element);
                        break;
                }
            }
        }
        /// <summary>
        /// Fields in order: header, type, status, message, balance, approved amount, tip, a
        /// constant 0, name on card, approval code and request id. Amounts use "F", so 12.5 prints
        /// as "12.50".
        /// </summary>
        string CreateMicrosResponse(POSResponse response)
        {
            var res = new StringBuilder();
            res.Append(GetHeader());
            res.Append(Type).Append(FS);
            res.Append(ResponseStatus(response)).Append(FS);
            res.Append(Message(response)).Append(FS);

            // A null AccountBalance prints as "0", not "0.00".
            string balance = "0";
            if (response.AccountBalance != null)
            {
                balance = response.AccountBalance.Value.ToString("F");
            }

            res.Append(balance).Append(FS);
            res.Append(response.ApprovedAmount.ToString("F")).Append(FS);
            res.Append(response.TipAmount.GetValueOrDefault().ToString("F")).Append(FS);
            res.Append('0').Append(FS);

            res.Append(response.NameOnCard).Append(FS);
            res.Append(response.ApprovalCode).Append(FS);
            res.Append(response.RequestId);

            return Request.TerminateReponse(res.ToString());
        }

        /// <summary>
        /// Follows the field layout of CreateMicrosResponse with status "2", the exception message
        /// as text, zero amounts, and empty name, code and request id.
        /// </summary>
        string CreateExeptionResponse(Exception e)
        {
            var result = new StringBuilder();

            result.Append(GetHeader());
            result.Append(Type).Append(FS);

            result.Append("2").Append(FS);              //Invalid card info msg status
            result.Append(e.Message).Append(FS);
            result.Append("0").Append(FS);  //Available Balance
            result.Append("0").Append(FS); //Approved amount
            result.Append("0").Append(FS);               // Tip
            result.Append("0").Append(FS);                 //Tax
            result.Append("").Append(FS);  //Name on Card
            result.Append("").Append(FS);  //Authorization Code
            result.Append("").Append(FS);  //CAPMS Request ID

            return Request.TerminateReponse(result.ToString());
        }

        public POSRequestType RequestType
        {
            get
            {
                // Only exact masked values map to a type: 0x100 alone selects the QR refund, while
                // 0x101 masks to 0x101 and throws. The throw surfaces inside CreatePosRequest.
                switch (options & 0x147)
                {
                    case 0x01: return POSRequestType.Sale;
                    case 0x03: return POSRequestType.ConditionalRefund;
                    case 0x100: return POSRequestType.SyroLixQRCodeRefund;
                    default: throw new ArgumentOutOfRangeException();
                }
            }
        }
        /// <summary>
        /// The inner catch keeps request-building failures away from the FigaroException handler;
        /// only exceptions from RunRequest or formatting reach it.
        /// </summary>
        public override string ProcessMessage(InputBase ib)
        {
            try
            {
                POSRequest posRequest = null;
                POSResponse response = null;
                try
                {
                    posRequest = CreatePosRequest();
                }
                catch (Exception ex)
                {
                    posRequest = null;
                    ib.context.entry.LogMessage(ex);
                    //The Syrolix apps read data so fast they always me invalud
                    // Emuate a microAuth response
                    response = new POSResponse();
                    // The emulated response carries decision "E" and zero amounts, so
                    // CreateMicrosResponse can format it like a real reply.
                    response.Decision = "E";
                    response.Message = "Invalid QR Code read.  Please try again";
                    response.ApprovedAmount = 0;
                    response.TipAmount = 0;
                    response.AccountBalance = 0;
                    response.ApprovalCode = string.Empty;
                    response.NameOnCard = string.Empty;
                    response.RequestId = string.Empty;

                }

                if (posRequest != null)
                {
                    response = ib.RunRequest(posRequest);
                }

                return CreateMicrosResponse(response);
            }
            catch (FigaroException e)
            {
                ib.context.Logger.LogMessage(ib.context.entry, e);
                return CreateExeptionResponse(e);
            }
        }
        /// <summary>
        /// Reads seventeen fields by position. An array shorter than that throws
        /// IndexOutOfRangeException here, and an unparsable amount or options value becomes 0.
        /// </summary>
        public static new Request Parse(string[] inputInformation, LogEntry log)
        {
            int x = 0;
            Chqrpay request = new Chqrpay();

            request.Type = inputInformation[x++];
            request.MerchantId = inputInformation[x++];
            request.entryMode = inputInformation[x++];
            decimal tranAmount;
            request.amount = (decimal.TryParse(inputInformation[x++], out tranAmount)) ? tranAmount : 0;

            int iOptions;
            request.options = (int.TryParse(inputInformation[x++], out iOptions)) ? iOptions : 0;
            request.merchantCheckRef = inputInformation[x++];
            request.transactionTime = inputInformation[x++];
            request.transactionDate = inputInformation[x++];
            request.transactionType = inputInformation[x++];
            request.employeeNumber = inputInformation[x++];
            request.revenueCenter = inputInformation[x++];
            request.tipAmount = inputInformation[x++];
            request.subTax = inputInformation[x++];
            request.checkNum = inputInformation[x++];
            request.qrCodeData = inputInformation[x++];
            request.checkOpenTime = inputInformation[x++];
            request.uniqueID = inputInformation[x++];

            return request;
        }
    }
}
