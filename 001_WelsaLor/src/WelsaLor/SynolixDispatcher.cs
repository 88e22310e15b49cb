/*
 * Sends each incoming request to a handler chosen by its RequestType and returns a response
 * message. Transport requests build their own reply. Transactions run while holding the lane's
 * lock, through a FreewayAuthorizeProcessor, and are voided if they were authorized but not
 * approved. Device commands share one helper that finds the lane and picks a POI driver from the
 * device's driver name. V1 transaction requests are copied into the current request type, run
 * through the same path, and the reply is copied back with its EMV receipt tags flattened into one
 * pipe-separated string.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using ChipTags = OperaServiceLibrary.SyroLix.ChipTags;
namespace WelsaLor
{
    /// <summary>
    /// Holds no per-request state. The only field is the config helper given at construction, so
    /// one instance can serve every request type.
    /// </summary>
    internal class SynolixDispatcher : IRequestDispatcher
    {
        public SynolixDispatcher(WelsaLor.Util.ConfigHelper syscfg)
        {
            _syscfg = syscfg;
        }

        /// <summary>
        /// Only an unknown RequestType throws here. Every other failure is handled inside the
        /// chosen handler, except exceptions from the transaction path, which has no catch of its
        /// own and lets them reach the caller.
        /// </summary>
        public MessageBase Dispatch(RequestBase request)
        {
          switch (request.RequestType)
          {
              case RequestType.Transport:
                // Transport requests produce their reply themselves; no lane, lock or driver is
                // involved.
                return ((WelsaLor.ITransportRequest)request).GetResponseMessage();
              // The V1 type is tested before the cast so that V1 requests are converted and get a
              // V1 reply. Any other object is cast to TransactionRequest, which throws
              // InvalidCastException if it is neither type.
              case RequestType.Transaction:
                  // custom compatibility fix for transaction v1 compat
                  if (request is WelsaLor.Compatibility.TransactionRequestV1)
                      return DoV1Transaction((WelsaLor.Compatibility.TransactionRequestV1)request);
                  else
                      return DoTransaction((WelsaLor.TransactionRequest)request);
              // Each device command passes its typed request and a matching Run method to
              // RunDirectPoiCommand. The method group converts to the Func that the helper
              // expects, so all four commands share the same lane lookup and error handling.
              case RequestType.FormEntry:
                  return RunDirectPoiCommand<FormEntryRequest>((FormEntryRequest) request, RunFormEntryRequest);
              case RequestType.DevInfo:
                  return RunDirectPoiCommand<DevInfoRequest>((DevInfoRequest) request, RunDevInfoRequest);
              case RequestType.LineDisplay:
                  return RunDirectPoiCommand<LineDisplayRequest>((LineDisplayRequest) request, RunLineDisplayRequest);
              case RequestType.SigCap:
                  return RunDirectPoiCommand<SigCapRequest>((SigCapRequest) request, RunSigCapRequest);
              // Thrown out of Dispatch as a plain Exception; nothing in this class catches it.
              default:
              throw new Exception("Unknown RequestType: " + request.RequestType);
          }
        }

        /// <summary>
        /// Finds the lane and driver and runs a device-info request. It returns E/3120 when the
        /// lane or driver is missing and F/3136 on any exception. This is the same sequence
        /// RunDirectPoiCommand follows, but without the FccException pass-through.
        /// </summary>
        private ResponseBase DoDevInfo(DevInfoRequest req)
        {
            // Starts with the kernel logger so that exceptions thrown before the lane is found can
            // still be logged; it is swapped for the lane's logger once the lane exists.
            var log = MsrLib.MsrLibKernel.Logger;

            try
            {
                //find the lane
                MsrLib.MsrLibKernel.FindDevice(req.LaneId);
                // FindDevice runs first, so GetLane is asked only after the device lookup for this
                // lane id has been attempted; the cast throws if the lane found is not a
                // SynolixLane.
                var lane = (SynolixLane)MsrLib.MsrLibKernel.GetLane(req.LaneId, false);
                if (lane == null) return req.CreateErrorResponse("E", "3120", "NoLaneObject");
                log = lane.GetLogger();

                var poiDriver = GetPoiDriver(lane);
                if (poiDriver == null) return req.CreateErrorResponse("E", "3120", "NoDeviceObject");

                return RunDevInfoRequest(poiDriver, req);
            }
            catch (Exception ex)
            {
                // Any exception, including a failed cast, is logged and turned into decision F
                // with code 3136, not rethrown.
                log.LogMessage(MsrLib.Logging.MsrLogLevel.Error, "Exception while processing form entry request: {0}", ex);
                return req.CreateErrorResponse("F", "3136");
            }
        }

        /// <summary>
        /// Forwards straight to the driver; the response type depends on the driver chosen by
        /// GetPoiDriver.
        /// </summary>
        private ResponseBase RunDevInfoRequest(PoiDrivers.PoiDriver poi, DevInfoRequest req)
        {
            return poi.DevInfo(req);
        }

        /// <summary>
        /// Finds the lane and driver and runs a line-display request, following the same steps and
        /// error codes as DoDevInfo.
        /// </summary>
        private ResponseBase DoLineDisplay(LineDisplayRequest req)
        {
            var log = MsrLib.MsrLibKernel.Logger;

            try
            {
                //find the lane
                MsrLib.MsrLibKernel.FindDevice(req.LaneId);
                var lane = (SynolixLane)MsrLib.MsrLibKernel.GetLane(req.LaneId, false);
                if (lane == null) return req.CreateErrorResponse("E", "3120", "NoLaneObject");
                log = lane.GetLogger();

                var poiDriver = GetPoiDriver(lane);
                if (poiDriver == null) return req.CreateErrorResponse("E", "3120", "NoDeviceObject");

                return RunLineDisplayRequest(poiDriver, req);
            }
            catch (Exception ex)
            {
                // The request type is passed as text in {0} and the exception in {1}.
                log.LogMessage(MsrLib.Logging.MsrLogLevel.Error, "Exception while processing {0} request: {1}", req.RequestType.ToString(), ex);
                return req.CreateErrorResponse("F", "3136");
            }
        }

        private ResponseBase RunLineDisplayRequest(PoiDrivers.PoiDriver poi, LineDisplayRequest req)
        {
            return poi.LineDisplay(req);
        }

        /// <summary>
        /// Runs any handler under one catch, which turns an exception into F/3136. No lane lookup
        /// happens here, so the handler must find its own lane and driver.
        /// </summary>
        private MessageBase DoPoiDirect<T>(T req,Func<T,MessageBase> handler) where T:RequestBaseEx
        {
            
            var log = MsrLib.MsrLibKernel.Logger;

            try
            {
                return handler(req);
            }
            catch (Exception ex)
            {
                // The arguments are in swapped order: {1} takes req.RequestType and {0} takes the
                // exception, so the line reads as "<type> request: <exception>".
                log.LogMessage(MsrLib.Logging.MsrLogLevel.Error, "Exception while processing {1} request: {0}", ex, req.RequestType);
                return req.CreateErrorResponse("F", "3136");
            }
        }

        /// <summary>
        /// Runs one transaction from start to end on its lane. The steps are: find the lane, take
        /// its lock, check card removal, run it with a new processor, apply the legacy signature
        /// format, then void it if it was authorized but not approved. Every refusal is returned as
        /// a TransactionResponse with decision E, not thrown.
        /// </summary>
        private TransactionResponse DoTransaction(TransactionRequest treq)
        {
            //find the lane
            MsrLib.MsrLibKernel.FindDevice(treq.LaneId);
            // This second argument of false is also passed by every other lane lookup in this
            // class.
            var lane = (SynolixLane)MsrLib.MsrLibKernel.GetLane(treq.LaneId, false);
            MsrLib.Logging.IMsrLogger log;
            // A missing lane returns E with code 500 before any lock is tried and before the
            // lane's logger is taken.
            if (lane == null)
            {
                var resp = new TransactionResponse
                {
                    Decision = "E",
                    Message = "No device",
                    ErrorCode = "500"
                };
                return resp;
            }
           log = lane.GetLogger();
            // obtain exclusive lock to process transaction
            // (should be instant unless another verb is currently in progress)
            using (var lockHandle = lane.Lock.TryLock("DoTransaction", 500))
            {
                // TryLock returns a handle even on failure, so ownership must be checked. The
                // using block disposes the handle on every return path below, including the early
                // error returns.
                if (!lockHandle.IsOwner)
                {
                    // Logs the current owner's name when known, else "unknown", to show which
                    // operation holds the lane.
                    log.LogMessage(MsrLib.Logging.MsrLogLevel.Debug, "Could not acquire lane lock (currently owned by {0})", lane.Lock.CurrentLockOwner ?? "unknown");
                    var resp = new TransactionResponse
                    {
                        Decision = "E",
                        Message = "Device busy",
                        ErrorCode = "3141",
                    };
                    return resp;
                }

                // If the lane requires the customer to remove their card for any reason,
                // then force them to remove it
                if (lane.UserMustRemoveCardBeforeTransaction(treq))
                {
                    // Checked only after the lock is held, so no other operation on this lane can
                    // change the card state between this check and the transaction.
                    return new TransactionResponse()
                    {
                        Decision = "E",
                        Message = "Remove card, then retry",
                        ErrorCode = "3142"
                    };
                }
                
                // A new processor is made for each transaction; its DidAuthorize flag therefore
                // reflects only this run and can drive the failsafe below.
                var poiProcessor = new FreewayAuthorizeProcessor(_syscfg, lane.Logger);
                var trsp = lane.RunTransaction(treq, poiProcessor);
                // Runs before the failsafe check, so the signature on a voided response is
                // reformatted as well.
                ApplyCompat_LegacySigFormat(treq, trsp);

                // The failsafe void runs only when the decision is not "A" and the processor
                // reports that an authorization took place. An approved result, or a failure
                // before any authorization, skips it.
                if (trsp.Decision != "A" && poiProcessor.DidAuthorize)
                {
                    try
                    {
                        // Both null arguments and the reason text are passed as they stand; the
                        // processor decides what to void from its own state.
                        poiProcessor.VoidFailedTransaction(null, "SynolixDispatcher failsafe",null);
                    }
                    catch (Exception ex)
                    {
                        // A failed void is only logged; the original response is still returned
                        // with its decision unchanged.
                        log.LogMessage(MsrLib.Logging.MsrLogLevel.Error, "Failsafe void of authorized transaction failed: {0}", ex);
                    }
                }
                return trsp;
            }
        }

        /// <summary>
        /// Converts between the V1 transaction types and the current ones by copying properties one
        /// at a time. A property not named in these lists keeps the default of the newly created
        /// object.
        /// </summary>
        class CompatV1
        {
            /// <summary>
            /// Copies only the listed properties from the V1 request into a new TransactionRequest.
            /// Values are assigned directly, so reference-type members such as ChipData or
            /// SerialItems end up referenced by both objects.
            /// </summary>
            public static TransactionRequest ConvertV1Request(WelsaLor.Compatibility.TransactionRequestV1 v1req)
            {

                TransactionRequest tr = new TransactionRequest();

                tr.StoreId = v1req.StoreId;
                tr.TerminalId = v1req.TerminalId;
                tr.CustomerId = v1req.CustomerId;
                tr.ClerkId = v1req.ClerkId;
                tr.MerchantReferenceCode = v1req.MerchantReferenceCode;
                tr.InvoiceNumber = v1req.InvoiceNumber;
                tr.TransactionAmount = v1req.TransactionAmount;
                tr.AllowPartial = v1req.AllowPartial;
                tr.TaxAmount = v1req.TaxAmount;
                tr.TipAmount = v1req.TipAmount;
                tr.RegisterNumber = v1req.RegisterNumber;
                tr.TransactionType = v1req.TransactionType;
                tr.Options = v1req.Options;
                tr.PaymentDataSource = v1req.PaymentDataSource;
                tr.CashBackAmount = v1req.CashBackAmount;
                tr.BinRate = v1req.BinRate;
                tr.DCCAmount = v1req.DCCAmount;
                tr.PartialAmount = v1req.PartialAmount;
                tr.CardType = v1req.CardType;
                tr.RequestId = v1req.RequestId;
                tr.TransactionMode = v1req.TransactionMode;
                tr.IndustryDataType = v1req.IndustryDataType;
                tr.FolioNumber = v1req.FolioNumber;
                tr.CheckinDate = v1req.CheckinDate;
                tr.CheckoutDate = v1req.CheckoutDate;
                tr.ExpectedDuration = v1req.ExpectedDuration;
                tr.RoomRate = v1req.RoomRate;
                tr.UseDcc = v1req.UseDcc;
                tr.DCCInquiryOnly = v1req.DCCInquiryOnly;
                tr.FirstSixDigits = v1req.FirstSixDigits;
                tr.ClientApplication = v1req.ClientApplication;
                tr.ClientApplicationVersion = v1req.ClientApplicationVersion;
                tr.ClientEnvironment = v1req.ClientEnvironment;
                tr.ForeignAmt = v1req.ForeignAmt;
                tr.ExchangeRate = v1req.ExchangeRate;
                tr.ForeignCurrency = v1req.ForeignCurrency;
                tr.ForeignCurrencyAlpha = v1req.ForeignCurrencyAlpha;
                tr.Margin = v1req.Margin;
                tr.CurrencyIndicator = v1req.CurrencyIndicator;
                tr.BinCurrencyCode = v1req.BinCurrencyCode;
                tr.EntryMode = v1req.EntryMode;
                tr.MaskedCardNumber = v1req.MaskedCardNumber;
                tr.NameOnCard = v1req.NameOnCard;
                tr.FirstName = v1req.FirstName;
                tr.LastName = v1req.LastName;
                tr.Street1 = v1req.Street1;
                tr.Street2 = v1req.Street2;
                tr.City = v1req.City;
                tr.State = v1req.State;
                tr.PostalCode = v1req.PostalCode;
                tr.EnableAVS = v1req.EnableAVS;
                tr.CreateTokenOnly = v1req.CreateTokenOnly;
                tr.TokenType = v1req.TokenType;
                tr.OriginalAmount = v1req.OriginalAmount;
                tr.TransactionTime = v1req.TransactionTime;
                tr.CardNumber = v1req.CardNumber;
                tr.ExpiryDate = v1req.ExpiryDate;
                tr.CvNumber = v1req.CvNumber;
                tr.ChipData = v1req.ChipData;
                tr.SigData = v1req.SigData;
                tr.IsRefund = v1req.IsRefund;
                tr.ForceOffline = v1req.ForceOffline;
                tr.UpdateToken = v1req.UpdateToken;
                tr.VerbalAuthCode = v1req.VerbalAuthCode;
                tr.FloorLimit = v1req.FloorLimit;
                tr.Offline = v1req.Offline;
                tr.GetSignature = v1req.GetSignature;
                tr.ForceDeviceUpdate = v1req.ForceDeviceUpdate;
                tr.CardRead = v1req.CardRead;
                tr.Abort = v1req.Abort;
                tr.TokenDynExp = v1req.TokenDynExp;
                tr.QuickServeFloorLimit = v1req.QuickServeFloorLimit;
                tr.SerialItems = v1req.SerialItems;
                tr.IsToken = v1req.IsToken;

                return tr;
            }

            /// <summary>
            /// Copies the listed response properties into a new V1 response, then adds the EMV
            /// receipt fields. The receipt step cannot fail this method, because its errors are
            /// swallowed.
            /// </summary>
            public static WelsaLor.Compatibility.TransactionResponseV1 ConvertToV1Response(TransactionResponse trsp)
            {
                WelsaLor.Compatibility.TransactionResponseV1 tr = new WelsaLor.Compatibility.TransactionResponseV1();

                tr.RequestId = trsp.RequestId;
                tr.AccountBalance = trsp.AccountBalance;
                tr.PartialApproval = trsp.PartialApproval;
                tr.PartialAmount = trsp.PartialAmount;
                tr.ApprovedAmount = trsp.ApprovedAmount;
                tr.MaskedCardNumber = trsp.MaskedCardNumber;
                tr.ApprovalCode = trsp.ApprovalCode;
                tr.CardTypeCode = trsp.CardTypeCode;
                tr.Token = trsp.Token;
                tr.ExpiryDate = trsp.ExpiryDate;
                tr.DccElected = trsp.DccElected;
                tr.authAndCaptureOnly = trsp.authAndCaptureOnly;
                tr.ExchangeRate = trsp.ExchangeRate;
                tr.ForeignCurrency = trsp.ForeignCurrency;
                tr.ForeignCurrencyAlpha = trsp.ForeignCurrencyAlpha;
                tr.ForeignAmount = trsp.ForeignAmount;
                tr.Margin = trsp.Margin;
                tr.MerchantReferenceCode = trsp.MerchantReferenceCode;
                tr.CheckNumber = trsp.CheckNumber;
                tr.SigCaptured = trsp.SigCaptured;
                tr.EntryMode = trsp.EntryMode;
                tr.OriginalChipData = trsp.OriginalChipData;
                tr.ChipData = trsp.ChipData;
                tr.Signature = trsp.Signature;
                tr.Network = trsp.Network;
                tr.RequestType = trsp.RequestType;
                tr.BatchNumOrBusinessDate = trsp.BatchNumOrBusinessDate;
                tr.PrintFlag = trsp.PrintFlag;
                tr.PromptMessage = trsp.PromptMessage;
                tr.NameOnCard = trsp.NameOnCard;
                tr.CardIssuerName = trsp.CardIssuerName;
                tr.CardData = trsp.CardData;
                tr.TokenExpiration = trsp.TokenExpiration;
                tr.AvsCode = trsp.AvsCode;
                tr.AvsCodeRaw = trsp.AvsCodeRaw;
                tr.CvCode = trsp.CvCode;
                tr.CvCodeRaw = trsp.CvCodeRaw;
                tr.DCCDisclaimer = trsp.DCCDisclaimer;
                tr.EncMode = trsp.EncMode;
                tr.MsrType = trsp.MsrType;
                tr.Track1 = trsp.Track1;
                tr.Track1e = trsp.Track1e;
                tr.Track1m = trsp.Track1m;
                tr.Track1len = trsp.Track1len;
                tr.Track2 = trsp.Track2;
                tr.Track2e = trsp.Track2e;
                tr.Track2m = trsp.Track2m;
                tr.Track2len = trsp.Track2len;
                tr.Tracke = trsp.Tracke;
                tr.TrackKsn = trsp.TrackKsn;
                tr.Decision = trsp.Decision;
                tr.ErrorCode = trsp.ErrorCode;
                tr.Message = trsp.Message;
                tr.LaneId = trsp.LaneId;

                // Runs last, so the EMV fields it sets come from ReceiptChipData and not from the
                // plain ChipData copied above.
                PopulateReceiptTags(tr, trsp);

                return tr;
            }

            /// <summary>
            /// Turns a one-byte CVM code written as hex into a receipt label. Only the low six bits
            /// count, so the top two bits never change the result.
            /// </summary>
            private static string decodeCVM(string tag9F34)
            {
                string result;
                            // Convert.ToInt16 with base 16 accepts the "0x" prefix the caller
                            // adds. Text that is not hex throws FormatException, which the
                            // caller's empty catch absorbs.
                            Int16 cvm = Convert.ToInt16(tag9F34, 16);
                            // Examples: 0x42 & 0x3F is 0x02, giving "Verified by PIN"; 0x5F & 0x3F
                            // is 0x1F, giving "No CVM Required"; 0x40 & 0x3F is 0x00, giving "Fail
                            // CVM Processing".
                            switch (cvm & 0x3F)
                            {
                                case 0x00: result = "Fail CVM Processing"; break;
                                case 0x01: result = "Verified by PIN"; break;
                                case 0x02: result = "Verified by PIN"; break;
                                case 0x03: result = "Verified by PIN"; break;
                                case 0x04: result = "Verified by PIN"; break;
                                case 0x05: result = "Verified by PIN"; break;
                                case 0x1E: result = "Signature"; break;
                                case 0x1F: result = "No CVM Required"; break;
                                // Any code not listed, such as 0x06 or 0x20, is labelled
                                // "Signature", the same as 0x1E.
                                default: result = "Signature"; break;
                            }
                            return result;
            }

            /// <summary>
            /// Fills the V1 EMV fields from ReceiptChipData and the TAC values of the response,
            /// then joins them into EMVTagData. With no receipt chip data it returns at once and
            /// leaves every field unset, EMVTagData included.
            /// </summary>
            private static void PopulateReceiptTags(
                WelsaLor.Compatibility.TransactionResponseV1 tr,
                TransactionResponse trsp)
            {

                // parse response - chipdata is there are is EMV tags
                if (trsp.ReceiptChipData == null) return;

                // The empty catch below swallows any failure. Fields assigned before the failure
                // stay set, and EMVTagData is assigned only at the end, so it stays unset whenever
                // anything throws.
                try
                {
                    OperaServiceLibrary.SyroLix.ChipData chip = trsp.ReceiptChipData;
                    StringBuilder sb = new StringBuilder();

                    // always clear Tags for each transaction
                    sb.Clear();

                    // Each value is upper-cased only when present; the null-conditional call
                    // leaves a missing tag as null, and the builder below skips it.
                    tr.emvAID = chip.GetPrintableValue(ChipTags.DedicatedFileDFName)?.ToUpper();
                    tr.emvTVR = chip.GetPrintableValue(ChipTags.TerminalVerificationResults)?.ToUpper();
                    tr.emvIAD = chip.GetPrintableValue(ChipTags.IssuerApplicationData)?.ToUpper();
                    tr.emvTSI = chip.GetPrintableValue(ChipTags.TransactionStatusInformation)?.ToUpper();          // tag: 9b
                    tr.emvARC = chip.GetPrintableValue(ChipTags.AuthorisationResponseCode)?.ToUpper();

                    // Tag50 is not upper-cased, unlike the tags around it, so the label keeps its
                    // case.
                    tr.Tag50 = chip.GetPrintableValue(ChipTags.ApplicationLabel);                      // (Text) Application Label
                    tr.Tag5F2A = chip.GetPrintableValue(ChipTags.TransactionCurrencyCode)?.ToUpper();         // Transaction Currency Code
                    tr.Tag5F34 = chip.GetPrintableValue(ChipTags.ApplicationPrimaryAccountNumberPANSequenceNumber)?.ToUpper();         // EMV Sequence Number
                    tr.Tag82 = chip.GetPrintableValue(ChipTags.ApplicationInterchangeProfile)?.ToUpper();           // Application Interchange Profile
                    // Reads the same chip tag as emvTVR, so both fields hold the same value.
                    tr.Tag95 = chip.GetPrintableValue(ChipTags.TerminalVerificationResults)?.ToUpper();           // (Bitmap) Terminal Verification Results
                    tr.Tag9A = chip.GetPrintableValue(ChipTags.TransactionDate)?.ToUpper();           // Transaction Date
                    tr.Tag9C = chip.GetPrintableValue(ChipTags.TransactionType)?.ToUpper();           // Transaction Type
                    decimal temp;
                    string amt = chip.GetPrintableValue(ChipTags.AmountAuthorisedNumeric)?.ToUpper();
                    string amtO = chip.GetPrintableValue(ChipTags.AmountOtherNumeric)?.ToUpper();
                    // Amounts are read as whole minor units and divided by 100. For example,
                    // "000000001234" parses to 1234 and becomes "12.34". Values that fail to parse
                    // leave the field unset.
                    if (decimal.TryParse(amt, out temp)) tr.Tag9F02 = (temp / 100).ToString("F2");  // Amount Authorized
                    if (decimal.TryParse(amtO, out temp)) tr.Tag9F03 = (temp / 100).ToString("F2");  // Amount Other
                    string sTag9F07 = chip.GetPrintableValue(ChipTags.ApplicationUsageControl);
                    // Drops the first three characters and the last one: a 6-character value
                    // "ABCDEF" gives Substring(3, 2) = "DE", and a 4-character value gives an
                    // empty string.
                    if (sTag9F07 != null && sTag9F07.Length >= 4) tr.Tag9F07 = sTag9F07.ToUpper().Substring(3, sTag9F07.Length - 4);
                    tr.Tag9F0D = chip.GetPrintableValue(ChipTags.IssuerActionCodeDefault)?.ToUpper();          // IAC Default
                    tr.Tag9F0E = chip.GetPrintableValue(ChipTags.IssuerActionCodeDenial)?.ToUpper();           // IAC Denial
                    tr.Tag9F0F = chip.GetPrintableValue(ChipTags.IssuerActionCodeOnline)?.ToUpper();           // IAC Online
                    tr.Tag9F10 = chip.GetPrintableValue(ChipTags.IssuerApplicationData)?.ToUpper();        // Issuer Application Data
                    tr.Tag9F12 = chip.GetPrintableValue(ChipTags.ApplicationPreferredName)?.ToUpper();          // Application Preferred Name
                    tr.Tag9F1A = chip.GetPrintableValue(ChipTags.TerminalCountryCode)?.ToUpper();  // Terminal Country Code
                    tr.Tag9F26 = chip.GetPrintableValue(ChipTags.ApplicationCryptogram)?.ToUpper();        // Cryptogram
                    tr.Tag9F27 = chip.GetPrintableValue(ChipTags.CryptogramInformationData)?.ToUpper();               // Cryptogram Information Data
                    tr.Tag9F34 = chip.GetPrintableValue(ChipTags.CardholderVerificationMethodCVMResults)?.ToUpper();        // CVM Results
                    // Only the first two hex digits, the CVM code byte, are decoded. For example,
                    // "420300" gives "0x42", which decodes to "Verified by PIN".
                    if (tr.Tag9F34 != null && tr.Tag9F34.Length >= 2)
                        tr.CVMMethod = decodeCVM("0x" + tr.Tag9F34.Substring(0, 2));
                    tr.Tag9F36 = chip.GetPrintableValue(ChipTags.ApplicationTransactionCounterATC)?.ToUpper();  // Application Transaction Counter
                    tr.Tag9F37 = chip.GetPrintableValue(ChipTags.UnpredictableNumber)?.ToUpper();  // Terminal Random Number

                    string val;
                    // The three TAC fields come from the response itself, not from the chip data,
                    // and are copied only when not null.
                    val = trsp.TACDefault; if (val != null) tr.TagDF03 = val.ToUpper();
                    val = trsp.TACDenial; if (val != null) tr.TagDF04 = val.ToUpper();
                    val = trsp.TACOnline; if (val != null) tr.TagDF05 = val.ToUpper();

                    // Sets these seven fields again from the same chip tags, giving the same
                    // values as the first assignments.
                    tr.Tag50 = chip.GetPrintableValue(ChipTags.ApplicationLabel);                      // (Text) Application Label
                    tr.Tag5F2A = chip.GetPrintableValue(ChipTags.TransactionCurrencyCode)?.ToUpper();         // Transaction Currency Code
                    tr.Tag5F34 = chip.GetPrintableValue(ChipTags.ApplicationPrimaryAccountNumberPANSequenceNumber)?.ToUpper();         // EMV Sequence Number
                    tr.Tag82 = chip.GetPrintableValue(ChipTags.ApplicationInterchangeProfile)?.ToUpper();           // Application Interchange Profile
                    tr.Tag95 = chip.GetPrintableValue(ChipTags.TerminalVerificationResults)?.ToUpper();           // (Bitmap) Terminal Verification Results
                    tr.Tag9A = chip.GetPrintableValue(ChipTags.TransactionDate)?.ToUpper();           // Transaction Date
                    tr.Tag9C = chip.GetPrintableValue(ChipTags.TransactionType)?.ToUpper();           // Transaction Type

                    // place in Tag Data
                    sb.Append(tr.emvAID != null ? "emvAID: " + tr.emvAID : "");
                    // A separator is always added, even when a field is missing. The string
                    // therefore always has 29 slots and 28 "|" characters, so a reader can split
                    // it by position. Each present slot has the form "Name: value".
                    sb.Append("|");
                    sb.Append(tr.emvTVR != null ? "emvTVR: " + tr.emvTVR : "");
                    sb.Append("|");
                    sb.Append(tr.emvIAD != null ? "emvIAD: " + tr.emvIAD : "");
                    sb.Append("|");
                    sb.Append(tr.emvTSI != null ? "emvTSI: " + tr.emvTSI : "");
                    sb.Append("|");
                    sb.Append(tr.emvARC != null ? "emvARC: " + tr.emvARC : "");
                    sb.Append("|");
                    sb.Append(tr.Tag50 != null ? "Tag50: " + tr.Tag50 : "");
                    sb.Append("|");
                    sb.Append(tr.Tag5F2A != null ? "Tag5F2A: " + tr.Tag5F2A : "");
                    sb.Append("|");
                    sb.Append(tr.Tag5F34 != null ? "Tag5F34: " + tr.Tag5F34 : "");
                    sb.Append("|");
                    sb.Append(tr.Tag82 != null ? "Tag82: " + tr.Tag82 : "");
                    sb.Append("|");
                    sb.Append(tr.Tag95 != null ? "Tag95: " + tr.Tag95 : "");
                    sb.Append("|");
                    sb.Append(tr.Tag9A != null ? "Tag9A: " + tr.Tag9A : "");
                    sb.Append("|");
                    sb.Append(tr.Tag9C != null ? "Tag9C: " + tr.Tag9C : "");
                    sb.Append("|");
                    sb.Append(tr.Tag9F02 != null ? "Tag9F02: " + tr.Tag9F02 : "");
                    sb.Append("|");
                    sb.Append(tr.Tag9F03 != null ? "Tag9F03: " + tr.Tag9F03 : "");
                    sb.Append("|");
                    sb.Append(tr.Tag9F07 != null ? "Tag9F07: " + tr.Tag9F07 : "");
                    sb.Append("|");
                    sb.Append(tr.Tag9F0D != null ? "Tag9F0D: " + tr.Tag9F0D : "");
                    sb.Append("|");
                    sb.Append(tr.Tag9F0E != null ? "Tag9F0E: " + tr.Tag9F0E : "");
                    sb.Append("|");
                    sb.Append(tr.Tag9F0F != null ? "Tag9F0F: " + tr.Tag9F0F : "");
                    sb.Append("|");
                    sb.Append(tr.Tag9F10 != null ? "Tag9F10: " + tr.Tag9F10 : "");
                    sb.Append("|");
                    sb.Append(tr.Tag9F12 != null ? "Tag9F12: " + tr.Tag9F12 : "");
                    sb.Append("|");
                    sb.Append(tr.Tag9F1A != null ? "Tag9F1A: " + tr.Tag9F1A : "");
                    sb.Append("|");
                    sb.Append(tr.Tag9F26 != null ? "Tag9F26: " + tr.Tag9F26 : "");
                    sb.Append("|");
                    sb.Append(tr.Tag9F27 != null ? "Tag9F27: " + tr.Tag9F27 : "");
                    sb.Append("|");
                    sb.Append(tr.Tag9F34 != null ? "Tag9F34: " + tr.Tag9F34 : "");
                    sb.Append("|");
                    sb.Append(tr.Tag9F36 != null ? "Tag9F36: " + tr.Tag9F36 : "");
                    sb.Append("|");
                    sb.Append(tr.Tag9F37 != null ? "Tag9F37: " + tr.Tag9F37 : "");
                    sb.Append("|");
                    sb.Append(tr.TagDF03 != null ? "TagDF03: " + tr.TagDF03 : "");
                    sb.Append("|");
                    sb.Append(tr.TagDF04 != null ? "TagDF04: " + tr.TagDF04 : "");
                    sb.Append("|");
                    sb.Append(tr.TagDF05 != null ? "TagDF05: " + tr.TagDF05 : "");

                    // Assigned only after every slot is built, so a partly built string is never
                    // stored.
                    tr.EMVTagData = sb.ToString();
                }
                catch { }
                // The method returns normally whether or not the try block finished.
                return;
            }

        }

        /// <summary>
        /// Changes a V1 request into the current form, runs it through DoTransaction with the same
        /// locking and failsafe, and converts the result back. A null result is passed on as null.
        /// </summary>
        private WelsaLor.Compatibility.TransactionResponseV1 DoV1Transaction(WelsaLor.Compatibility.TransactionRequestV1 v1req)
        {

            TransactionRequest treq = CompatV1.ConvertV1Request(v1req);
            TransactionResponse trsp = DoTransaction(treq);
            if (trsp == null) return null; 
            return CompatV1.ConvertToV1Response(trsp);
        }

        /// <summary>
        /// Apply option to further compatibility for old integrations. If setting
        /// is set in CoreServices.config, covert signature into desired format
        /// (e.g., "points" or "png").
        /// </summary>
        private void ApplyCompat_LegacySigFormat(TransactionRequest treq, TransactionResponse trsp)
        {
            // if not signature, nothing to do...
            if (trsp.SigCapDataObject == null) return;

            // If integrator specified a new signature format, ignore any compat setting
            if (treq.SignatureFormat != SignatureFormatType.none) return;

            // If no fiddling has been specified, silently return
            string sigFormat = System.Configuration.ConfigurationManager.AppSettings["signatureFormat"];
            // The app setting "signatureFormat" is read on each call. When it is absent, the
            // signature keeps the format chosen by the transaction.
            if (sigFormat == null) return;

            // Matching is exact and case-sensitive. Any value other than "points" or "png" leaves
            // the response as it is.
            switch (sigFormat)
            {
                case "points": // legacy points format (not v2 compatible!)
                    trsp.SignatureFormat = SignatureFormatType.oldpoints;
                    trsp.Signature = SignatureUtil.SerializeSignature(trsp.SigCapDataObject, trsp.SignatureFormat);
                    break;
                case "png":
                    trsp.SignatureFormat = SignatureFormatType.png;
                    trsp.Signature = SignatureUtil.SerializeSignature(trsp.SigCapDataObject, trsp.SignatureFormat);
                    break;
            }
        }
        /// <summary>
        /// A null lane gives a null driver, which callers report as E/3120 "NoDeviceObject".
        /// </summary>
        protected static PoiDrivers.PoiDriver GetPoiDriver(SynolixLane lane)
        {
            if (lane == null) return null;
            return GetPoiDriver(lane.Device);
        }

        /// <summary>
        /// Builds a new driver on each call, chosen by the device's Driver property: "fpe" and
        /// "rba" get their own driver classes, and any other value, including a different case,
        /// falls back to MsrLibPoiDriver.
        /// </summary>
        internal static PoiDrivers.PoiDriver GetPoiDriver(MsrLib.IMsrDeviceInstance dev)
        {
            if (dev == null) return null;

            // A null Properties object would throw here; only a null device is checked above.
            switch (dev.Properties.Driver)
            {
                case "fpe":
                    return new PoiDrivers.FpePoiDriver(dev);
                case "rba":
                    return new PoiDrivers.RbaPoiDriver(dev);
                default:
                    return new PoiDrivers.MsrLibPoiDriver(dev);
            }
        }

        /// <summary>
        /// Like the lane overload, but with mock_ok set it replaces a missing driver, or the MsrLib
        /// fallback, with a mock FPE driver.
        /// </summary>
        protected static PoiDrivers.PoiDriver GetPoiDriver(SynolixLane lane,bool mock_ok)
        {
            var poi = GetPoiDriver(lane);
            // The type test is exact, so only MsrLibPoiDriver itself is replaced, not a class
            // derived from it.
            if (mock_ok && (poi == null || poi.GetType() == typeof(PoiDrivers.MsrLibPoiDriver)))
            {
                // Uses the lane's logger when a lane exists, else the kernel logger.
                var log = (lane == null) ? MsrLib.MsrLibKernel.Logger : lane.GetLogger();
                poi = PoiDrivers.FpePoiDriver.CreateMock(log);
            }
            return poi;
        }

        /// <summary>
        /// Shared path for device commands: find the lane, pick its driver, run the given runner.
        /// It returns E/3120 for a missing lane or driver, passes an FccException's own codes
        /// through, and maps any other exception to F/3136.
        /// </summary>
        private ResponseBase RunDirectPoiCommand<T>(T req, Func<PoiDrivers.PoiDriver, T, ResponseBase> runner) where T : RequestBaseEx

        {
            // Holds the kernel logger until the lane is found, so exceptions from FindDevice or
            // GetLane are still logged.
            var log = MsrLib.MsrLibKernel.Logger;

            try
            {

                //find the lane
                MsrLib.MsrLibKernel.FindDevice(req.LaneId);
                // Runs after FindDevice, matching the lookup order used in DoTransaction.
                var lane = (SynolixLane)MsrLib.MsrLibKernel.GetLane(req.LaneId, false);
                if (lane == null) return req.CreateErrorResponse("E", "3120", "NoLaneObject");
                log = lane.GetLogger();

                var poiDriver = GetPoiDriver(lane);
                // A driver is always built when the lane has a device, so this fires only when the
                // lane's Device is null.
                if (poiDriver == null) return req.CreateErrorResponse("E", "3120", "NoDeviceObject");

                // The runner gets the driver and the request; this takes no lane lock, unlike the
                // transaction path.
                return runner(poiDriver, req);
            }
            catch (FccException fccEx)
            {
                // pass through to integrator
                return req.CreateErrorResponse(fccEx.DecisionCode, fccEx.ErrorCode, fccEx.ResponseMessage);
            }
            catch (Exception ex)
            {
                // As in DoPoiDirect, {1} takes the request type and {0} takes the exception.
                log.LogMessage(MsrLib.Logging.MsrLogLevel.Error, "Exception while processing {1} request: {0}", ex, req.RequestType);
                return req.CreateErrorResponse("F", "3136");
            }
        }

        /// <summary>
        /// Forwards signature capture to the driver; any exception is handled by
        /// RunDirectPoiCommand.
        /// </summary>
        private ResponseBase RunSigCapRequest(PoiDrivers.PoiDriver poi, SigCapRequest req)
        {
            return poi.SigCap(req);
        }

        /// <summary>
        /// When a certificate source is named, fetches the certificate before the form entry runs.
        /// An error response from the fetch is returned in place of the form result.
        /// </summary>
        private ResponseBase RunFormEntryRequest(PoiDrivers.PoiDriver poi, FormEntryRequest req)
        {
            string certId = null;
            ResponseBase ret;

            // An empty or null certificateSource skips the fetch, leaves certId null, and the
            // response gets no certificateId.
            if (!string.IsNullOrEmpty(req.certificateSource))
            {
                ret = FetchCertificateForLazyIntegrators(req, out certId);
                if (ret != null) return ret;
            }

            ret = poi.FormEntry(req);
            // The certificate id is attached only when the driver actually returned a
            // FormEntryResponse; error responses of other types pass through unchanged.
            if (certId != null && ret is FormEntryResponse)
                ((FormEntryResponse)ret).certificateId = certId;

            return ret;
        }

        /// <summary>
        /// Parses authToken for the store and terminal ids, posts them to the configured
        /// certificate URL, and reads the XML reply. On success it stores the certificate on the
        /// request and its id in the out parameter, then returns null. A bad token returns E/3147.
        /// </summary>
        private ResponseBase FetchCertificateForLazyIntegrators(FormEntryRequest req,out string certificateId)
        {
            // Group 1 is an optional prefix ending in a comma, group 2 runs up to "+", and group 3
            // is everything after "+". For example, "cst:S1+T9" gives an empty group 1, "S1" in
            // group 2 and "T9" in group 3.
            var authTokenRe = new System.Text.RegularExpressions.Regex(@"^cst:(?:([^,]+),)?(?:([^+]+))?(?:\+(.*))?$");

            // Regex.Match throws ArgumentNullException for a null authToken; RunDirectPoiCommand
            // turns that into F/3136.
            var m = authTokenRe.Match(req.authToken);
            // The out value is set on this path too, because C# requires it before returning.
            if (!m.Success)
            {
                certificateId = null; 
                return req.CreateErrorResponse("E", "3147");
            }

            // only support certificateSource of "synolix", but more could be added.
            // the default would be to construct getCertificate URL from certificateSource, but
            // it might be called something different.
            string getCertUrl = _syscfg.GetStringSetting("certificate_get_url_" + req.certificateSource);

            // The setting key is "certificate_get_url_" followed by the source, so source
            // "synolix" reads "certificate_get_url_synolix".
            var reqParams = new System.Collections.Specialized.NameValueCollection();
            // Group 1 is never sent. Missing groups give empty strings, not nulls, so both form
            // fields are always present.
            reqParams["storeId"] = m.Groups[2].Value;
            reqParams["terminalId"] = m.Groups[3].Value;

            // The WebClient is not disposed here. It asks for UTF-8 XML and decodes with UTF-8.
            var wc = new System.Net.WebClient();
            wc.Headers["Accept"] = "text/xml; charset=utf-8";
            wc.Encoding = System.Text.Encoding.UTF8;
            // UploadValues sends the fields form-encoded with POST. Network or HTTP errors throw,
            // and the form entry then fails with F/3136.
            byte[] resp = wc.UploadValues(getCertUrl, reqParams);

            var ser = new System.Xml.Serialization.XmlSerializer(typeof(CertificateGetResponse));
            using (var stream = new System.IO.MemoryStream(resp))
            using (var sr = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8))
            {
                // A reply that does not match CertificateGetResponse throws
                // InvalidOperationException, which also ends as F/3136.
                var cert = (CertificateGetResponse)ser.Deserialize(sr);

                certificateId = cert.certificateId;
                // This changes the caller's request object, so the driver's FormEntry call then
                // sees the fetched certificate.
                req.certificate = cert.certificate;
            }

            // Null means success; RunFormEntryRequest treats any non-null value as an error
            // response to return.
            return null;
        }
        /// <summary>
        /// Set once by the constructor. It supplies config to each FreewayAuthorizeProcessor and
        /// the certificate URL lookup.
        /// </summary>
        WelsaLor.Util.ConfigHelper _syscfg;
}
}
