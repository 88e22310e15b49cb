/*
 * Builds payment-gateway SOAP request messages from point-of-sale transaction requests, sends them
 * through the gateway client and turns the replies into this program's response objects. There are
 * three ways to authorize: keyed or referenced data goes through
 * AuthorizePayment(TransactionRequest), token data goes through MakeAuthorizeResponseData(treq,
 * psd, td), and swiped data goes through AuthorizePaymentSwiped. Each one fills the same
 * RequestMessage in steps: header fields, hotel and billing data, card, totals, then service
 * blocks from MakeRefund, SetupAuthService and CreateToken. Every send goes through
 * RunFreewayRequestInternal, which logs a masked copy and sends the real message. A forced-offline
 * flag or a network failure produces a synthetic reply, and any other send failure starts a
 * background reversal. Accepted replies update instance fields, and the card-data paths may also
 * set PaymentMode on the caller's PaymentStateData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace WelsaLor
{
   /// <summary>
   /// An instance holds the settings, the logger and the optional log entry it was given, plus
   /// three fields that each accepted reply overwrites. A reversal thread started by a send still
   /// uses this instance's logger after the sending call has returned.
   /// </summary>
   public class FigaroFreewayDispatcher
   {
      private Util.ConfigHelper _syscfg;
      private MsrLib.Logging.IMsrLogger _logger;
      /// <summary>
      /// When this is null, request and response traces go to _logger at Debug level and send
      /// exceptions are logged as errors. When it is set, the traces go to the entry instead and
      /// send exceptions are not logged here.
      /// </summary>
      private Utilities.LogEntry _entry;
      /// <summary>
      /// Replacement text written into card fields of the logging copy made by MaskSensitiveData;
      /// the request that is actually sent keeps its real values.
      /// </summary>
      private const string MASKEDFORSECURITY = "MaskedForSecurity";
      /// <summary>
      /// This field and the next two are written together, and only when a reply's decision equals
      /// "ACCEPT" exactly. Non-accepted replies leave the earlier values in place.
      /// </summary>
      private string _requestId;
      private Freeway.Clients.SoapWebReference.RequestMessage _authRequest;
      private bool _didAuth;

      /// <summary>
      /// Passing no entry selects the logger-only tracing in RunFreewayRequestInternal.
      /// </summary>
      public FigaroFreewayDispatcher(Util.ConfigHelper syscfg, MsrLib.Logging.IMsrLogger logger, Utilities.LogEntry entry = null)
      {
         _syscfg = syscfg;
         _logger = logger;
         _entry = entry;
      }

      /// <summary>
      /// The finally block runs after the send, whether it succeeded or threw, so a request with
      /// voidService set is still sent first. Its ApplicationException then replaces both the reply
      /// and any exception already in flight. The authorize paths call RunFreewayRequestInternal
      /// directly and so are not subject to this check.
      /// </summary>
      public Freeway.Clients.SoapWebReference.ReplyMessage RunFreewayRequest(Freeway.Clients.SoapWebReference.RequestMessage rm, bool forceOffline)
      {
         try
         {
            return RunFreewayRequestInternal(rm, forceOffline);
         }
         finally
         {
            if (rm.voidService != null)
            {
               throw new ApplicationException("LOGIC ERROR: Use RunFreewayVoid instead of RunFreewayRequest");
            }
         }
      }

      /// <summary>
      /// Sends one request and always returns a reply object or throws. It returns a synthetic
      /// reply for forced-offline mode and for network-style failures, returns the gateway's reply
      /// (which may be null) otherwise, and starts a reversal when any other exception occurs.
      /// </summary>
      private Freeway.Clients.SoapWebReference.ReplyMessage RunFreewayRequestInternal(Freeway.Clients.SoapWebReference.RequestMessage rm, bool forceOffline)
      {
         // No network call and no logging take place here. The synthetic reply has no requestID,
         // so MakeAuthorizeResponseData marks it Offline, and ReplyMessageToTransactionResponse
         // maps its decision "F" to Decision "F".
         if (forceOffline)
         {
            return new Freeway.Clients.SoapWebReference.ReplyMessage() { decision = "F", reasonCode = "3024" };
         }

         // A new configuration is built for every send. The server URL comes from the "freewayUrl"
         // setting, and the terminal identity comes from the request itself.
         var cfg = new Freeway.Clients.FreewayConfiguration();
         cfg.ServerUrl = _syscfg.GetStringSetting("freewayUrl");
         cfg.ClientId = rm.clientId;
         cfg.StoreId = rm.storeId;
         cfg.TerminalId = rm.terminalId;
         cfg.MixCredentials = Freeway.Clients.CredentialMixMode.SoapCredentialsOverrideConfiguration;
         // 35 is passed to GetIntSetting as the fallback value for the "freewayTimeout" setting.
         cfg.Timeout = _syscfg.GetIntSetting("freewayTimeout", 35);

         // The log gets a masked clone, with the account and CV tags also handed to the scrubbing
         // serializer, while rm itself stays unmasked for the send below.
         if (_entry == null) _logger.LogMessage(MsrLib.Logging.MsrLogLevel.Debug, "FW Q: " + Utilities.Serialize.SerializeToXmlWithScrubbing(MaskSensitiveData(rm), "<accountNumber>", "<cvNumber>"));
         else
         {
            var maskedRequest = MaskSensitiveData(rm);
            var serializedMaskedRequest = Utilities.Serialize.SerializeToXmlWithScrubbing(maskedRequest, "<accountNumber>", "<cvNumber>");
            _entry.LogMessage("FreewayRequest", serializedMaskedRequest, false, true);
         }

         // A new client per call; nothing about the connection is kept between sends.
         var soap = new Freeway.Clients.SoapClient();
         // This placeholder is replaced by RunTransaction's result. A null result skips the accept
         // check and is returned as null at the end.
         var frsp = new Freeway.Clients.SoapWebReference.ReplyMessage();

         try
         {
            frsp = soap.RunTransaction(cfg, rm);
            // Only the exact string "ACCEPT" records the request, the flag and the request ID; any
            // other decision leaves the earlier values untouched.
            if (frsp != null && frsp.decision == "ACCEPT")
            {
               _authRequest = rm;
               _didAuth = true;
               _requestId = frsp.requestID;
            }
            if (_entry == null) _logger.LogMessage(MsrLib.Logging.MsrLogLevel.Debug, "FW A: " + Utilities.Serialize.SerializeToXmlWithScrubbing(frsp, "<token>", null));
            else _entry.LogMessage("FreewayResponse", Utilities.Serialize.SerializeToXmlWithScrubbing(frsp, "<token>", null), false, true);
         }
         catch (Exception e)
         {
            // With a log entry configured, the exception is not logged at all on this path.
            if (_entry == null) _logger.LogMessage(MsrLib.Logging.MsrLogLevel.Error, "FW F: " + e.ToString());

            // Failures are sorted by message text. A message containing "Http" (case-sensitive) or
            // starting with the DNS resolution text gives FAILURE with reason 3022, and no
            // reversal is sent.
            if (e.Message.Contains("Http") || e.Message.StartsWith("The remote name could not be resolved"))
            {
               return new Freeway.Clients.SoapWebReference.ReplyMessage() { decision = "FAILURE", reasonCode = "3022" };
            }
            else
            {
               // Every other exception falls through to the reversal below.
               try
               {
                  // The reversal runs on its own thread so the caller is not held for its 90
                  // second timeout. It changes a copy of rm and the cfg object of this call.
                  var torRequest = ObjectCopier.Clone(rm);
                  // The thread is started and never joined, so this method returns without waiting
                  // for the reversal or learning its outcome.
                  var thread = new System.Threading.Thread(() =>
                  {
                     AsyncTorService(torRequest, cfg);
                  });
                  thread.Start();
                  // This exception is caught at once by the catch just below. Its message "3001
                  // Timeout with reversal" does not contain "3000", so the usual result is a
                  // FAILURE reply with reason 3022 rather than a thrown timeout.
                  throw new TimeoutException("3001 Timeout with reversal");
               }
               catch (Exception torError)
               {
                  // The test reads the whole exception text, including the type name and stack
                  // trace. It also covers failures from cloning or from starting the thread, which
                  // reach this catch as well.
                  if (!torError.ToString().Contains("3000"))
                  {
                     return new Freeway.Clients.SoapWebReference.ReplyMessage() { decision = "FAILURE", reasonCode = "3022" };
                  }
                  // A bare throw rethrows the caught exception and keeps its original stack trace.
                  throw;
               }
            }
         }
         // Reached only after the try block completes, which means the accepted-or-not reply
         // returned by the gateway.
         return frsp;
      }

      /// <summary>
      /// Mask sensitive data.
      /// </summary>
      private Freeway.Clients.SoapWebReference.RequestMessage MaskSensitiveData(Freeway.Clients.SoapWebReference.RequestMessage originalRequest)
      {
         // Masking works on a clone so the caller's request, which is about to be sent, keeps the
         // real card data.
         var maskedRequestMessage = ObjectCopier.Clone(originalRequest);

         // Only non-empty values are replaced, so a field that was null or empty stays that way in
         // the log.
         if (maskedRequestMessage.card != null)
         {
            if (!String.IsNullOrEmpty(maskedRequestMessage.card.accountNumber))
               maskedRequestMessage.card.accountNumber = MASKEDFORSECURITY;

            if (!String.IsNullOrEmpty(maskedRequestMessage.card.cvNumber))
               maskedRequestMessage.card.cvNumber = MASKEDFORSECURITY;

            if (!String.IsNullOrEmpty(maskedRequestMessage.card.pinBlock))
            {
               maskedRequestMessage.card.pinBlock = MASKEDFORSECURITY;
            }

            if (!String.IsNullOrEmpty(maskedRequestMessage.card.pinKsn))
            {
               maskedRequestMessage.card.pinKsn = MASKEDFORSECURITY;
            }
         }

         // Track 2 goes through the scrubber's own masking instead of being replaced with the
         // fixed text used for the card fields.
         if (maskedRequestMessage.pos?.track2 != null)
            maskedRequestMessage.pos.track2 = Utilities.Scrubber.MaskTrack2(maskedRequestMessage.pos.track2);

         return maskedRequestMessage;
      }

      /// <summary>
      /// Runs on the background thread started by RunFreewayRequestInternal. It sends the cloned
      /// request again with a reversal service block attached, and every exception ends up as a
      /// Warn log entry, so nothing escapes the thread.
      /// </summary>
      private void AsyncTorService(Freeway.Clients.SoapWebReference.RequestMessage torRequestMessage, Freeway.Clients.FreewayConfiguration cfg)
      {
         try
         {
            cfg.Timeout = 90;
            // This sets torService on the request object passed in, which is a copy made for the
            // reversal.
            torRequestMessage.torService = new Freeway.Clients.SoapWebReference.TORService() { run = "true" };

            var maskedRequest = MaskSensitiveData(torRequestMessage);

            // Both the request and reply traces go to _logger at Info level, even when a log entry
            // was given to this instance.
            _logger.LogMessage(MsrLib.Logging.MsrLogLevel.Info, Utilities.Serialize.SerializeToXmlWithScrubbing(maskedRequest, "<accountNumber>", "<cvNumber>"));
            var soap = new Freeway.Clients.SoapClient();

            var frsp = soap.RunTransaction(cfg, torRequestMessage);
            // The reply trace passes through StripUselessFields on plain XML rather than through
            // the scrubbing serializer used for replies elsewhere.
            _logger.LogMessage(MsrLib.Logging.MsrLogLevel.Info, Utilities.Serialize.StripUselessFields(Utilities.Serialize.SerializeToXml(frsp, false)));

         }
         catch (Exception ex)
         {
            _logger.LogMessage(MsrLib.Logging.MsrLogLevel.Warn, "No response from TOR {0}", ex.Message);
         }
      }

      /// <summary>
      /// Copies a stored authorize result into a TransactionResponse. Approval code, approved
      /// amount, decision and message come from HostResponseData, and the card, token and DCC
      /// fields come from the outer object.
      /// </summary>
      public TransactionResponse TransactionResponseFromAuthorizeResponseData(FigaroAuthorizeResponseData ard)
      {
         var hrd = ard.HostResponseData;
         var treq = new TransactionResponse();
         treq.RequestId = ard.RequestId;
         treq.AccountBalance = ard.AccountBalance;
         treq.CvCode = ard.CvCode;
         treq.CvCodeRaw = ard.CvCodeRaw;
         treq.AvsCode = ard.AvsCode;
         treq.AvsCodeRaw = ard.AvsCodeRaw;
         treq.ApprovalCode = hrd.ApprovalCode;
         treq.ApprovedAmount = hrd.ApprovedAmount;
         treq.MaskedCardNumber = ard.accountNumberMasked;
         treq.Token = ard.token;
         treq.TokenExpiration = ard.tokenExpirationDate;
         treq.ExpiryDate = ard.expiryDate;
         treq.ChipData = ard.chipData;
         treq.ExchangeRate = ard.exchangeRate;
         treq.ForeignAmount = ard.foreignAmount;
         treq.ForeignCurrency = ard.foreignCurrency;
         treq.ForeignCurrencyAlpha = ard.foreignCurrencyAlpha;
         treq.Margin = ard.margin;
         // Keeps only the first letter, so "ACCEPT" becomes "A". A null or empty Decision makes
         // Substring throw.
         treq.Decision = hrd.Decision.Substring(0, 1);
         treq.ErrorCode = ard.HostResponseData.ReasonCode;
         // The message falls back to the decision text and then to "APPROVED", so it is never null
         // here.
         treq.Message = hrd.Message ?? hrd.Decision ?? "APPROVED";
         return treq;
      }

      /// <summary>
      /// Keyed or referenced authorization. It may run a separate DCC rate lookup first, then
      /// builds the main request and converts the reply, including any DCC data, into a
      /// TransactionResponse.
      /// </summary>
      public TransactionResponse AuthorizePayment(TransactionRequest treq)
      {
         var reqmsg = new Freeway.Clients.SoapWebReference.RequestMessage();
         FigaroAuthorizeResponseData dccResponse = null;

         reqmsg.storeId = treq.StoreId;
         reqmsg.terminalId = treq.TerminalId;
         reqmsg.merchantReferenceCode = treq.MerchantReferenceCode;
         reqmsg.clientApplication = treq.ClientApplication;
         reqmsg.clientApplicationVersion = treq.ClientApplicationVersion;
         reqmsg.comments = treq.ClientEnvironment;

         // The lookup runs only for hotel transactions that include capture, have DCC requested
         // and lack at least one of rate, foreign amount or currency.
         if (treq.UseDcc && EnableCaptureService(treq) &&
            (String.IsNullOrEmpty(treq.ExchangeRate) || String.IsNullOrEmpty(treq.ForeignAmt) || String.IsNullOrEmpty(treq.ForeignCurrency)) &&
            treq.IndustryDataType == "hotel")
         {
            // bin is the first six characters of MaskedCardNumber, which must therefore be at
            // least six characters long. The amount is formatted with two decimals, so 12.5
            // becomes "12.50".
            reqmsg.dccService = new Freeway.Clients.SoapWebReference.DccService()
            {
               run = "true",
               amount = treq.TransactionAmount.ToString("F2"),
               bin = treq.MaskedCardNumber.Substring(0, 6)
            };

            // The lookup is sent as its own request while reqmsg holds only header fields and the
            // dccService block. If ForceOffline is set, the synthetic reply carries no dccReply,
            // so the rate stays empty and dccResponse is set to null just below.
            dccResponse = MakeAuthorizeResponseData(reqmsg, treq.ForceOffline);
            dccResponse.useDCC = treq.UseDcc;

            // Clearing it keeps the main request, which reuses this reqmsg, from asking for a rate
            // lookup again.
            reqmsg.dccService = null; // spring clean dcc
            // A lookup that failed or ran offline brings no rate, so the sale goes without DCC.
            if (String.IsNullOrEmpty(dccResponse.exchangeRate) || String.IsNullOrEmpty(dccResponse.foreignAmount) || String.IsNullOrEmpty(dccResponse.foreignCurrency))
               dccResponse = null;
         }
         else if (treq.UseDcc && !String.IsNullOrEmpty(treq.ExchangeRate) && !String.IsNullOrEmpty(treq.ForeignAmt) && !String.IsNullOrEmpty(treq.ForeignCurrency))
         {
            // Rate, foreign amount and currency supplied by the caller are used as they are, with
            // no lookup; all three must be non-empty.
            dccResponse = new FigaroAuthorizeResponseData();
            dccResponse.exchangeRate = treq.ExchangeRate;
            dccResponse.foreignAmount = treq.ForeignAmt;
            dccResponse.foreignCurrency = treq.ForeignCurrency;
            dccResponse.useDCC = treq.UseDcc;
         }

         // Hotel data and a billTo block are always added, whatever the industry type.
         GetHotelData(reqmsg, treq);

         if (treq.Items != null) reqmsg.items = treq.Items;   // LEV2

         reqmsg.card = new Freeway.Clients.SoapWebReference.Card();

         // With no earlier request ID, the card details are sent. With one, the earlier
         // transaction is referenced by orderRequestID and the card object is left empty.
         if (String.IsNullOrEmpty(treq.RequestId))
         {
            reqmsg.card.accountNumber = treq.CardNumber;
            // ExpiryDate is read as MMYY: "0926" gives month "09" and year "26". A string shorter
            // than four characters makes Substring throw.
            reqmsg.card.expirationMonth = treq.ExpiryDate == null ? null : treq.ExpiryDate.Substring(0, 2);
            reqmsg.card.expirationYear = treq.ExpiryDate == null ? null : treq.ExpiryDate.Substring(2, 2);
            reqmsg.card.cvNumber = treq.CvNumber;
            reqmsg.card.cardType = treq.CardType;
            reqmsg.orderRequestID = "";
         }
         else
         {
            reqmsg.orderRequestID = treq.RequestId;
         }

         // The purchase totals are built before MakeRefund runs, so a Void can remove them. A null
         // tax or tip stays null instead of becoming "0.00".
         reqmsg.purchaseTotals = new Freeway.Clients.SoapWebReference.PurchaseTotals()
         {
            chargeAmount = treq.TransactionAmount.ToString("F2"),
            taxTotal = treq.TaxAmount?.ToString("F2"),
            tipAmount = treq.TipAmount?.ToString("F2"),            
         };

         // Refund-type requests get exactly one credit or void service from MakeRefund. All other
         // requests get auth and/or capture blocks.
         if (treq.IsRefund)
         {
            MakeRefund(reqmsg, treq);
         }
         else
         {
            SetupAuthService(treq, reqmsg);

            if (EnableCaptureService(treq))
            {
               reqmsg.ccCaptureService = new Freeway.Clients.SoapWebReference.CCCaptureService() { run = "true", industryDatatype = treq.IndustryDataType };
            }

            // DCC details are attached only on the non-refund path, and they are attached whether
            // or not capture is enabled.
            if (dccResponse != null)
               reqmsg.dcc = new Freeway.Clients.SoapWebReference.DccInfo() { enabled = "Y", exchangeRate = dccResponse.exchangeRate, foreignAmount = dccResponse.foreignAmount, foreignCurrency = dccResponse.foreignCurrency };

         }

         // Token creation is added after the service choice and applies to refunds and
         // authorizations alike.
         CreateToken(treq, reqmsg);

         reqmsg.invoiceHeader = new Freeway.Clients.SoapWebReference.InvoiceHeader();
         reqmsg.invoiceHeader.invoiceNumber = treq.InvoiceNumber;

         // This path always reports the card as not present.
         reqmsg.pos = new Freeway.Clients.SoapWebReference.Pos()
         {
            cardPresent = "N",
            chipData = treq.ChipData,
            sigData = treq.SigData,
            registerNumber = treq.RegisterNumber
         };
         // Calling the internal method directly skips the voidService check in RunFreewayRequest,
         // so the Void and FullVoid requests built by MakeRefund can be sent from here.
         return ReplyMessageToTransactionResponse(RunFreewayRequestInternal(reqmsg, treq.ForceOffline), dccResponse, treq);
      }

      /// <summary>
      /// Picks one service block by TransactionType. Void and FullVoid get a void service, but only
      /// Void drops the purchase totals. Activate, Reload, Issue and Payment get a credit service
      /// with a transType and no industry type, and every other type, Return included, gets a plain
      /// credit with the industry type.
      /// </summary>
      private void MakeRefund(Freeway.Clients.SoapWebReference.RequestMessage req, TransactionRequest treq)
      {
         if (treq.TransactionType == TransactionType.Void)
         {
            req.voidService = new Freeway.Clients.SoapWebReference.VoidService() { run = "true" };
            req.purchaseTotals = null;
         }
         else if (treq.TransactionType == TransactionType.Activate) req.ccCreditService = new Freeway.Clients.SoapWebReference.CCCreditService()
         {
            run = "true",
            transType = "activate"
         };
         else if (treq.TransactionType == TransactionType.Reload) req.ccCreditService = new Freeway.Clients.SoapWebReference.CCCreditService()
         {
            run = "true",
            transType = "reload"
         };
         else if (treq.TransactionType == TransactionType.Issue) req.ccCreditService = new Freeway.Clients.SoapWebReference.CCCreditService()
         {
            run = "true",
            transType = "issue"
         };
         else if (treq.TransactionType == TransactionType.Payment) req.ccCreditService = new Freeway.Clients.SoapWebReference.CCCreditService()
         {
            run = "true",
            transType = "payment"
         };
         else if (treq.TransactionType == TransactionType.FullVoid) req.voidService = new Freeway.Clients.SoapWebReference.VoidService() { run = "true" };
         else
            req.ccCreditService = new Freeway.Clients.SoapWebReference.CCCreditService()
            {
               run = "true",
               industryDatatype = treq.IndustryDataType
            };
      }

      /// <summary>
      /// Adds the auth block only when the AuthOnly flag bit is set; otherwise the request is left
      /// untouched.
      /// </summary>
      private void SetupAuthService(TransactionRequest treq, Freeway.Clients.SoapWebReference.RequestMessage req)
      {
         if (EnableAuthService(treq))
         {

            req.ccAuthService = new Freeway.Clients.SoapWebReference.CCAuthService()
            {
               run = "true",
               industryDatatype = treq.IndustryDataType,
               allowPartial = treq.AllowPartial,
               verbalAuthCode = treq.VerbalAuthCode,
               enableAVS = treq.EnableAVS,
               offline = treq.Offline ? "Y" : "N",
               authType = string.IsNullOrEmpty(treq.VerbalAuthCode) ? null : "verbal"
            };


            // Only Cashout, Inquiry and Deactivate set a transType; all other types leave it null.
            if (treq.TransactionType == TransactionType.Cashout)
            {
               req.ccAuthService.transType = "cashout";
            }
            else if (treq.TransactionType == TransactionType.Inquiry)
            {
               req.ccAuthService.transType = "inquiry";
            }
            else if (treq.TransactionType == TransactionType.Deactivate)
            {
               req.ccAuthService.transType = "deactivate";
            }

            // This test compares the mode for exact equality with AuthOnly, unlike the bit test
            // above. Its result replaces any "verbal" authType, so a hotel re-request becomes
            // "adjustment" and any other becomes "reauth".
            if (treq.RequestId != null && treq.TransactionMode == TransactionMode.AuthOnly)
               req.ccAuthService.authType = treq.IndustryDataType == "hotel" ? "adjustment" : "reauth";
         }
      }

      /// <summary>
      /// Adds token creation only when a token type is given. A null TokenDynExp counts as false
      /// and is sent as "N".
      /// </summary>
      private void CreateToken(TransactionRequest treq, Freeway.Clients.SoapWebReference.RequestMessage req)
      {
         if (!string.IsNullOrEmpty(treq.TokenType))
         {
            req.tokenCreateService = new Freeway.Clients.SoapWebReference.TokenCreateService() { run = "true", type = treq.TokenType, dynExp = treq.TokenDynExp.GetValueOrDefault() ? "Y" : "N" };
         }
      }

      /// <summary>
      /// Maps a gateway reply to a TransactionResponse. When tranRequest is null, the Givex masking
      /// step is skipped, and when dccInfo is null, the foreign-currency fields stay unset.
      /// </summary>
      private TransactionResponse ReplyMessageToTransactionResponse(Freeway.Clients.SoapWebReference.ReplyMessage rsp, FigaroAuthorizeResponseData dccInfo, TransactionRequest tranRequest)
      {
         // The decision is reduced to its first letter: "ACCEPT" gives "A", and both "FAILURE" and
         // the offline "F" give "F". A null decision makes Substring throw.
         var r = new TransactionResponse()
         {
            Decision = rsp.decision.Substring(0, 1),
            ErrorCode = rsp.reasonCode,
            RequestId = rsp.requestID,
            PrevRequestId = rsp.voidReply?.prevRequestID,
         };

         // Token details are used when there is no token-create reply, or when that reply has
         // reason code "100".
         if (rsp.tokenInformation != null && (rsp.tokenCreateReply == null || rsp.tokenCreateReply.reasonCode == "100"))
         {
            r.ExpiryDate = Utilities.UtilityFuncs.MakeExpiryDate(rsp.tokenInformation.cardExpirationYear, rsp.tokenInformation.cardExpirationMonth);
            r.CardIssuerName = rsp.tokenInformation.cardIssuerName;
            r.Token = rsp.tokenInformation.token;
            r.MaskedCardNumber = rsp.tokenInformation.accountNumberMasked;
            r.TokenExpiration = rsp.tokenInformation.tokenExpiration;
         }

         string message = null;

         // Only one reply kind is read, in the order auth, capture, credit; the others are ignored
         // even when present.
         if (rsp.ccAuthReply != null)
         {
            r.ChipData = rsp.ccAuthReply.chipData;
            r.ApprovalCode = rsp.ccAuthReply.authorizationCode;
            // The amount is parsed only when present, and a value that is not a number makes
            // decimal.Parse throw.
            if (rsp.ccAuthReply.amount != null) r.ApprovedAmount = decimal.Parse(rsp.ccAuthReply.amount);
            message = rsp.ccAuthReply.processorResponseMessage;
            if (rsp.ccAuthReply.accountBalance != null) r.AccountBalance = decimal.Parse(rsp.ccAuthReply.accountBalance);
            r.AvsCode = rsp.ccAuthReply.avsCode;
            r.CvCode = rsp.ccAuthReply.cvCode;
            r.AvsCodeRaw = rsp.ccAuthReply.avsCodeRaw;
            r.CvCodeRaw = rsp.ccAuthReply.cvCodeRaw;
            // A missing partialAmount leaves PartialAmount unset.
            if (String.Equals(rsp.ccAuthReply.partialAmount, "Y", StringComparison.InvariantCultureIgnoreCase)) r.PartialAmount = "Y";
         }
         else if (rsp.ccCaptureReply != null)
         {
            if (rsp.ccCaptureReply.amount != null) r.ApprovedAmount = decimal.Parse(rsp.ccCaptureReply.amount);
            message = rsp.ccCaptureReply.processorResponseMessage;
            if (String.Equals(rsp.ccCaptureReply.partialAmount, "Y", StringComparison.InvariantCultureIgnoreCase)) r.PartialAmount = "Y";
         }
         else if (rsp.ccCreditReply != null)
         {
            if (rsp.ccCreditReply.amount != null) r.ApprovedAmount = decimal.Parse(rsp.ccCreditReply.amount);
            message = rsp.ccCreditReply.processorResponseMessage;
            if (rsp.ccCreditReply.accountBalance != null) r.AccountBalance = decimal.Parse(rsp.ccCreditReply.accountBalance);
         }
         // The message stays null when none of the three reply kinds is present.
         r.Message = message;

         if (tranRequest != null)
         {
            // For the Givex network, the masked card number comes from the request's own card
            // number instead of the token details set above.
            if (Utilities.UtilityFuncs.IsGivexNetwork(rsp.networkData?.network))
            {
               // An approved decision, or a processor code that the print-error list accepts, gets
               // Givex masking and needs no signature. Any other outcome is masked as track 2.
               if (r.Decision == "A" ||
                   GivexUtil.GivexErrorCodeManager.GetPrintErrorCodes(_logger).ShouldPrint(rsp.ccAuthReply?.processorResponseCode))
               {
                  r.MaskedCardNumber = Utilities.Scrubber.MaskGivexNumber(tranRequest.CardNumber);
                  r.SignatureRequired = false;
               }
               else
               {
                  r.MaskedCardNumber = Utilities.Scrubber.MaskTrack2(tranRequest.CardNumber);
               }
               if (rsp.receiptMessages != null)
               {
                  // Receipt lines are joined with "|", so ["A", "B"] becomes "A|B".
                  r.ReceiptMessage = String.Join("|", rsp.receiptMessages);
               }
            }
         }

         // The DCC values come from the lookup or from caller-supplied data, not from this reply.
         if (dccInfo != null)
         {
            r.ForeignAmount = dccInfo.foreignAmount;
            r.ForeignCurrency = dccInfo.foreignCurrency;
            r.ForeignCurrencyAlpha = dccInfo.foreignCurrencyAlpha;
            r.ExchangeRate = dccInfo.exchangeRate;
            r.Margin = dccInfo.margin;
            r.DccElected = dccInfo.useDCC;
         }
         return r;
      }

      /// <summary>
      /// Token data counts only when it has a card number; otherwise the swiped event data is used.
      /// </summary>
      public FigaroAuthorizeResponseData AuthorizePayment(TransactionRequest treq, PaymentStateData psd, CardSwipeEvents e, TokenData td = null)
      {
         if (td != null && td.CardNumber != null)
         {
            return MakeAuthorizeResponseData(treq, psd, td);
         }
         else
         {
            return AuthorizePaymentSwiped(treq, psd, e);
         }
      }

      /// <summary>
      /// Authorizes with stored or token card data. It may run the same kind of DCC lookup as the
      /// keyed path, picks refund or auth from psd.PaymentMode, and merges the lookup's DCC values
      /// into the returned result.
      /// </summary>
      private FigaroAuthorizeResponseData MakeAuthorizeResponseData(TransactionRequest treq, PaymentStateData psd, TokenData td)
      {
         var reqmsg = new Freeway.Clients.SoapWebReference.RequestMessage();
         FigaroAuthorizeResponseData dccResponse = null;

         reqmsg.storeId = treq.StoreId;
         reqmsg.terminalId = treq.TerminalId;
         reqmsg.merchantReferenceCode = treq.MerchantReferenceCode;
         reqmsg.clientApplication = treq.ClientApplication;
         reqmsg.clientApplicationVersion = treq.ClientApplicationVersion;

         // Unlike the keyed path, the lookup here needs only DCC requested and capture enabled; it
         // does not check for hotel data or for missing rate values. The bin comes from
         // td.CardNumber.
         if (td.UseDcc && EnableCaptureService(treq))
         {
            reqmsg.dccService = new Freeway.Clients.SoapWebReference.DccService() { run = "true", amount = treq.TransactionAmount.ToString("F2"), bin = td.CardNumber.Substring(0, 6) };
            dccResponse = MakeAuthorizeResponseData(reqmsg, treq.ForceOffline);
            dccResponse.useDCC = td.UseDcc;
            reqmsg.dccService = null; // spring clean dcc
            // A lookup that failed or ran offline brings no rate, so the sale goes without DCC.
            if (String.IsNullOrEmpty(dccResponse.exchangeRate) || String.IsNullOrEmpty(dccResponse.foreignAmount) || String.IsNullOrEmpty(dccResponse.foreignCurrency))
               dccResponse = null;
         }

         GetHotelData(reqmsg, treq);

         if (td.Items != null) reqmsg.items = td.Items;   // LEV2

         reqmsg.card = new Freeway.Clients.SoapWebReference.Card();

         // Only null counts as absent here, so an empty RequestId takes the else branch and is
         // sent as an empty orderRequestID.
         if (treq.RequestId == null)
         {
            reqmsg.card.accountNumber = td.CardNumber;
            // Token data sends no expiry. Otherwise td.ExpiryDate must be in MMYY form with at
            // least four characters.
            reqmsg.card.expirationMonth = td.IsToken ? null : td.ExpiryDate.Substring(0, 2);
            reqmsg.card.expirationYear = td.IsToken ? null : td.ExpiryDate.Substring(2, 2);
            reqmsg.card.cvNumber = td.IsToken ? null : td.CvNumber;

            // The request's card type wins unless it is empty or "token". In that case the type
            // follows the token data: "token" for tokens, "credit" otherwise.
            if (!String.IsNullOrEmpty(treq.CardType) && treq.CardType != "token")
            {
               reqmsg.card.cardType = treq.CardType;
            }
            else
            {
               reqmsg.card.cardType = td.IsToken ? "token" : "credit";
            }

            reqmsg.orderRequestID = "";
            // The CV number is taken from the request here, replacing the token-data value set a
            // few lines above.
            reqmsg.card.cvNumber = treq.CvNumber;
         }
         else
         {
            reqmsg.orderRequestID = treq.RequestId;
         }

         // The mode is derived only when it is Unknown, and it is written back to the caller's
         // psd, so later calls with the same psd see the mode chosen here.
         if (psd.PaymentMode == MsrLib.PaymentMode.Unknown)
         {
            switch (treq.TransactionType)
            {
               case TransactionType.Purchase:
               case TransactionType.Cashout:
                  psd.PaymentMode = MsrLib.PaymentMode.Purchase;
                  break;
               case TransactionType.Return:
               case TransactionType.Activate:
               case TransactionType.Reload:
               case TransactionType.Issue:
               case TransactionType.Payment:
                  psd.PaymentMode = MsrLib.PaymentMode.Refund;
                  break;
               case TransactionType.Void:
                  psd.PaymentMode = MsrLib.PaymentMode.Unknown;// void will be handled separately
                  break;
               case TransactionType.Inquiry:
               case TransactionType.Deactivate:
                  psd.PaymentMode = MsrLib.PaymentMode.Unknown;// inquiry declared here, no need to set it to refund
                  break;
               default:
                  psd.PaymentMode = MsrLib.PaymentMode.Unknown;
                  break;
            }
         }

         // We will not implement L2/L3 data for refund transactions or voids.
         if (psd.PaymentMode == MsrLib.PaymentMode.Refund)
         {
            // MakeRefund picks its service by TransactionType, so a Return falls through to the
            // plain credit service.
            MakeRefund(reqmsg, treq);
         }
         else
         {
            // Every mode other than Refund ends up here, including Void, Inquiry and Deactivate.
            // SetupAuthService then adds a transType only for the last two.
            SetupAuthService(treq, reqmsg);

            if (EnableCaptureService(treq))
            {
               reqmsg.ccCaptureService = new Freeway.Clients.SoapWebReference.CCCaptureService() { run = "true", industryDatatype = treq.IndustryDataType };

               // DCC is attached here only together with capture, unlike the keyed path.
               if (dccResponse != null)
                  reqmsg.dcc = new Freeway.Clients.SoapWebReference.DccInfo() { enabled = "Y", exchangeRate = dccResponse.exchangeRate, foreignAmount = dccResponse.foreignAmount, foreignCurrency = dccResponse.foreignCurrency };
            }
         }
         // Totals are built after the service choice and carry only the charge amount, with no tax
         // or tip.
         reqmsg.purchaseTotals = new Freeway.Clients.SoapWebReference.PurchaseTotals();
         reqmsg.purchaseTotals.chargeAmount = treq.TransactionAmount.ToString("F2");

         reqmsg.pos = new Freeway.Clients.SoapWebReference.Pos()
         {
            cardPresent = "N",
            chipData = td.ChipData,
            sigData = td.SigData
         };
         // The main send goes through the forceOffline overload without the request, so chip data
         // always comes from the reply.
         var response = MakeAuthorizeResponseData(reqmsg, treq.ForceOffline);
         // The lookup's DCC values are copied onto the result so the caller gets them even when
         // the main reply has no dccReply.
         if (dccResponse != null)
         {
            response.foreignAmount = dccResponse.foreignAmount;
            response.foreignCurrency = dccResponse.foreignCurrency;
            response.foreignCurrencyAlpha = dccResponse.foreignCurrencyAlpha;
            response.exchangeRate = dccResponse.exchangeRate;
            response.margin = dccResponse.margin;
            response.useDCC = dccResponse.useDCC;
         }
         return response;
      }

      /// <summary>
      /// Passing the transaction request lets the reply conversion use the request's chip data in
      /// the offline case.
      /// </summary>
      private FigaroAuthorizeResponseData MakeAuthorizeResponseData(Freeway.Clients.SoapWebReference.RequestMessage req, TransactionRequest request)
      {
         return MakeAuthorizeResponseData(RunFreewayRequestInternal(req, request.ForceOffline), request);
      }

      /// <summary>
      /// With no transaction request, chip data comes only from the reply.
      /// </summary>
      private FigaroAuthorizeResponseData MakeAuthorizeResponseData(Freeway.Clients.SoapWebReference.RequestMessage req, bool forceOffline)
      {
         return MakeAuthorizeResponseData(RunFreewayRequestInternal(req, forceOffline));
      }

      /// <summary>
      /// Bit test: any TransactionMode value that includes the AuthOnly bit turns the auth service
      /// on.
      /// </summary>
      private static bool EnableAuthService(TransactionRequest treq)
      {
         return (treq.TransactionMode & TransactionMode.AuthOnly) != 0;
      }

      /// <summary>
      /// Likewise for CaptureOnly, so a mode value with both bits set enables both the auth and
      /// capture blocks.
      /// </summary>
      private static bool EnableCaptureService(TransactionRequest treq)
      {
         return (treq.TransactionMode & TransactionMode.CaptureOnly) != 0;
      }

      /// <summary>
      /// Authorizes from card-swipe event data. The event supplies POS data, PIN data, AVS address,
      /// card type, an optional amount override and a cookie, while the request supplies the rest.
      /// </summary>
      private FigaroAuthorizeResponseData AuthorizePaymentSwiped(TransactionRequest treq, PaymentStateData psd, CardSwipeEvents e)
      {
         var authrq = false;
         int posRegNum;
         string registerNumber;

         var cardExpDate = e.card.expirationMonth + e.card.expirationYear;

         // The register number is kept only if it parses as an integer: "12" is kept, while "R12"
         // becomes null.
         if (Int32.TryParse(treq.RegisterNumber, out posRegNum))
         {
            registerNumber = treq.RegisterNumber;
         }
         else
         {
            registerNumber = null;
         }

         var reqmsg = new Freeway.Clients.SoapWebReference.RequestMessage();

         reqmsg.storeId = treq.StoreId;
         reqmsg.terminalId = treq.TerminalId;
         reqmsg.merchantReferenceCode = treq.MerchantReferenceCode;
         reqmsg.clientApplication = treq.ClientApplication;
         reqmsg.clientApplicationVersion = treq.ClientApplicationVersion;
         reqmsg.comments = treq.ClientEnvironment;

         GetHotelData(reqmsg, treq);

         if (psd.PaymentMode == MsrLib.PaymentMode.Unknown)
         {
            switch (treq.TransactionType)
            {
               case TransactionType.Purchase:
               case TransactionType.Cashout:
                  psd.PaymentMode = MsrLib.PaymentMode.Purchase;
                  break;
               case TransactionType.Return:
               case TransactionType.Activate:
               case TransactionType.Reload:
               case TransactionType.Issue:
               case TransactionType.Payment:
                  psd.PaymentMode = MsrLib.PaymentMode.Refund;
                  break;
               case TransactionType.Void:
                  psd.PaymentMode = MsrLib.PaymentMode.Unknown;// no void service for swiped case
                  break;
               case TransactionType.Inquiry:
               case TransactionType.Deactivate:
                  psd.PaymentMode = MsrLib.PaymentMode.Unknown;// inquiry declared here, no need to set it to refund
                  break;
               default:
                  psd.PaymentMode = MsrLib.PaymentMode.Unknown;
                  break;
            }
         }

         if (psd.PaymentMode == MsrLib.PaymentMode.Refund)
         {
            MakeRefund(reqmsg, treq);
         }
         else
         {
            // authrq remembers that an auth block was added, and the AVS billing step below
            // depends on it.
            if (EnableAuthService(treq))
            {
               authrq = true;
               reqmsg.ccAuthService = new Freeway.Clients.SoapWebReference.CCAuthService()
               {
                  run = "true",
                  allowPartial = treq.AllowPartial,
                  returnBalance = "Y",
                  industryDatatype = treq.IndustryDataType,
                  verbalAuthCode = treq.VerbalAuthCode,
                  offline = treq.Offline ? "Y" : "N",
                  authType = string.IsNullOrEmpty(treq.VerbalAuthCode) ? null : "verbal"
               };
               // A missing EnableAVS is set to "N" on the caller's request object itself, not only
               // in the message.
               if (treq.EnableAVS == null)
                  treq.EnableAVS = "N";

               reqmsg.ccAuthService.enableAVS = treq.EnableAVS;
            }

            if (EnableCaptureService(treq))
               reqmsg.ccCaptureService = new Freeway.Clients.SoapWebReference.CCCaptureService() { run = "true", industryDatatype = treq.IndustryDataType };
         }

         reqmsg.invoiceHeader = new Freeway.Clients.SoapWebReference.InvoiceHeader();
         reqmsg.invoiceHeader.invoiceNumber = treq.InvoiceNumber;
         // Unless SynolixLane.NoDccAtAll() returns true, a DCC block is always sent with whatever
         // values the request holds, and enabled is "N" when UseDcc is false.
         if (!SynolixLane.NoDccAtAll())
         {
            reqmsg.dcc = new Freeway.Clients.SoapWebReference.DccInfo();
            reqmsg.dcc.foreignAmount = treq.ForeignAmt;
            reqmsg.dcc.foreignCurrency = treq.ForeignCurrency;
            reqmsg.dcc.exchangeRate = treq.ExchangeRate;
            if (treq.UseDcc)
               reqmsg.dcc.enabled = "Y";
            else
               reqmsg.dcc.enabled = "N";
         }

         // A referenced transaction gets no card, billing override or POS block from the event;
         // the earlier request ID stands in for them.
         if (treq.PaymentDataSource == PaymentDataSource.RequestId)
         {
            reqmsg.orderRequestID = treq.RequestId;
         }
         else
         {
            // This replaces the billTo that GetHotelData built, so for AVS auths only the street
            // and postal code are sent.
            if (authrq && (e.AvsStreet != null || e.AvsZip != null))
            {
               reqmsg.billTo = new Freeway.Clients.SoapWebReference.BillTo();
               reqmsg.billTo.street1 = e.AvsStreet;
               reqmsg.billTo.postalCode = e.AvsZip;
            }

            reqmsg.card = new Freeway.Clients.SoapWebReference.Card();


            // The swipe-reported card type is used when the request's type is empty or "token".
            reqmsg.card.cardType = !string.IsNullOrEmpty(treq.CardType) && treq.CardType != "token" ? treq.CardType : e.CardType;
            reqmsg.card.pinBlock = e.PinBlock;
            reqmsg.card.pinKsn = e.PinKsn;
            reqmsg.card.nameOnCard = treq.NameOnCard;
            reqmsg.card.cvNumber = treq.CvNumber;

            // The event's POS object is reused, and the register number, card-present flag and
            // sequence number are written into it.
            reqmsg.pos = e.pos;
            reqmsg.pos.registerNumber = registerNumber;

            //if no MSR, transaction is keyed.  Set cardPresent to No.
            if (e.MsrType == null && e.pos.entryMode == "keyed")
            {
               reqmsg.pos.cardPresent = "N";
            }
            else
            {
               // Everything that is not keyed without a reader, including keyed entry on a device
               // that has an MSR type, is reported as card present.
               reqmsg.pos.cardPresent = "Y";
            }
            // Set the POS sequence number
            if (!String.IsNullOrEmpty(treq.PosSequenceNumber))
            {
               // An empty sequence number leaves whatever the event's POS block already holds.
               reqmsg.pos.sequenceNumber = treq.PosSequenceNumber;
            }

         }

         reqmsg.purchaseTotals = new Freeway.Clients.SoapWebReference.PurchaseTotals();

         // An amount carried by the swipe event takes priority over the request's amount.
         var chargeAmount = e != null && e.TransactionAmount.HasValue ? e.TransactionAmount.Value : treq.TransactionAmount;
         reqmsg.purchaseTotals.chargeAmount = chargeAmount.ToString("F2");
         if (treq.TaxAmount.HasValue) reqmsg.purchaseTotals.taxTotal = treq.TaxAmount.Value.ToString("F2");
         if (treq.TipAmount.HasValue) reqmsg.purchaseTotals.tipAmount = treq.TipAmount.Value.ToString("F2");

         if (e != null)
            reqmsg.magicCookie = e.MagicCookie;

         CreateToken(treq, reqmsg);

         // Sends the message with the request attached so the offline chip-data rule applies to
         // the result.
         return MakeAuthorizeResponseData(reqmsg, treq);
      }

      /// <summary>
      /// Fills hotel fields and the billing contact from the request, whatever the industry type.
      /// </summary>
      private void GetHotelData(Freeway.Clients.SoapWebReference.RequestMessage req, TransactionRequest treq)
      {
         req.hotelData = new Freeway.Clients.SoapWebReference.HotelData();
         req.hotelData.folioNumber = treq.FolioNumber;
         req.hotelData.checkinDate = treq.CheckinDate;
         req.hotelData.checkoutDate = treq.CheckoutDate;
         req.hotelData.roomRate = treq.RoomRate;
         req.hotelData.expectedDuration = treq.ExpectedDuration;
         req.clerkId = treq.ClerkId;
         // A fresh billTo is created each time, replacing any billTo already on the message.
         req.billTo = new Freeway.Clients.SoapWebReference.BillTo()
         {
            firstName = treq.FirstName,
            lastName = treq.LastName,
            street1 = treq.Street1,
            street2 = treq.Street2,
            city = treq.City,
            state = treq.State,
            postalCode = treq.PostalCode,
            customerID = treq.CustomerId
         };
      }

      /// <summary>
      /// Public entry point that converts a reply with no transaction request, so chip data always
      /// comes from the reply.
      /// </summary>
      public FigaroAuthorizeResponseData MakeAuthorizeResponseData(Freeway.Clients.SoapWebReference.ReplyMessage rsp)
      {
         return MakeAuthorizeResponseData(rsp, null);
      }

      /// <summary>
      /// Converts a gateway reply to FigaroAuthorizeResponseData. Decision, reason, processor code,
      /// amounts and message go into HostResponseData, while card, token, AVS, CV, balance and DCC
      /// values go on the outer object.
      /// </summary>
      private FigaroAuthorizeResponseData MakeAuthorizeResponseData(Freeway.Clients.SoapWebReference.ReplyMessage rsp, TransactionRequest req)
      {

         var ard = new FigaroAuthorizeResponseData();
         var hrd = new MsrLib.HostResponseData();
         ard.HostResponseData = hrd;
         hrd.Decision = rsp.decision;
         hrd.ReasonCode = rsp.reasonCode;
         ard.RequestId = rsp.requestID;

         if (rsp.receiptMessages != null)
         {
            ard.receiptMessage = String.Join("|", rsp.receiptMessages);
         }
         // Any reply without a request ID, such as the forced-offline reply, is marked as offline.
         if (rsp.requestID == null) hrd.Offline = true;

         string message = null;

         // Token details are used when there is no token-create reply, or when that reply has
         // reason code "100".
         if (rsp.tokenInformation != null && (rsp.tokenCreateReply == null || rsp.tokenCreateReply.reasonCode == "100"))
         {
            ard.accountNumberMasked = rsp.tokenInformation.accountNumberMasked;
            if (rsp.tokenInformation.cardExpirationMonth == null)
            {
               // A missing month gives an expiry of a single space rather than null.
               ard.expiryDate = " ";
            }
            else
            {
               // The month is padded to two digits and the year is appended as received, so month
               // "7" becomes "07" followed by the year string.
               ard.expiryDate = rsp.tokenInformation.cardExpirationMonth.PadLeft(2, '0') + rsp.tokenInformation.cardExpirationYear;
            }
            ard.cardIssuerName = rsp.tokenInformation.cardIssuerName;
            ard.token = rsp.tokenInformation.token;
            ard.tokenExpirationDate = rsp.tokenInformation.tokenExpiration;
         }

         // Only one reply kind is read, with auth taking precedence over capture, and capture over
         // credit.
         if (rsp.ccAuthReply != null)
         {
            // When the request passes the offline-and-not-null check, its own chip data is kept
            // instead of the reply's.
            if (Utilities.RequestChecker.IsTransactionRequestOfflineAndNotNull(req))
            {
               ard.chipData = req.ChipData;
               hrd.SetChipData(req.ChipData);
            }
            else
            {
               ard.chipData = rsp.ccAuthReply.chipData;
               hrd.SetChipData(rsp.ccAuthReply.chipData);
            }
            hrd.ProcessorResponseCode = rsp.ccAuthReply.processorResponseCode;
            hrd.ApprovalCode = rsp.ccAuthReply.authorizationCode;
            if (rsp.ccAuthReply.amount != null) hrd.ApprovedAmount = decimal.Parse(rsp.ccAuthReply.amount);
            message = rsp.ccAuthReply.processorResponseMessage;
            if (rsp.ccAuthReply.accountBalance != null) ard.AccountBalance = decimal.Parse(rsp.ccAuthReply.accountBalance);
            ard.AvsCode = rsp.ccAuthReply.avsCode;
            ard.CvCode = rsp.ccAuthReply.cvCode;
            ard.AvsCodeRaw = rsp.ccAuthReply.avsCodeRaw;
            ard.CvCodeRaw = rsp.ccAuthReply.cvCodeRaw;

         }
         else if (rsp.ccCaptureReply != null)
         {
            hrd.ProcessorResponseCode = rsp.ccCaptureReply.processorResponseCode;
            if (rsp.ccCaptureReply.amount != null) hrd.ApprovedAmount = decimal.Parse(rsp.ccCaptureReply.amount);
            message = rsp.ccCaptureReply.processorResponseMessage;
         }
         else if (rsp.ccCreditReply != null)
         {
            // Credit replies supply chip data and an approval code much like auth replies, but
            // without AVS or CV results.
            ard.chipData = rsp.ccCreditReply.chipData;
            hrd.ProcessorResponseCode = rsp.ccCreditReply.processorResponseCode;
            if (rsp.ccCreditReply.amount != null) hrd.ApprovedAmount = decimal.Parse(rsp.ccCreditReply.amount);
            message = rsp.ccCreditReply.processorResponseMessage;
            if (rsp.ccCreditReply.accountBalance != null) ard.AccountBalance = decimal.Parse(rsp.ccCreditReply.accountBalance);
            hrd.ApprovalCode = rsp.ccCreditReply.authorizationCode;
         }

         // DCC results are copied from the reply regardless of which reply kind was present.
         if (rsp.dccReply != null)
         {
            ard.exchangeRate = rsp.dccReply.rate;
            ard.foreignCurrency = rsp.dccReply.foreignCurrency;
            ard.foreignCurrencyAlpha = rsp.dccReply.foreignCurrencyAlpha;
            ard.foreignAmount = rsp.dccReply.foreignAmount;
            ard.margin = rsp.dccReply.margin;
         }

         hrd.Message = message;

         // The reason code takes precedence; the processor code is used only when no reason code
         // was returned.
         if (!String.IsNullOrEmpty(hrd.ReasonCode))
            ard.HostErrorCode = hrd.ReasonCode;
         else if (!String.IsNullOrEmpty(hrd.ProcessorResponseCode))
            ard.HostErrorCode = hrd.ProcessorResponseCode;

         return (ard);
      }

      /// <summary>
      /// Follow-up request is used specifically for submitting optional signature to backend server in lane 3.0
      /// </summary>
      public TransactionResponse PerformFollowupRequest(PaymentStateData psd)
      {
         // Builds a minimal request that references the earlier transaction by psd.RequestID and
         // carries only the signature in its POS block.
         var reqmsg = new Freeway.Clients.SoapWebReference.RequestMessage();
         var posmsg = new Freeway.Clients.SoapWebReference.Pos();

         reqmsg.orderRequestID = psd.RequestID;
         reqmsg.terminalId = psd.TerminalId;
         reqmsg.storeId = psd.StoreId;
         posmsg.sigData = psd.Signature;
         reqmsg.pos = posmsg;
         reqmsg.ccFollowupService = new Freeway.Clients.SoapWebReference.CCFollowupService() { run = "true" };

         // This goes through the public wrapper with its void check and is never forced offline.
         var response = RunFreewayRequest(reqmsg, false);

         // With a null request and null DCC data, the Givex masking and foreign-currency fields
         // are skipped.
         return ReplyMessageToTransactionResponse(response, null, null);
      }

   }

}
