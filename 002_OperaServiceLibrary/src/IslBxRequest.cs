/*
 * Parses a positional batch-transaction message into a request that also exposes its data through
 * IMicrosTransactionData, then decides how to settle it. ProcessMessage first fills the expiry,
 * card number and revenue center from a stored transaction. It finds that transaction by the
 * discretionary-data request id or by matching this request. It then chooses a path: capture by
 * request id, reject, capture through a token lookup, offline token lookup, or plain approval.
 * Every path ends in ReturnResult, which adds approved amounts to the shared batch state and
 * appends the masked card or token for versioned messages.
 */
using System;
using System.Linq;
using WelsaLor;
using WelsaLor.Utilities;


namespace OperaServiceLibrary
{
    public class IslBxRequest : Request, IMicrosTransactionData
    {
        /// <summary>
        /// Fallback card number, returned by MicrosTokenCardNumber only when Track2 and ManPan are
        /// both empty.
        /// </summary>
        string cardNumber;

        /// <summary>
        /// Request id of the first stored transaction with the same token, merchant and check;
        /// RequestID falls back to it when the discretionary data is empty.
        /// </summary>
        public string RequestIDToCapture;
        public string SeqNo2 { get; set; }
        public string RevenueCenter { get; set; }
        public string TransactionType { get; set; }
        public string CardInfoFormat { get; set; }
        public string Track2 { get; set; }
        public string GuestName { get; set; }
        public string ManPan { get; set; }
        string expDate;
        /// <summary>
        /// A non-empty Track2 always wins, so setting this property then changes only the stored
        /// fallback, not what the getter returns.
        /// </summary>
        public string ManExpiryDate {
            get
            {
                if (!string.IsNullOrEmpty(Track2))
                    return CAPMSUtilities.ExtractExpirationExpMMYY(Track2);
                return expDate;
            }
          set{expDate = value;}
        }
        public string IssueNumber { get; set; }
        public string StartDate { get; set; }
        public decimal Amount { get; set; }
        public string TipAmount { get; set; }
        public string PaymentDate { get; set; }
        public string PaymentTime { get; set; }
        public string NumAuths { get; set; }
        public string Auth1Type { get; set; }
        public string Auth1Code { get; set; }
        public string Auth1Amount { get; set; }
        public string Auth1DiscretionaryData { get; set; }
        public string Auth2Type { get; set; }
        public string Auth2Code { get; set; }
        public string Auth2Amount { get; set; }
        public string Auth2DiscretionaryData { get; set; }
        public string CheckNumber { get; set; }
        public string Employee { get; set; }
        public string RevenueCenterNumber { get; set; }
        public string RfidIndicator { get; set; }
        public string TokenIndicator { get; set; }
        public string Token { get; set; }
        public string StreetAddress { get; set; }
        public string ZipCode { get; set; }
        /// <summary>
        /// Priority is the card number from Track2, then ManPan, then the stored field; the setter
        /// touches only that last fallback.
        /// </summary>
        public string MicrosTokenCardNumber
        {       get
            {
                if (!string.IsNullOrEmpty(Track2))
                    return CAPMSUtilities.ExtractCardNumber(Track2);
                else if (!string.IsNullOrEmpty(ManPan))
                {
                    return ManPan;
                }
                return cardNumber;
            }
            set {cardNumber = value;}
        }

        // Determine version type passed on the wire
        // Updates format of the response
        public bool VersionOne { get; set; }
        /// <summary>
        /// Static, so it holds the VersionOne value of whichever request ran ProcessMessage most
        /// recently.
        /// </summary>
        public static bool FormatOne { get; set; }


        /// <summary>
        /// The second authorization wins unless its code is empty or starts with "RePrin":
        /// Auth1Code "123456" with Auth2Code "RePrint" returns "123456".
        /// </summary>
        public string AuthCode
        {
            get
            {
                if (!string.IsNullOrEmpty(Auth2Code) && !Auth2Code.StartsWith("RePrin"))
                {
                    return Auth2Code;
                }
                return  Auth1Code;
            }
        }
        /// <summary>
        /// Uses the second amount only when it is non-empty and the second code does not start with
        /// "RePrin"; otherwise it uses the first amount.
        /// </summary>
        public string Authamount
        {
            get
            {
                if (!string.IsNullOrEmpty(Auth2Amount) && !Auth2Code.StartsWith("RePrin"))
                {
                    return Auth2Amount;
                }
                return Auth1Amount;
            }
        }
        public string ExpDate { get { return ManExpiryDate; } }
        public string Last4 { get { return CAPMSUtilities.ExtractLast4CharactersFromAString(MicrosTokenCardNumber); } }
        /// <summary>
        /// Applies the same "RePrin" rule to the discretionary data; ProcessMessage and
        /// RecoverTransactionMissingData treat a non-empty result as a request id.
        /// </summary>
        public string PMSData {
            get
            {
                if (!string.IsNullOrEmpty(Auth2DiscretionaryData) && !Auth2Code.StartsWith("RePrin"))
                {
                    return Auth2DiscretionaryData;
                }
                return Auth1DiscretionaryData;
            }
        }

        /// <summary>
        /// Discretionary data comes first, then RequestIDToCapture, so a value carried on the wire
        /// beats one recovered from storage.
        /// </summary>
        public string RequestID
        {
            get
            {
                string jsResult = PMSData;
                if (!string.IsNullOrEmpty(jsResult))
                {
                    return jsResult;
                }

                return RequestIDToCapture;
            }
        }

        public BatchedStatus BatchStatus
        {
            get
            {
                // A zero amount marks an authorization-only entry; any other amount, negative
                // included, counts as success.
                return Amount == 0 ? BatchedStatus.Authonly : BatchedStatus.Success;
            }
        }
        public decimal FloorLimit
        {
            get
            {
                // The floor limit will trigger the switch to talk with micros to ask 
                // for authentication (SAF-like transactions)
                // We Don't support this but we need to give 2.05 requestors enough room to
                // give us transactions.
                decimal toResult = Amount + 1;
                // Always one above the amount, e.g. 25.00 gives 26.00.
                return toResult;
            }
        }

        /// <summary>
        /// Reads fields in wire order, validating each against its format code, and returns the
        /// partly filled request as soon as the array runs out, so absent trailing fields stay
        /// null. A recognized leading version field shifts everything by one and marks the message
        /// as versioned. Only unversioned messages carry the token and address fields. An
        /// IndexOutOfRangeException is logged, and the request filled so far is returned.
        /// </summary>
        public static new Request Parse(string[] inputInformation, WelsaLor.Utilities.LogEntry log)
        {
            IslBxRequest request = new IslBxRequest();

            try
            {
                int x = 0;

                request.Type = inputInformation[x++];

                if (inputInformation.Length <= x)
                    return request;

                // IsVersionField decides whether the second element is a version or already the
                // merchant id.
                if (CAPMSUtilities.IsVersionField(inputInformation[x]))
                {
                    request.Version = inputInformation[x++];
                    CAPMSUtilities.ValidateMicroMessageField(request.Version, "A6", "Version");
                    request.VersionOne = false;
                }
                else
                {
                    request.VersionOne = true;
                }

                if (inputInformation.Length <= x)
                    return request;
                request.MerchantId = inputInformation[x++];
                CAPMSUtilities.ValidateMicroMessageField(request.MerchantId, "A16", "MerchandID");

                if (inputInformation.Length <= x)
                    return request;
                request.RevenueCenter = inputInformation[x++];
                CAPMSUtilities.ValidateMicroMessageField(request.RevenueCenter, "A2", "Revenue Center Type");

                if (inputInformation.Length <= x)
                    return request;
                request.TransactionType = inputInformation[x++];
                CAPMSUtilities.ValidateMicroMessageField(request.TransactionType, "N1", "Transaction Type");

                if (inputInformation.Length <= x)
                    return request;
                request.CardInfoFormat = inputInformation[x++];
                CAPMSUtilities.ValidateMicroMessageField(request.CardInfoFormat, "N1", "Card Info Format");

                if (inputInformation.Length <= x)
                    return request;
                request.Track2 = inputInformation[x++];
                CAPMSUtilities.ValidateMicroMessageField(request.Track2, "A40", "Track 2 Card Info");

                if (inputInformation.Length <= x)
                    return request;
                request.GuestName = inputInformation[x++];
                CAPMSUtilities.ValidateMicroMessageField(request.GuestName, "A26", "Guest Name");

                if (inputInformation.Length <= x)
                    return request;
                request.ManPan = inputInformation[x++];
                CAPMSUtilities.ValidateMicroMessageField(request.ManPan, "N20", "Manually Entered Info - Accound Number");

                if (inputInformation.Length <= x)
                    return request;
                request.ManExpiryDate = inputInformation[x++];
                CAPMSUtilities.ValidateMicroMessageField(request.ManExpiryDate, "N4", "Manually Entered Info - Expiration Date");

                if (inputInformation.Length <= x)
                    return request;
                request.IssueNumber = inputInformation[x++];
                CAPMSUtilities.ValidateMicroMessageField(request.IssueNumber, "A2", "Issue Number");

                if (inputInformation.Length <= x)
                    return request;
                request.StartDate = inputInformation[x++];
                CAPMSUtilities.ValidateMicroMessageField(request.StartDate, "N4", "Start Date");

                if (inputInformation.Length <= x)
                    return request;

                // The raw text is validated before parsing. If TryParse fails, Amount keeps its
                // default 0, which later makes the request auth-only and turns a capture into a
                // Void.
                CAPMSUtilities.ValidateMicroMessageField(inputInformation[x], "$8", "Payment Amount");
                decimal tranAmount;
                if (decimal.TryParse(inputInformation[x++], out tranAmount))
                {
                    request.Amount = tranAmount;
                }

                if (inputInformation.Length <= x)
                    return request;
                request.TipAmount = inputInformation[x++];
                CAPMSUtilities.ValidateMicroMessageField(request.TipAmount, "$8", "Tip Amount");

                if (inputInformation.Length <= x)
                    return request;
                request.PaymentDate = inputInformation[x++];
                CAPMSUtilities.ValidateMicroMessageField(request.PaymentDate, "N4", "Payment Date");

                if (inputInformation.Length <= x)
                    return request;
                request.PaymentTime = inputInformation[x++];
                CAPMSUtilities.ValidateMicroMessageField(request.PaymentTime, "N4", "Payment Time");

                if (inputInformation.Length <= x)
                    return request;
                request.NumAuths = inputInformation[x++];
                CAPMSUtilities.ValidateMicroMessageField(request.NumAuths, "N1", "Number of Authorizations");

                if (inputInformation.Length <= x)
                    return request;
                request.Auth1Type = inputInformation[x++];
                CAPMSUtilities.ValidateMicroMessageField(request.Auth1Type, "N1", "1st Authorization Type");

                if (inputInformation.Length <= x)
                    return request;
                request.Auth1Code = inputInformation[x++];
                CAPMSUtilities.ValidateMicroMessageField(request.Auth1Code, "A6", "1st Authorization Code");

                if (inputInformation.Length <= x)
                    return request;
                request.Auth1Amount = inputInformation[x++];
                CAPMSUtilities.ValidateMicroMessageField(request.Auth1Amount, "$8", "1st Authorization Amount");

                if (inputInformation.Length <= x)
                    return request;
                request.Auth1DiscretionaryData = inputInformation[x++];
                CAPMSUtilities.ValidateMicroMessageField(request.Auth1DiscretionaryData, "A32", "Discretionary data associated with the 1st authorization");

                if (inputInformation.Length <= x)
                    return request;
                request.Auth2Type = inputInformation[x++];
                CAPMSUtilities.ValidateMicroMessageField(request.Auth2Type, "N1", "2nd Authorization Type");

                if (inputInformation.Length <= x)
                    return request;
                request.Auth2Code = inputInformation[x++];
                CAPMSUtilities.ValidateMicroMessageField(request.Auth2Code, "A6", "2nd Authorization Code");

                if (inputInformation.Length <= x)
                    return request;
                request.Auth2Amount = inputInformation[x++];
                CAPMSUtilities.ValidateMicroMessageField(request.Auth2Amount, "$8", "2nd Authorization Amount");

                if (inputInformation.Length <= x)
                    return request;
                request.Auth2DiscretionaryData = inputInformation[x++];
                CAPMSUtilities.ValidateMicroMessageField(request.Auth2DiscretionaryData, "A32", "Discretionary data associated with the 2nd authorization");

                if (inputInformation.Length <= x)
                    return request;
                // Zeros are stripped before validation, so "000042" is checked and stored as "42".
                request.CheckNumber = inputInformation[x++].TrimStart('0');
                CAPMSUtilities.ValidateMicroMessageField(request.CheckNumber, "N6", "Guest Check Number");

                if (inputInformation.Length <= x)
                    return request;
                request.Employee = inputInformation[x++];
                CAPMSUtilities.ValidateMicroMessageField(request.Employee, "N9", "Employee Number");

                if (inputInformation.Length <= x)
                    return request;
                request.RevenueCenterNumber = inputInformation[x++];
                CAPMSUtilities.ValidateMicroMessageField(request.RevenueCenterNumber, "N9", "Revenue Center Number");

                if (inputInformation.Length <= x)
                    return request;
                request.RfidIndicator = inputInformation[x++];
                CAPMSUtilities.ValidateMicroMessageField(request.RfidIndicator, "N1", "RFID Transaction Indicator");

                if (inputInformation.Length <= x)
                    return request;
                // Versioned messages end at the RFID indicator.
                if (request.VersionOne)
                {
                    request.TokenIndicator = inputInformation[x++];
                    CAPMSUtilities.ValidateMicroMessageField(request.TokenIndicator, "A1", "Token Indicator");

                    if (inputInformation.Length <= x)
                        return request;
                    request.Token = inputInformation[x++];
                    CAPMSUtilities.ValidateMicroMessageField(request.Token, "A19", "Token");

                    if (inputInformation.Length <= x)
                        return request;
                    request.StreetAddress = inputInformation[x++];
                    CAPMSUtilities.ValidateMicroMessageField(request.StreetAddress, "A20", "AVS Cardholder Street Address");

                    if (inputInformation.Length <= x)
                        return request;
                    request.ZipCode = inputInformation[x++];
                    CAPMSUtilities.ValidateMicroMessageField(request.ZipCode, "N9", "AVS Cardholder Zip Code");
                }
            }
            catch (IndexOutOfRangeException e)
            {
                // Just report this and we'll catch it below 
                log.LogMessage(e);
            }
            return request;
        }

        /// <summary>
        /// Looks up the stored transaction by the discretionary-data request id when present,
        /// otherwise by matching this request's fields. A match fills an empty expiry and replaces
        /// the card number when it is empty or in token form. The match also always overwrites the
        /// revenue center, and the first transaction with the same token, merchant and check
        /// supplies RequestIDToCapture. Without a match nothing changes.
        /// </summary>
        void RecoverTransactionMissingData(MicrosDataAccess access)
        {
            // Get previous auth information
            IMicrosTransactionData transaction = null;
            if (!string.IsNullOrEmpty(PMSData))
            {
                transaction = access.GetMicrosTransactionByRequestID(PMSData);
            }
            else 
            {
                transaction = access.GetExistingTransaction(this);
            }
        
            if (transaction != null)
            {
                // Has no visible effect when Track2 is set, since the getter prefers the Track2
                // expiry.
                ManExpiryDate = string.IsNullOrEmpty(ManExpiryDate) ? transaction.ExpDate : ManExpiryDate;
                MicrosTokenCardNumber = (string.IsNullOrEmpty(MicrosTokenCardNumber) || CAPMSUtilities.IsMicrosTokenCardNumber(MicrosTokenCardNumber))
                    ? transaction.MicrosTokenCardNumber
                    : MicrosTokenCardNumber;
                // Overwritten even when the message supplied its own value.
                RevenueCenterNumber = transaction.RevenueCenterNumber;

               IMicrosTransactionData[] jsResult = access.GetAllExistingTransactionByJSToken_MerchantID_CheckNumber(this);
                if (jsResult != null && jsResult.Length > 0)
                    RequestIDToCapture = jsResult[0].RequestID;
            }
        }
        /// <summary>
        /// True when the manual expiry equals the capture marker or is empty; the markers are
        /// compared as plain strings.
        /// </summary>
        private bool NeedToPreformCapture()
        {
            if (ManExpiryDate == CaptureExpiryDate ||
                string.IsNullOrEmpty(ManExpiryDate))
            {
                return true;
            }
            return false;
        }

         /// <summary>
         /// RecoverTransactionMissingData runs first because the expiry and card number it fills
         /// decide the path and the masked card in the reply. The first matching branch wins.
         /// Discretionary data with a capture expiry captures by that request id. An expiry
         /// matching none of the capture, return or pass-through markers is rejected as
         /// unsupported. A capture expiry without discretionary data captures via a token lookup.
         /// An Auth2Code starting with "LA" or "FO" goes offline, and the rest are approved as-is.
         /// So a return-marker expiry with Auth2Code "LA1234" takes the offline path.
         /// </summary>
         public override string ProcessMessage(InputBase ib)
        {
            // Manages Database access for transaction, token, and other information
            MicrosDataAccess Access = new MicrosDataAccess();

           // Copies this message's format flag into the static property before any reply text is
           // built.
           FormatOne = VersionOne;
            string strBRSP = GetHeader();
            strBRSP = strBRSP + SequenceNumber + " BX_RSP<FS>"; //This differs from the command coming in
            // The version field is echoed only when the incoming message carried one.
            if (!VersionOne)
                strBRSP = strBRSP + Version + FS;

            // We want to go against the transaction and not just the token
            RecoverTransactionMissingData(Access);
            // First lets see if the request have a request id in the PMS data

            if (!string.IsNullOrEmpty(PMSData) && NeedToPreformCapture())
                strBRSP += CaptureRequestOnPMSDiscrestionaryData(ib, Access);
            // Is this a capture
            else if (ManExpiryDate != CaptureExpiryDate && ManExpiryDate != ReturnExpiryDate && ManExpiryDate != PassThruExpiryDate )
                strBRSP += ReturnResult("2", Amount, "Unsupported Transaction");
            else if (NeedToPreformCapture())
                strBRSP += CaptureRequest(ib, Access);
            else if (Auth2Code != null && (Auth2Code.StartsWith("LA") || Auth2Code.StartsWith("FO")))
                strBRSP += ProcessOffline(ib);
            else
                strBRSP += ReturnResult("1", Amount, "P100 APPROVED");
            return TerminateReponse(strBRSP);
        }

         /// <summary>
         /// Decision "A" yields status "1" and counts toward the batch; otherwise the status is "2"
         /// with the error code, e.g. ErrorCode "203" gives "P203 DECLINED".
         /// </summary>
         private string CaptureRequestOnPMSDiscrestionaryData(InputBase ib, MicrosDataAccess access)
         {

             // Uses the request id carried in the PMS data itself.
             POSResponse jsResult = CaptureRequestByRequestID(ib, PMSData, access);

             if (jsResult.Decision == "A")
                 return ReturnResult("1", Amount, "P100 APPROVED");
             return ReturnResult("2", this.Amount, "P" + jsResult.ErrorCode + " DECLINED");
         }

        /// <summary>
        /// Sends a Void when Amount is zero and an Adjust to Amount otherwise. It targets the given
        /// request id and strips leading zeros from the check number.
        /// </summary>
        private POSResponse CaptureRequestByRequestID(InputBase ib, string requestID, MicrosDataAccess access)
        {
            decimal dAmount = System.Convert.ToDecimal(Amount);
            InputBase jsIib = ib;

            POSRequest pos = new POSRequest
            {
                RequestType = Amount == 0 ? POSRequestType.Void : POSRequestType.Adjust,
                MerchantReferenceCode = " ",
                RequestId = requestID,
                InvoiceNumber = CheckNumber == null ? null : CheckNumber.TrimStart('0'),
                ChargeAmount = dAmount
            };

            POSResponse jsResult = jsIib.RunRequest(pos);
            // The status is written after the call whatever the decision, so a declined capture is
            // recorded too.
            access.SetStatus(this);

            return jsResult;
        }

 

        // Old Capture Request was not on the wire
        private string CaptureRequest(InputBase ib, MicrosDataAccess databaseAccess)
        {

            // Get the capture token
            POSResponse response = ib.RunRequest(new POSRequest
            {
                RequestType = POSRequestType.GetToken1114147,
                MerchantReferenceCode = LookupReferenceCode(MicrosTokenCardNumber, RevenueCenterNumber, CheckNumber, MerchantId)
            });
            // Any decision other than "A" on the token lookup declines without attempting a
            // capture.
            if (!String.Equals(response.Decision, "A"))
                return ReturnResult("2", Amount, "P" + response.ErrorCode + " DECLINED");

            // The lookup's RequestId becomes the id that the Void or Adjust targets.
            response = CaptureRequestByRequestID(ib, response.RequestId, databaseAccess);

            if (response.Decision == "A")
                return ReturnResult("1", Amount, "P100 APPROVED");
            return ReturnResult("2", this.Amount, "P" + response.ErrorCode + " DECLINED");

        }


    

        /// <summary>
        /// Only looks up the token; status "1" needs a non-empty approval code. The response's
        /// approved amount, not this request's Amount, goes into the batch total, with ErrorCode as
        /// the reason.
        /// </summary>
        private string ProcessOffline(InputBase ib)
        {
            POSResponse posResponse = null;
              POSRequest posRequest = new POSRequest
              {
                  MerchantReferenceCode = LookupReferenceCode(MicrosTokenCardNumber, RevenueCenterNumber, CheckNumber, MerchantId),
                  RequestType = POSRequestType.GetToken1114147
              };
              posResponse = ib.RunRequest(posRequest);
             return ReturnResult(string.IsNullOrEmpty(posResponse.ApprovalCode) ? "2" : "1", posResponse.ApprovedAmount, posResponse.ErrorCode);
        }

        /// <summary>
        /// Status "1" adds the given amount to the shared batch totals before the reply is built,
        /// so only approved results are counted. Versioned replies then carry an empty field and
        /// either the token or the masked card: "1234567890123456" becomes twelve X characters
        /// followed by "3456".
        /// </summary>
        private string ReturnResult(string status, decimal amount, string reason = "")
        {
            string strStatus = status + FS;



            if (status == "1")
                Request.batchState.AddRequest(amount);


            strStatus = strStatus + reason + FS;
            if (!VersionOne)
            {
                if (string.IsNullOrEmpty(MicrosTokenCardNumber))
                {
                    strStatus = strStatus + FS + Token + FS;
                }
                else
                {
                    strStatus = strStatus + "<FS>XXXXXXXXXXXX" + MicrosTokenCardNumber.Substring(12) + FS;
                }
            }
            return strStatus;
        }

        public override Request MaskedCloneForLog()
        {
            // MemberwiseClone copies field references, so assigning masked strings on the clone
            // leaves Track2 and ManPan on the live request unchanged.
            var ret = (IslBxRequest)this.MemberwiseClone();
            ret.Track2 = Scrubber.MaskTrack2(Track2);
            ret.ManPan = Scrubber.MaskTrack2(ManPan);

            return ret;
        }
    }
}
