/*
 * Handles one card payment message. ProcessMessage first looks for a saved reply to an identical
 * earlier message. Otherwise it builds a POSRequest from the parsed fields and runs it through the
 * InputBase, either directly or as a lookup followed by a reauthorization. The response is kept in
 * posResponse_member, recorded for duplicate checking, saved for batching through MicrosDataAccess
 * when approved, and turned into a field-separated reply. The Options bit field drives the request
 * type, offline mode, partial approval, which request ID is reported and the batched status. The
 * class implements IMicrosTransactionData, so the data access layer reads its fields directly.
 */
using System;
using WelsaLor;
using System.Data.SqlClient;
using WelsaLor.Utilities;

namespace OperaServiceLibrary
{
    /// <summary>
    /// Several IMicrosTransactionData members read posResponse_member, so they only carry response
    /// values after ProcessMessage has stored the response.
    /// </summary>
    public class IslPay2Request : Request, IMicrosTransactionData
    {
        /// <summary>
        /// CardType value that ToCardType maps to "debit"; any other value, including null, maps to
        /// "credit".
        /// </summary>
        const string CardTypeDebit = "20";
        /// <summary>
        /// Option bits that RequestType matches after masking; both bits together (3) mean
        /// AuthorizeCapture.
        /// </summary>
        const int AUTHORIZE = 0x01;
        const int CAPTURE = 0x02;

        /// <summary>
        /// Response of the current ProcessMessage call, and null until it is set. While it is null,
        /// AuthCode for online transactions and RequestID outside bits 0x44 both return null.
        /// </summary>
        WelsaLor.POSResponse posResponse_member;
        public string EntryMode { get; set; }
        public string Track2Data { get; set; }
        public string Track1Name { get; set; }
        public string MaskedCardNumber { get; set; }

        /// <summary>
        /// Gets the account Number read in from the MSR.  This could be a tokenized card number with a j on the end, for example.
        /// </summary>
        public string MicrosTokenCardNumber
        {
            get
            {
                return JsToken;
            }
        }
        public string ExpMonthYear { get; set; }
        public string IssueNumber { get; set; }
        public string FloorLimitString { get; set; }
        /// <summary>
        /// Parses FloorLimitString on each read; null or non-numeric text yields -2, which
        /// SaveMicrosTransaction stores as fixed-point text.
        /// </summary>
        public decimal FloorLimit
        {
            get
            {
                try { return decimal.Parse(FloorLimitString); }
                catch {  return -2M; }
            }
        }
        public decimal OriginalAmount  { get; set; }
        public int Options  { get; set; }
        public string MicrosCheckRefId  { get; set; }
        public string TransDate  { get; set; }
        public string TransTime { get; set; }
        public string CardType { get; set; }
        public string TransType { get; set; }
        public string EmployeeId { get; set; }
        public string RevenueCenterNumber { get; set; }
        public string TipAmount { get; set; }
        public string TaxAmount { get; set; }
        public string CheckNumber { get; set; }
        public string QRSeq { get; set; }
        public string OrigAuthAmount { get; set; }
        public string EMsrDataBlock { get; set; }
        public string CashBackAmount { get; set; }
        public string _requestID { get; set; }
        public string CheckOpenTime { get; set; }
        public string JsToken { get; set; }
        public string ToCardType { get
            {
                return CardType == CardTypeDebit ? "debit" : "credit";
            }
        }
 
        protected virtual POSRequest CreateNonReauthPosRequest(string merchantReferenceCode, decimal floorLimit)
        {
            var parsedEmvData = new EmsrDict(EMsrDataBlock);
            // Builds the request for every path except reauthorization. Tagged values (EK, E2, EM
            // and so on) come from the EMSR block. Tip and tax go through Convert.ToDecimal, so
            // null text gives 0 and non-numeric text throws. Offline follows bit 0x2000.
            // InvoiceNumber drops leading zeros, e.g. "000123" becomes "123". RequestType is read
            // here, so an Options value it has no case for throws before anything is sent.
            // RequestId is only filled for bits 0x44, because posResponse_member is still null at
            // this point.
            return new POSRequest()
            {
                StoreId = StoreId,
                TerminalId = TerminalId,
                ClientEnvironment = ClientEnvironment,
                UserData = MakeUserData(JsToken, ExpMonthYear, RevenueCenterNumber, CheckOpenTime, CheckNumber, Options),
                MerchantReferenceCode = merchantReferenceCode,
                ChargeAmount = OriginalAmount,
                RequestType = RequestType,
                RequestId = RequestID,
                AllowPartial = AllowPartial ? "Y" : null,
                Pos_trackKsn = parsedEmvData["EK"],
                Pos_track2e = parsedEmvData["E2"],
                Pos_entryMode = parsedEmvData["EM"],
                Pos_encMode = parsedEmvData["ET"],
                Pos_msrType = parsedEmvData["MT"],
                FallBackReason = parsedEmvData["FM"],
                pinKSN = parsedEmvData["PS"],
                pinBlock = parsedEmvData["PB"],
                FloorLimit = floorLimit,
                TaxAmount = Convert.ToDecimal(TaxAmount),
                TipAmount = Convert.ToDecimal(TipAmount),
                Offline = (Options & 0x2000) != 0,
                CardType = ToCardType,
                MaskedCardNumber = MaskedCardNumber,
                InvoiceNumber = CheckNumber.TrimStart( new char[] {'0'} ),
                RegisterNumber = GetRegisterNumber()
            };
        }

        /// <summary>
        /// Builds the authorization sent after a successful lookup; only amount, identifiers, floor
        /// limit and the looked-up request ID are set, and CheckNumber keeps its leading zeros.
        /// </summary>
        protected virtual POSRequest CreateReauthPosRequest(string refCode, string requestID)
        {
            // Empty or null text means 0; any other text goes through Convert.ToDecimal, so
            // non-numeric text throws here rather than giving -2 as FloorLimit does.
            decimal? floorlimit = string.IsNullOrEmpty( FloorLimitString ) ? 0M : Convert.ToDecimal(FloorLimitString);

            // Create Reauthorize request
            return new POSRequest
            {
                RequestType = POSRequestType.Authorize,
                ChargeAmount = OriginalAmount,
                InvoiceNumber = CheckNumber,
                RequestId = requestID,
                StoreId = StoreId,
                TerminalId = TerminalId,
                MerchantReferenceCode = refCode,
                RegisterNumber = GetRegisterNumber(),
                FloorLimit = floorlimit,
            };
        }

        /// <summary>
        /// Returns a shallow copy for logging with the PB and PS values replaced; only the copy's
        /// EMsrDataBlock string is reassigned, so the live request keeps its data.
        /// </summary>
        public override Request MaskedCloneForLog()
        {
            var result = (IslPay2Request)MemberwiseClone();
            if ( !String.IsNullOrEmpty(result.EMsrDataBlock ) )
            {
                // The block is tags joined by [GS], each a two-letter name, [RS] and a value, e.g.
                // "EK[RS]abc[GS]PB[RS]1234" becomes "EK[RS]abc[GS]PB[RS]MaskedForSecurity".
                var emvTags = result.EMsrDataBlock.Split( new[] { "[GS]" }, StringSplitOptions.None );
                var newEmvTags = new System.Text.StringBuilder();
                foreach( var tag in emvTags )
                {
                    // Pieces of two characters or fewer, such as the empty piece between two
                    // adjacent [GS] markers, are left out of the copy.
                    if ( tag.Length > 2 )
                    {
                        if ( tag.StartsWith( "PB" ) )
                        {
                            newEmvTags.Append( "PB[RS]MaskedForSecurity[GS]" );
                        }
                        else if ( tag.StartsWith( "PS" ) )
                        {
                            newEmvTags.Append( "PS[RS]MaskedForSecurity[GS]" );
                        }
                        else
                        {
                            newEmvTags.Append( tag + "[GS]" );
                        }
                    }
                }
                // Removes the four-character "[GS]" appended after the last kept tag.
                newEmvTags.Length -= 4;
                result.EMsrDataBlock = newEmvTags.ToString();
            }
            return result;
        }

        /// <summary>
        /// Masking with 0x0147 ignores other bits such as 0x10, 0x1000 and 0x2000, so 0x2013 masks
        /// to 0x03 and gives AuthorizeCapture.
        /// </summary>
        public POSRequestType RequestType
        {
            get
            {
                switch (Options & 0X0147)
                {
                    case AUTHORIZE: return POSRequestType.Authorize;
                    case CAPTURE: return POSRequestType.Capture;
                    case 3: return POSRequestType.AuthorizeCapture;
                    case 4: return POSRequestType.OpenTabAuthorize;
                    // 0x44 (bits 0x40 and 0x04 together) is also a void, so a void carrying bit
                    // 0x04 is not taken for OpenTabAuthorize.
                    case 0x44:
                    case 0x40: return POSRequestType.Void;
                    case 0x100: return POSRequestType.Credit;
                    // Any other combination throws, for example 0x05, 0x41, or Options 0 from an
                    // unparsable field.
                    default: throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// CreateNonReauthPosRequest sends this as "Y" or null, and ProcessThroughFigaro clears it
        /// again for offline requests.
        /// </summary>
        public bool AllowPartial
        {
            get { return (Options & 0x10) != 0; }
        }

        public bool ReturnBalance
        {
            get { return (Options & 0x10) != 0; }
        }

        public string CardNumber
        {
            get { return JsToken; }
        }

        public string AuthCode
        {
            get
            {
                // Offline transactions (bit 0x2000) get a local code from the check number padded
                // on the right: "12" gives "LA1200", and longer numbers are not shortened. Online
                // ones use the stored response's approval code.
                if ( (Options & 0x2000) == 0x2000 )
                {
                    return "LA" + CheckNumber.PadRight(4, '0');
                }
                return ((posResponse_member == null) ? null : posResponse_member.ApprovalCode);
            }
            
        }

        /// <summary>
        /// Uses the same ToString("F") text as GenerateHashStrings, so the saved amount and the
        /// duplicate key agree.
        /// </summary>
        public string Authamount
        {
            get { return OriginalAmount.ToString("F"); }
        }

        public string ExpDate
        {
            get { return ExpMonthYear; }
        }

        public string Last4
        {
            get { return CAPMSUtilities.ExtractLast4CharactersFromAString( JsToken ); }
        }

        /// <summary>
        /// With bit 0x04 or 0x40 set, this returns the request ID parsed from the message, which
        /// names the earlier transaction. Otherwise it returns the response's ID, so it is null
        /// before a response exists. The setter always writes _requestID, which
        /// StoreMicrosTransactionForBatching also marks voided during a reauthorization.
        /// </summary>
        public string RequestID
        {
            get
            {
                //If duplicate or void, provide requestId
                if ( (Options & 0x44) != 0 )
                    return _requestID;
                return posResponse_member == null ? null : posResponse_member.RequestId;
            }
            set
            {
                _requestID = value;
            }
        }

        /// <summary>
        /// Checks run in order, so bit 0x40 wins: 0x43 is Voided, 0x03 or 0x2003 is Batched, 0x1001
        /// is Reauthorized and 0x01 is NewAuthorization.
        /// </summary>
        public BatchedStatus BatchStatus
        {
            get
            {
                // A void marks the sale it names (its RequestID) voided.
                if ( (Options & 0x40) == 0x40 )
                    return BatchedStatus.Voided;
                if ( (Options & 0X03) == 0X03 )
                    return BatchedStatus.Batched;
                if ( (Options & 0x1000) == 0x1000 )
                    return BatchedStatus.Reauthorized;
                return BatchedStatus.NewAuthorization;
            }
        }

        /// <summary>
        /// Sends the request and returns the raw response without saving anything. With bit 0x1000
        /// set it reauthorizes through ReAuth; otherwise it sends one request from
        /// CreateNonReauthPosRequest with chip data chosen by transaction kind.
        /// </summary>
        protected virtual POSResponse ProcessThroughFigaro( InputBase ib )
        {
            POSRequest pRequest;
            var emvfields = new EmsrDict( EMsrDataBlock );
            decimal floorLimit = string.IsNullOrEmpty( FloorLimitString ) ? 0M : Convert.ToDecimal( FloorLimitString );
            // The merchant ID is cut at the first '+', so "1234+A" passes "1234".
            var referenceCode = MakeReferenceCode( JsToken, RevenueCenterNumber, CheckNumber, MerchantId.Split('+')[0] );
            POSResponse prsp = new POSResponse();
            if ( (Options & 0x1000) != 0 )
            {
                var cn = new WelsaLor.Utilities.CardNumber( JsToken, ExpMonthYear, null );
                prsp = ReAuth(ib, cn, referenceCode, OriginalAmount.ToString(), CheckNumber, floorLimit);
                if ( !String.IsNullOrEmpty( prsp.MerchantReferenceCode ) )
                {
                    // The token becomes the part of the returned reference code before the first
                    // '-', so the saved row and the reply carry that token.
                    JsToken = prsp.MerchantReferenceCode.Split( '-' )[0];
                }

            }
            else
            {
                pRequest = CreateNonReauthPosRequest( referenceCode, floorLimit );
                // Offline requests never ask for partial approval.
                if ( pRequest.Offline )
                {
                    pRequest.AllowPartial = null;
                }

                // Masking with 0x0107 ignores void bit 0x40 and the higher bits. Refunds and plain
                // authorizations send ED as original chip data, capture-type requests send it as
                // current chip data, and other values send neither.
                switch ( (PayOptions)(Options & 0x0107) ) 
                {
                    case PayOptions.ISLRefund:
                    case PayOptions.Authorize:
                        pRequest.Pos_originalChipData = emvfields["ED"];
                        break;
                    case PayOptions.Capture:
                    case PayOptions.AuthorizeCapture:
                    case PayOptions.OpenTabAuthorize:
                        pRequest.Pos_chipData = emvfields["ED"];
                        break;
                }
                
                prsp = ib.RunRequest( pRequest );
            }
            return prsp;
        }

       /*ISL_PAY
                                3string  transactionType,
                                4string  merchantID,
                                5string  entryMode,
                                6string  track2,
                                7 string track1Name,
                                8string  maskedCardNumber,
                                9string  expMonthYearString,
                                10string issueNumber,
                                11string floorLimit,
                                12string originalAmount,
                                13string options,
                                14string checkRefId,
                                15string transDate,
                                16string transTime,
                                17string cardType,
                                18string transType,
                                19string employeeId,
                                20string rvc,
                                21string tipAmount,
                                22string taxAmount,
                                23string checkNumber,
                                24string qrSeq,
                                25string originalAuthAmount,
                                26string encryptedMsrData,
                                27string cashBackAmount,
                                28string requestID,
                                29string checkOpenTime,

       ISLPAY_RESPONCE
                              3 status,
                              4 responceMessage,
                              5 responseCodeString,
                              6 accountBalanceString,
                              7 authorizedamount,
                              8 tipAmount,
                              9 swipedCardAccountNumber,
                              10 swipedCardExpMonthYear,
                              11 swipedCardIssueNumber,
                              12 collectedTaxAmount,
                              13 optionalMessage,
                              14 name,
                              15 approvalCode,
                              16 avsResponce,
                              17 cvResponce,
                              18 accountType,
                              19 additionalData,
                              20 requestID,
                              21 QRSeq */

        public override string ProcessMessage( InputBase ib )
        {
            #region Check Dups
     
            // One container serves both the search for a saved reply and the recording of the new
            // one. It identifies the message by store, revenue center, time, date and the
            // GenerateHashStrings fields.
            var dupTrackerContainer = new DupTrackerContainer(StoreId, RevenueCenterNumber, TransTime, TransDate, GenerateHashStrings());
            try
            {
                // A non-empty result is the formatted reply to an earlier identical message; it is
                // returned as is, without contacting the processor again.
                string prevResponce = CheckDuplicateMessage(dupTrackerContainer);
                if ( !String.IsNullOrEmpty( prevResponce ) )
                {
                    ib.context.entry.LogMessage( "DuplicateCheck", "Duplicate transaction detected.  Sending saved response.", false, true );
                    return prevResponce;
                }
            }
            catch(Exception error)
            {
                // A failing duplicate check is only logged, and the message is then processed as
                // new.
                ib.context.entry.LogMessage(error);
            }

            #endregion

            POSResponse prsp = ProcessThroughFigaro( ib );

            // Must be set before tracking and saving, since AuthCode and RequestID read it when
            // MicrosDataAccess stores this object.
            posResponse_member = prsp;

            #region Track Dups
            try
            {
                // Failures while recording are logged and ignored, so the reply is still sent.
                TrackDuplicateMessage(dupTrackerContainer, prsp);
            }
            catch (Exception error)
            {
                ib.context.entry.LogMessage(error);
            }
            #endregion

            StoreMicrosTransactionForBatching( prsp );

            return ConvertPosResponseToISLPAYResponce( prsp );
        }

        /// <summary>
        /// Only approved responses are saved. For a reauthorization (bit 0x1000) the row of the
        /// earlier request, named by the parsed request ID, is marked Voided first. This
        /// transaction is then saved and its BatchStatus written under its own RequestID, which
        /// without bits 0x44 is the new ID from the response.
        /// </summary>
        private void StoreMicrosTransactionForBatching( POSResponse prsp )
        {
            if ( prsp.Decision == "A" ) //Only store successful transactions
            {
                MicrosDataAccess mda = new MicrosDataAccess();
                if ( (Options & 0x1000) == 0x1000 )
                {
                    mda.SetStatus( _requestID, BatchedStatus.Voided );
                }
                mda.SaveMicrosTransaction( this );
                mda.SetStatus( this );
            }
        }
        private void TrackDuplicateMessage(DupTrackerContainer dupTrackerContainer, POSResponse response)
        {
            dupTrackerContainer.TrackDups(response);
        }

        private string CheckDuplicateMessage(DupTrackerContainer dupTrackerContainer)
        {
            // Online authorizations (bit 0x01 set, 0x2000 clear) skip the check entirely: 0x03
            // skips it, while 0x2001 or 0x02 goes through it.
            if ((Options & 0x2000) == 0 && (Options & 0x01) == 0x01)
            {
                return null;
            }
            POSResponse prsp = dupTrackerContainer.CheckDup();
            if (prsp != null)
            {
                return ConvertPosResponseToISLPAYResponce(prsp);
            }
            
            return null;
        }

        /// <summary>
        /// Builds the reply in the order of the ISLPAY_RESPONCE list. It holds status, message and
        /// response code 0, then the balance ("0.0" when missing), approved amount, echoed tip,
        /// token as account number and expiry. Issue number 0, tax 0000, an empty optional message,
        /// name, approval code and empty AVS and CV results follow. It ends with account type 30,
        /// the EMSR block, the request ID and QRSeq 0.
        /// </summary>
        private string ConvertPosResponseToISLPAYResponce( POSResponse prsp )
        {
            string accountBalanceString = (prsp.AccountBalance == null) ? "0.0" : prsp.AccountBalance.ToString();

            string resp = GetHeader();
            resp += Type + FS;
            resp += ResponseStatus(prsp) + FS;
            resp += Request.Message(prsp) + FS;
            resp += "0<FS>";
            resp += accountBalanceString + FS;
            resp += prsp.ApprovedAmount + FS;
            resp += TipAmount + FS;
            resp += JsToken + FS;
            resp += ExpMonthYear + FS;
            resp += "0<FS>";
            resp += "0000<FS>";
            resp += FS;
            resp += prsp.NameOnCard + FS;
            resp += MakeApprovalCode(prsp) + FS;
            resp += FS;
            resp += FS;
            resp += "30<FS>";
            resp += ConstructEmsrBlock(prsp) + FS;
            resp += prsp.RequestId + FS;
            resp += "0<FS>";

            return TerminateReponse(resp);
        }
        /// <summary>
        /// Various fields to look for duplicates against.  All fields must match.
        /// </summary>
        /// <returns></returns>
        private string[] GenerateHashStrings()
        {
            // These values, in this order, form the duplicate key; adding or removing one changes
            // which messages count as the same.
            return new string[]
                {
                    TransTime, 
                    TransDate, 
                    OriginalAmount.ToString("F"), 
                    EMsrDataBlock, 
                    CheckNumber, 
                    CheckOpenTime,
                    RevenueCenterNumber,
                    GetRegisterNumber(),
                    StoreId
                };
        }

        /// <summary>
        /// Convert the 1 letter responce codes used in our decision strings back to the strings available by freeway.
        /// </summary>
        /// <param name="prsp"></param>
        /// <returns></returns>
        string ToFreewayDecision( POSResponse prsp )
        {
            // Unknown decision letters throw InvalidProgramException, which ConstructEmsrBlock
            // passes on while the reply is being built.
            switch ( prsp.Decision )
            {
                case "A":
                    return "ACCEPT";
                case "F":
                    return "FAILURE";
                case "E":
                    return "ERROR";
                case "R":
                    return "REJECT";
                default:
                    throw new InvalidProgramException();
            }
        }

        string ConstructEmsrBlock(POSResponse prsp)
        {
            // Offline responses get an empty EMSR field.
            if ( Error.IsOfflineResponse( prsp ) )
                return "";
            
            // Uses the same [GS]/[RS] tag layout that MaskedCloneForLog splits; FR and PR both
            // carry the error code.
            return
 
 
            "FD[RS]" + ToFreewayDecision(prsp) + 
            "[GS]FR[RS]" + prsp.ErrorCode +
            "[GS]ED[RS]" + prsp.ChipData +
            "[GS]ME[RS]" + prsp.Message +
            "[GS]PR[RS]" + prsp.ErrorCode +
            "[GS]AP[RS]" + prsp.ApprovalCode +
            "[GS]AA[RS]" + prsp.ApprovedAmount;

 

        }

        /// <summary>
        /// Trims the check number so that we have only the last 4 digits.  Pads left with 0 if needed.
        /// </summary>
        /// <returns></returns>
        private string ClipCheck()
        {
            return new StringEx( CheckNumber ).ClipString( 4, '0' ); ;
        }

        private string MakeApprovalCode(POSResponse prsp)
        {
            // Without an approval code in the response, a local code is built from the clipped
            // check number.
            return prsp.ApprovalCode ?? "LA" + ClipCheck();
        }

        /// <summary>
        /// Runs two requests: a lookup of the original transaction by reference code, then an
        /// authorization against the request ID that the lookup returned.
        /// </summary>
        public POSResponse ReAuth( InputBase ib, WelsaLor.Utilities.CardNumber cn, string refCode, string Amount, string CheckNumber, decimal? floorLimit )
        {
            // Look up the original transaction via the reference code.
            // If it was successful, create a reauth request with the required info.
            POSRequest pRequest = new POSRequest
            {
                RequestType = POSRequestType.Lookup,
                MerchantReferenceCode = LookupReferenceCode( refCode )
            };
            var prsp = ib.RunRequest( pRequest );

            // When the lookup fails, a response is made up carrying the lookup's decision and
            // code, so the caller saves nothing and the original authorization is kept.
            if ( prsp.Decision != "A" )
            {
                // Reauth not available for this transaction.
                return new POSResponse
                           {
                               Decision = prsp.Decision,
                               ErrorCode = prsp.ErrorCode
                           };
            }
            // Joins the looked-up prefix with the rest of the given code: a lookup code "TOK9-A-B"
            // and refCode "TOK1-5-77" give "TOK9-5-77".
            refCode = prsp.MerchantReferenceCode.Split( '-' )[0] + "-" + refCode.Split( new char[] { '-' }, 2 )[1];

            pRequest = CreateReauthPosRequest( refCode, prsp.RequestId );
            return ib.RunRequest( pRequest );
        }
    }
}
