/*
 * Builds payment, void, follow-up, DCC-rate and key-exchange requests for a Freeway SOAP service
 * from TransactionRequest, PaymentStateData and swipe event data, sends them through SoapClient,
 * and maps each ReplyMessage into the response types callers use. Every request except the
 * background timeout reversal goes through RunFreewayRequestInternal. That method can also build a
 * reply itself, without contacting the host, when offline is forced or the send fails. Each
 * accepted reply is stored in _authRequest, _requestId and _didAuth, and VoidFailedTransaction
 * reads that state, so a void works only after some request on the same instance has been
 * accepted. Only copies with card data masked are logged.
 */
using Freeway.Clients;
using Freeway.Clients.SoapWebReference;
using MsrLib;
using MsrLib.Logging;
using WelsaLor.GivexUtil;
using WelsaLor.Util;
using WelsaLor.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Globalization;
using static WelsaLor.Utilities.RequestChecker;

namespace WelsaLor
{
    /// <summary>
    /// Calls on one instance share the state left by the last accepted reply. VoidFailedTransaction
    /// and DidAuthorize depend on that state.
    /// </summary>
    internal class FreewayAuthorizeProcessor : IAuthorizeProcessor
    {
        /// <summary>
        /// Replacement text that MaskSensitiveData writes into every sensitive field of a logged
        /// request copy.
        /// </summary>
        private const string MASKEDFORSECURITY = "MaskedForSecurity";

        private ConfigHelper _syscfg;
        private IMsrLogger _logger;

        private LogEntry _entry { get { return null; } }

        /// <summary>
        /// requestID of the last accepted reply, sent as orderRequestID when voiding.
        /// </summary>
        private string _requestId;
        /// <summary>
        /// The request that last got an ACCEPT, whatever service it ran, including DCC lookups, key
        /// exchange and voids. VoidFailedTransaction copies its client, store and terminal ids from
        /// it. It stays null until the first acceptance.
        /// </summary>
        private RequestMessage _authRequest;
        /// <summary>
        /// Set true by every accepted reply and cleared only after an accepted void.
        /// </summary>
        private bool _didAuth = false;

        public bool DidAuthorize { get { return _didAuth; } }

        public FreewayAuthorizeProcessor(ConfigHelper syscfg, IMsrLogger logger)
        {
            _syscfg = syscfg;
            _logger = logger;
        }

        /// <summary>
        /// Sends a request that must not carry a void service. In this class only the follow-up
        /// path uses it; voids go straight to RunFreewayRequestInternal.
        /// </summary>
        private ReplyMessage RunFreewayRequest(RequestMessage rm, bool forceOffline)
        {
            try
            {
                return RunFreewayRequestInternal(rm, forceOffline);
            }
            finally
            {
                // Because the check sits in finally, it runs after the request has already been
                // sent. When voidService is set, this exception also replaces any exception thrown
                // by the send.
                if (rm.voidService != null)
                {
                    throw new ApplicationException("LOGIC ERROR: Use RunFreewayVoid instead of RunFreewayRequest");
                }
            }
        }

        /// <summary>
        /// Returns the host reply, or a reply built here with no requestID: decision "F" for forced
        /// offline, or "FAILURE" for a failed send. MakeAuthorizeResponseData treats a missing
        /// requestID as offline.
        /// </summary>
        private ReplyMessage RunFreewayRequestInternal(RequestMessage rm, bool forceOffline)
        {
            ReplyMessage rsp;

            // Forced offline never contacts the host: the reply carries decision F and reason code
            // 3024.
            if (forceOffline)
            {
                rsp = new ReplyMessage();
                rsp.decision = "F";
                rsp.reasonCode = "3024";
            }
            else
            {
                FreewayConfiguration cfg = new FreewayConfiguration();

                cfg.ServerUrl = _syscfg.GetStringSetting("freewayUrl");
                cfg.ClientId = rm.clientId;
                cfg.StoreId = rm.storeId;
                cfg.TerminalId = rm.terminalId;
                cfg.MixCredentials = CredentialMixMode.MixDigitalIdentityWithTransactionNumbers;
                // 35 is passed to GetIntSetting as the fallback timeout. The reversal thread may
                // later set Timeout to 90 on this same object.
                cfg.Timeout = _syscfg.GetIntSetting("freewayTimeout", 35);

                if (_entry == null)
                {
                    // Only the masked copy is serialized for the log; rm itself is sent unmasked
                    // below.
                    RequestMessage maskedrm = MaskSensitiveData(rm);

                    _logger.LogMessage(MsrLogLevel.Trace, "FW Q: " + Serialize.SerializeToXml(maskedrm));
                }
                else
                {
                    RequestMessage maskedrm = MaskSensitiveData(rm);

                    _entry.LogMessage("FreewayRequest", Serialize.SerializeToXmlWithScrubbing(maskedrm, "<accountNumber>", "<cvNumber>"));
                }

                SoapClient sc = new SoapClient();

                rsp = new ReplyMessage();

                try
                {
                    rsp = sc.RunTransaction(cfg, rm);

                    // Any accepted reply, whatever service the request ran, becomes the target of
                    // a later VoidFailedTransaction.
                    if (rsp != null && rsp.decision == "ACCEPT")
                    {
                        _authRequest = rm;
                        _didAuth = true;
                        _requestId = rsp.requestID;
                    }

                    if (_entry == null)
                        _logger.LogMessage(MsrLogLevel.Trace, "FW A: " + Serialize.SerializeToXmlWithScrubbing(rsp, "<token>"));
                    else
                        _entry.LogMessage("FreewayResponse", Serialize.SerializeToXmlWithScrubbing(rsp, "<token>"));
                }
                catch (Exception ex)
                {
                    if (_entry == null)
                        _logger.LogMessage(MsrLogLevel.Error, "FW F: " + ex.ToString());

                    // An exception whose message contains "Http", or that starts with the
                    // name-resolution text, gets a local FAILURE reply with reason 3022 and no
                    // reversal is sent.
                    if(ex.Message.Contains("Http") || ex.Message.StartsWith("The remote name could not be resolved"))
                    {
                        rsp = new ReplyMessage();

                        rsp.decision = "FAILURE";
                        rsp.reasonCode = "3022";
                    }
                    else
                    {
                        try
                        {
                            // Any other failure starts a timeout reversal on a separate thread.
                            // The thread receives the same rm and cfg objects and modifies both.
                            // The caller does not wait for it.
                            Thread t = new Thread(new ThreadStart(() => AsyncTorService(rm, cfg)));
                            t.Start();
                            // This exception is caught just below. Its text carries 3001, so
                            // unless the exception text contains 3000, the caller gets a FAILURE
                            // reply with reason 3022 instead of an exception.
                            throw new TimeoutException("3001 Timeout with reversal");
                        }
                        catch (Exception e)
                        {
                            if (!e.ToString().Contains("3000"))
                            {
                                rsp = new ReplyMessage();

                                rsp.decision = "FAILURE";
                                rsp.reasonCode = "3022";
                            }
                            else
                            {
                                throw;
                            }
                        }
                    }
                }
            }

            return rsp;
        }

        /// <summary>
        /// Returns the ObjectCopier clone with card number, CVV, PIN block and KSN replaced when
        /// non-empty, and track 1, track 2 and pass replaced when non-null. Only the logging paths
        /// use the result.
        /// </summary>
        private RequestMessage MaskSensitiveData(RequestMessage originalRequest)
        {
            RequestMessage result = ObjectCopier.Clone(originalRequest);

            if (result.card != null)
            {
                if (!string.IsNullOrEmpty(result.card.accountNumber))
                    result.card.accountNumber = MASKEDFORSECURITY;
                if (!string.IsNullOrEmpty(result.card.cvNumber))
                    result.card.cvNumber = MASKEDFORSECURITY;

                if (!string.IsNullOrEmpty(result.card.pinBlock))
                {
                    result.card.pinBlock = MASKEDFORSECURITY;
                }

                if (!string.IsNullOrEmpty(result.card.pinKsn))
                {
                    result.card.pinKsn = MASKEDFORSECURITY;
                }
            }

            // The null-conditional access lets requests without pos or card, such as DCC or admin
            // requests, pass through without error.
            if (result.pos?.track2 != null)
                result.pos.track2 = MASKEDFORSECURITY;

            if (result.pos?.track1 != null)
                result.pos.track1 = MASKEDFORSECURITY;

            if (result.card?.pass != null)
                result.card.pass = MASKEDFORSECURITY;

            return result;
        }

        /// <summary>
        /// Timeout reversal run on its own thread. It resends the failed request with a TOR service
        /// at a 90 second timeout and only logs the outcome; nothing is reported back to the
        /// caller.
        /// </summary>
        private void AsyncTorService(RequestMessage torRequestMessage, FreewayConfiguration cfg)
        {
            try
            {
                // cfg and the request are the objects the failed call used, so these assignments
                // also change what the original caller holds.
                cfg.Timeout = 90;
                torRequestMessage.torService = new TORService() { run = "true" };

                RequestMessage maskedrm = MaskSensitiveData(torRequestMessage);

                _logger.LogMessage(MsrLogLevel.Info, Serialize.SerializeToXmlWithScrubbing(maskedrm, "<accountNumber>", "<cvNumber>"));

                SoapClient sc = new SoapClient();

                ReplyMessage rsp = sc.RunTransaction(cfg, torRequestMessage);

                _logger.LogMessage(MsrLogLevel.Info, Serialize.StripUselessFields(Serialize.SerializeToXml(rsp)));
            }
            catch (Exception e)
            {
                // Every exception is caught here, because an unhandled exception on a plain thread
                // would end the process.
                _logger.LogMessage(MsrLogLevel.Warn, "No response from TOR {0}", e.Message);
            }
        }

        /// <summary>
        /// Wraps the event args in CardSwipeEvents and passes both on. The wrapper supplies card,
        /// POS and amount data; the raw args supply network data and account type.
        /// </summary>
        public FigaroAuthorizeResponseData AuthorizePayment(TransactionRequest treq, PaymentStateData psd, MsrOperationEventArgs e)
        {
            CardSwipeEvents cse = new CardSwipeEvents(e);

            return AuthorizePaymentSwiped(treq, psd, cse, e);
        }

        /// <summary>
        /// Chooses the service for credit-mode transactions. Void and FullVoid get a void service.
        /// Activate, Reload, Issue and Payment get a credit service with the matching transType.
        /// Anything else, for example Return, gets a plain credit service carrying the industry
        /// data type.
        /// </summary>
        private void MakeRefund(RequestMessage req, TransactionRequest treq)
        {
            // Void reaches here only when psd.PaymentMode was already Credit, because the
            // inference in AuthorizePaymentSwiped maps Void to Unknown.
            if (treq.TransactionType == TransactionType.Void)
            {
                req.voidService = new VoidService() { run = "true" };
                req.purchaseTotals = null;
            }
            else if (treq.TransactionType == TransactionType.Activate)
                req.ccCreditService = new CCCreditService() { run = "true", transType = "activate" };
            else if (treq.TransactionType == TransactionType.Reload)
                req.ccCreditService = new CCCreditService() { run = "true", transType = "reload" };
            else if (treq.TransactionType == TransactionType.Issue)
                req.ccCreditService = new CCCreditService() { run = "true", transType = "issue" };
            else if (treq.TransactionType == TransactionType.Payment)
                req.ccCreditService = new CCCreditService() { run = "true", transType = "payment" };
            else if (treq.TransactionType == TransactionType.FullVoid)
                req.voidService = new VoidService() { run = "true" };
            else
                req.ccCreditService = new CCCreditService()
                {
                    run = "true",
                    industryDatatype = treq.IndustryDataType
                };
        }

        /// <summary>
        /// Adds token creation only when a token type is given. dynExp is "Y" only when TokenDynExp
        /// is true, so both null and false send "N".
        /// </summary>
        private void CreateToken(TransactionRequest treq, RequestMessage req)
        {
            if (!string.IsNullOrEmpty(treq.TokenType))
            {
                req.tokenCreateService = new TokenCreateService()
                {
                    run = "true",
                    type = treq.TokenType,
                    dynExp = treq.TokenDynExp.GetValueOrDefault() ? "Y" : "N"
                };
            }
        }

        /// <summary>
        /// Maps a reply for the follow-up path. Decision keeps only its first letter: ACCEPT
        /// becomes A, and FAILURE and forced-offline F both become F. A null or empty decision
        /// throws here.
        /// </summary>
        private TransactionResponse ReplyMessageToTransactionResponse(ReplyMessage rsp, FigaroAuthorizeResponseData dccInfo)
        {
            TransactionResponse tr = new TransactionResponse()
            {
                Decision = rsp.decision.Substring(0, 1),
                ErrorCode = rsp.reasonCode,
                RequestId = rsp.requestID,
            };

            // Token fields are copied only when token information is present and either no token
            // creation ran or it returned reason code 100.
            if (rsp.tokenInformation != null && (rsp.tokenCreateReply == null || rsp.tokenCreateReply.reasonCode == "100"))
            {

                tr.ExpiryDate = UtilityFuncs.MakeExpiryDate(rsp.tokenInformation.cardExpirationYear, rsp.tokenInformation.cardExpirationMonth);

                tr.CardIssuerName = rsp.tokenInformation.cardIssuerName;
                tr.Token = rsp.tokenInformation.token;
                tr.MaskedCardNumber = rsp.tokenInformation.accountNumberMasked;
                tr.TokenExpiration = rsp.tokenInformation.tokenExpiration;


            }

            string message = null;

            // Only the first non-null reply is read, checking auth, then capture, then credit. A
            // reply carrying both auth and capture reports the auth amounts.
            if (rsp.ccAuthReply != null)
            {
                tr.ChipData = rsp.ccAuthReply.chipData;
                tr.ApprovalCode = rsp.ccAuthReply.authorizationCode;
                // decimal.Parse throws on a malformed amount string, so a bad amount surfaces as
                // an exception rather than an unset field.
                if (rsp.ccAuthReply.amount != null)
                    tr.ApprovedAmount = decimal.Parse(rsp.ccAuthReply.amount);

                message = rsp.ccAuthReply.processorResponseMessage;

                if (rsp.ccAuthReply.accountBalance != null)
                    tr.AccountBalance = decimal.Parse(rsp.ccAuthReply.accountBalance);

                tr.AvsCode = rsp.ccAuthReply.avsCode;
                tr.CvCode = rsp.ccAuthReply.cvCode;
                tr.AvsCodeRaw = rsp.ccAuthReply.avsCodeRaw;
                tr.CvCodeRaw = rsp.ccAuthReply.cvCodeRaw;
                // A missing partialAmount leaves PartialAmount unset, here and in the capture branch.
                if (String.Equals(rsp.ccAuthReply.partialAmount, "Y", StringComparison.InvariantCultureIgnoreCase))
                    tr.PartialAmount = "Y";

            }
            else if (rsp.ccCaptureReply != null)
            {
                if (rsp.ccCaptureReply.amount != null)
                    tr.ApprovedAmount = decimal.Parse(rsp.ccCaptureReply.amount);

                message = rsp.ccCaptureReply.processorResponseMessage;

                if (String.Equals(rsp.ccCaptureReply.partialAmount, "Y", StringComparison.InvariantCultureIgnoreCase))
                    tr.PartialAmount = "Y";

            }
            else if (rsp.ccCreditReply != null)
            {
                if (rsp.ccCreditReply.amount != null)
                    tr.ApprovedAmount = decimal.Parse(rsp.ccCreditReply.amount);

                message = rsp.ccCreditReply.processorResponseMessage;

                if (rsp.ccCreditReply.accountBalance != null)
                    tr.AccountBalance = decimal.Parse(rsp.ccCreditReply.accountBalance);

            }

            tr.Message = message;

            // The DCC fields come from the caller-supplied data, not from the reply.
            if (dccInfo != null)
            {
                tr.ForeignAmount = dccInfo.foreignAmount;
                tr.ForeignCurrency = dccInfo.foreignCurrency;
                tr.ForeignCurrencyAlpha = dccInfo.foreignCurrencyAlpha;
                tr.ExchangeRate = dccInfo.exchangeRate;
                tr.Margin = dccInfo.margin;
                tr.DccElected = dccInfo.useDCC;
            }

            return tr;
        }

        /// <summary>
        /// Sends the built request, forced offline when the transaction asks for it, and maps the
        /// reply. It calls RunFreewayRequestInternal directly, so requests with a void service
        /// pass.
        /// </summary>
        private FigaroAuthorizeResponseData MakeAuthorizeResponseData(RequestMessage req, TransactionRequest request)
        {
            return MakeAuthorizeResponseData(RunFreewayRequestInternal(req, request.ForceOffline), request, req);
        }

        /// <summary>
        /// TransactionMode is a flag set. A mode with both the AuthOnly and CaptureOnly bits gets
        /// an auth and a capture service in the same request.
        /// </summary>
        private static bool EnableAuthService(TransactionRequest treq)
        {
            return (treq.TransactionMode & TransactionMode.AuthOnly) != 0;
        }

        private static bool EnableCaptureService(TransactionRequest treq)
        {
            return (treq.TransactionMode & TransactionMode.CaptureOnly) != 0;
        }

        /// <summary>
        /// Standalone DCC rate lookup by BIN and amount. The amount uses the invariant culture, so
        /// 12.5 is sent as "12.50" whatever the thread culture.
        /// </summary>
        public ReplyMessage GetDccRate(DccRateRequest rateRequest)
        {
            RequestMessage req = new RequestMessage();

            req.dccService = new DccService()
            {
                run = "true",
                amount = rateRequest.amount.ToString("F2", CultureInfo.InvariantCulture),
                bin = rateRequest.bin
            };

            req.storeId = rateRequest.storeId;
            req.terminalId = rateRequest.terminalId;

            return RunFreewayRequestInternal(req, false);
        }

        /// <summary>
        /// DCC lookup for a swiped card. The BIN is the first six characters of the masked card
        /// number, so a number shorter than six characters makes Substring throw. The amount uses
        /// the current culture's F2 format.
        /// </summary>
        public ReplyMessage GetDCCInformation(TransactionRequest treq, PaymentStateData psd, MsrOperationEventArgs ev)
        {

            CardSwipeEvents cse = new CardSwipeEvents(ev);
            RequestMessage req = new RequestMessage();

            req.dccService = new DccService()
            {
                run = "true",
                amount = treq.TransactionAmount.ToString("F2"),
                bin = psd.MaskedCardNumber.Substring(0, 6)
            };

            req.storeId = treq.StoreId;
            req.terminalId = treq.TerminalId;

            req.card = new Card();
            // An explicit card type wins unless it is empty or "token"; then the type read from
            // the swipe is used. AuthorizePaymentSwiped applies the same rule.
            if (!string.IsNullOrEmpty(treq.CardType) && treq.CardType != "token")
            {
                req.card.cardType = treq.CardType;
            }
            else
            {
                req.card.cardType = cse.CardType;
            }
            req.card.pinBlock = cse.PinBlock;
            req.card.pinKsn = cse.PinKsn;

            req.purchaseTotals = new PurchaseTotals();
            // When an amount was captured with the swipe, it overrides the requested transaction
            // amount.
            req.purchaseTotals.chargeAmount = (cse != null && cse.TransactionAmount.HasValue) ? cse.TransactionAmount.Value.ToString("F2") : treq.TransactionAmount.ToString("F2");
            if (treq.TaxAmount != null)
                req.purchaseTotals.taxTotal = treq.TaxAmount.Value.ToString("F2");
            if (treq.TipAmount != null)
                req.purchaseTotals.tipAmount = treq.TipAmount.Value.ToString("F2");
            if (cse != null)
                req.magicCookie = cse.MagicCookie;

            ReplyMessage rsp = new ReplyMessage();

            return rsp = RunFreewayRequestInternal(req, treq.ForceOffline);
        }

        /// <summary>
        /// Same lookup without swipe data: the BIN comes from the transaction's own masked card
        /// number, and no card or totals are sent.
        /// </summary>
        public ReplyMessage GetDCCInformation(TransactionRequest treq)
        {
            RequestMessage req = new RequestMessage();

            req.dccService = new DccService()
            {
                run = "true",
                amount = treq.TransactionAmount.ToString("F2"),
                bin = treq.MaskedCardNumber.Substring(0, 6)
            };

            req.storeId = treq.StoreId;
            req.terminalId = treq.TerminalId;

            ReplyMessage rsp = new ReplyMessage();

            return rsp = RunFreewayRequestInternal(req, treq.ForceOffline);
        }

        /// <summary>
        /// Copies host control data, MAC and POS sequence number from the event. Returns null when
        /// none of the three is set, so the request then has no networkData.
        /// </summary>
        private static NetworkData GetNetworkData(MsrOperationEventArgs e)
        {
            bool isSet = false;
            NetworkData nd = new NetworkData();

            if (e.HostControlData != null)
            {
                nd.hostControlData = e.HostControlData;
                isSet = true;
            }

            if (e.Mac != null)
            {
                nd.mac = e.Mac;
                isSet = true;
            }

            if (e.PosSeqNum != null)
            {
                nd.posSeqNum = e.PosSeqNum;
                isSet = true;
            }


            if (isSet)
                return nd;
            else
                return null;
        }

        /// <summary>
        /// Builds the full request: ids, network and hotel data, services chosen by payment mode,
        /// invoice, DCC, card, POS, totals with tax detail, items and token creation. It then sends
        /// the request and maps the reply. It writes into psd.PaymentMode, treq.EnableAVS and the
        /// swipe's Pos, so the caller's objects change.
        /// </summary>
        private FigaroAuthorizeResponseData AuthorizePaymentSwiped(TransactionRequest treq, PaymentStateData psd, CardSwipeEvents e, MsrOperationEventArgs e2)
        {
            bool hasAuthService = false;


            int registerNumber;
            string reg;
            // The register number is passed on only when it parses as an integer: "12" is sent as
            // given, "A1" becomes null.
            if (int.TryParse(treq.RegisterNumber, out registerNumber))
            {
                reg = treq.RegisterNumber;
            }
            else
            {
                reg = null;
            }

            RequestMessage req = new RequestMessage();

            req.storeId = treq.StoreId;
            req.terminalId = treq.TerminalId;
            req.merchantReferenceCode = treq.MerchantReferenceCode;
            req.clientApplication = treq.ClientApplication;
            req.clientApplicationVersion = treq.ClientApplicationVersion;
            req.comments = treq.ClientEnvironment;

            if (psd.Language != null)
                req.language = psd.Language;

            req.networkData = GetNetworkData(e2);

            GetHotelData(req, treq);

            // An unknown mode is inferred from the transaction type and stored back into psd.
            // Purchase and Cashout become Debit; Return, Activate, Reload, Issue and Payment
            // become Credit; every other type stays Unknown.
            if (psd.PaymentMode == PaymentMode.Unknown)
            {
                switch (treq.TransactionType)
                {
                    case TransactionType.Purchase:
                    case TransactionType.Cashout:
                        psd.PaymentMode = PaymentMode.Debit;
                        break;
                    case TransactionType.Return:
                    case TransactionType.Activate:
                    case TransactionType.Reload:
                    case TransactionType.Issue:
                    case TransactionType.Payment:
                        psd.PaymentMode = PaymentMode.Credit;
                        break;
                    case TransactionType.Void:
                        psd.PaymentMode = PaymentMode.Unknown;
                        break;
                    case TransactionType.Inquiry:
                    case TransactionType.Deactivate:
                        psd.PaymentMode = PaymentMode.Unknown;
                        break;
                    default:
                        psd.PaymentMode = PaymentMode.Unknown;
                        break;
                }
            }

            // Credit mode gets a credit or void service. Debit and Unknown both take the auth and
            // capture branch, which adds no service when neither mode flag is set.
            if (psd.PaymentMode == PaymentMode.Credit)
            {
                MakeRefund(req, treq);
            }
            else
            {

                if (EnableAuthService(treq))
                {
                    hasAuthService = true;
                    // authType is "verbal" only when a verbal auth code is given. offline is Y or
                    // N from treq.Offline.
                    req.ccAuthService = new CCAuthService()
                    {
                        run = "true",
                        allowPartial = treq.AllowPartial,
                        returnBalance = "Y",
                        industryDatatype = treq.IndustryDataType,
                        verbalAuthCode = treq.VerbalAuthCode,
                        offline = (treq.Offline) ? "Y" : "N",
                        authType = (!string.IsNullOrEmpty(treq.VerbalAuthCode)) ? "verbal" : null
                    };
                    // transType is set only for Cashout, Inquiry and Deactivate; other types leave
                    // it null.
                    if (treq.TransactionType == TransactionType.Cashout)
                    {
                        req.ccAuthService.transType = "cashout";
                    }
                    else if(treq.TransactionType == TransactionType.Inquiry)
                    {
                        req.ccAuthService.transType = "inquiry";
                    }
                    else if (treq.TransactionType == TransactionType.Deactivate)
                    {
                        req.ccAuthService.transType = "deactivate";
                    }

                    // A missing EnableAVS is set to "N" on treq itself, so later readers of the
                    // transaction request see N as well.
                    if (treq.EnableAVS == null)
                        treq.EnableAVS = "N";

                    req.ccAuthService.enableAVS = treq.EnableAVS;
                }
                if (EnableCaptureService(treq))
                    req.ccCaptureService = new CCCaptureService() { run = "true", industryDatatype = treq.IndustryDataType };
            }

            // Without an invoice date, the current local time is sent in the universal sortable
            // format yyyy-MM-dd HH:mm:ssZ.
            req.invoiceHeader = new InvoiceHeader()
            {
                invoiceNumber = treq.InvoiceNumber,
                invoiceDate = treq.InvoiceDate ?? DateTime.Now.ToString("u"),
                customerPO = treq.CustomerPONumber,
                purchaserOrderDate = treq.CustomerPODate,
                purchaserCode = treq.CustomerCode,
            };

            // DCC data is attached unless SynolixLane.NoDccAtAll returns true. enabled mirrors
            // treq.UseDcc as Y or N.
            if (!SynolixLane.NoDccAtAll())
            {
                req.dcc = new DccInfo();
                req.dcc.foreignAmount = treq.ForeignAmt;
                req.dcc.foreignCurrency = treq.ForeignCurrency;
                req.dcc.exchangeRate = treq.ExchangeRate;

                if (treq.UseDcc)
                    req.dcc.enabled = "Y";
                else
                    req.dcc.enabled = "N";
            }

            // With an auth service and AVS data from the swipe, this replaces the BillTo built in
            // GetHotelData, leaving only street1 and postalCode.
            if (hasAuthService && (e.AvsStreet != null || e.AvsZip != null))
            {
                req.billTo = new BillTo();
                req.billTo.street1 = e.AvsStreet;
                req.billTo.postalCode = e.AvsZip;
            }

            req.card = new Card();
            if (!string.IsNullOrEmpty(treq.CardType) && treq.CardType != "token")
            {
                req.card.cardType = treq.CardType;
            }
            else
            {
                req.card.cardType = e.CardType;
            }
            req.card.pinBlock = e.PinBlock;
            req.card.pinKsn = e.PinKsn;
            req.card.nameOnCard = treq.NameOnCard;
            req.card.cvNumber = treq.CvNumber;
            req.card.accountType = e2.GetAccountTypeString();

            // req.pos is the swipe's own Pos object, so the register number, cardPresent and
            // sequence number written below also appear in e.pos. e.pos must not be null.
            req.pos = e.pos;

            req.pos.registerNumber = reg;

            // The card counts as not present only when no MSR type was reported and entry mode is
            // keyed; every other combination sends Y.
            if (e.MsrType == null && e.pos.entryMode == "keyed")
            {
                req.pos.cardPresent = "N";
            }
            else
            {
                req.pos.cardPresent = "Y";
            }

            if (!string.IsNullOrEmpty(treq.PosSequenceNumber))
            {
                req.pos.sequenceNumber = treq.PosSequenceNumber;
            }

            req.purchaseTotals = new PurchaseTotals();
            req.purchaseTotals.chargeAmount = (e != null && e.TransactionAmount.HasValue) ? e.TransactionAmount.Value.ToString("F2") : treq.TransactionAmount.ToString("F2");
            if (treq.TaxAmount != null)
                req.purchaseTotals.taxTotal = treq.TaxAmount.Value.ToString("F2");
            if (treq.TipAmount != null)
                req.purchaseTotals.tipAmount = treq.TipAmount.Value.ToString("F2");
            req.purchaseTotals.currency = treq.Currency;
            if (e != null)
                req.magicCookie = e.MagicCookie;

            // For each tax amount present, a detail item is added in HST, GST, PST, QST order.
            // These amounts use the value's own ToString rather than the F2 format used for the
            // totals.
            List<TaxDetailItem> details = new List<TaxDetailItem>();

            if (treq.HSTAmount != null)
            {
                details.Add(new TaxDetailItem()
                {
                    type = "HST",
                    amount = treq.HSTAmount.ToString()
                });
            }

            if (treq.GSTAmount != null)
            {
                details.Add(new TaxDetailItem()
                {
                    type = "GST",
                    amount = treq.GSTAmount.ToString()
                });
            }

            if (treq.PSTAmount != null)
            {
                details.Add(new TaxDetailItem()
                {
                    type = "PST",
                    amount = treq.PSTAmount.ToString()
                });
            }

            if (treq.QSTAmount != null)
            {
                details.Add(new TaxDetailItem()
                {
                    type = "QST",
                    amount = treq.QSTAmount.ToString()
                });
            }

            // taxDetail stays unset when no tax amount was given.
            if (details.Count > 0)
            {
                req.purchaseTotals.taxDetail = details.ToArray();
            }

            req.items = treq.Items;

            CreateToken(treq, req);


            return MakeAuthorizeResponseData(req, treq);
        }

        /// <summary>
        /// Always attaches hotel data and a BillTo, even when every source field is null, and sets
        /// the clerk id.
        /// </summary>
        private void GetHotelData(RequestMessage req, TransactionRequest treq)
        {
            req.hotelData = new HotelData();
            req.hotelData.folioNumber = treq.FolioNumber;
            req.hotelData.checkinDate = treq.CheckinDate;
            req.hotelData.checkoutDate = treq.CheckoutDate;
            req.hotelData.roomRate = treq.RoomRate;
            req.hotelData.expectedDuration = treq.ExpectedDuration;
            req.clerkId = treq.ClerkId;

            req.billTo = new BillTo()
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
        /// Maps the reply into FigaroAuthorizeResponseData and its HostResponseData: token,
        /// reply-service, DCC and network key data. It uses the sent request for offline chip data
        /// and for the Givex masked number.
        /// </summary>
        private FigaroAuthorizeResponseData MakeAuthorizeResponseData(ReplyMessage rsp, TransactionRequest req, RequestMessage freewayRequestMessage)
        {
            FigaroAuthorizeResponseData fard = new FigaroAuthorizeResponseData();

            MsrLib.HostResponseData hrd = new MsrLib.HostResponseData();
            fard.HostResponseData = hrd;

            hrd.Decision = rsp.decision;
            hrd.ReasonCode = rsp.reasonCode;
            fard.RequestId = rsp.requestID;

            if (rsp.receiptMessages != null)
            {
                // Receipt lines are joined with "|", so ["A","B"] becomes "A|B".
                fard.receiptMessage = String.Join("|", rsp.receiptMessages);
            }

            NetworkData nd = rsp.networkData;

            if (nd != null)
            {
                hrd.Mac = nd.mac;
                hrd.MacKey = nd.macKey;
                hrd.PinKey = nd.pinKey;
                hrd.FieldKey = nd.fieldKey;
                hrd.HostControlData = nd.hostControlData;
            }

            // A missing requestID marks the result offline. This covers the forced-offline and
            // FAILURE replies built in RunFreewayRequestInternal, which set no requestID.
            if (rsp.requestID == null)
                hrd.Offline = true;

            string message = null;

            if (rsp.tokenInformation != null && (rsp.tokenCreateReply == null || rsp.tokenCreateReply.reasonCode == "100"))
            {
                fard.accountNumberMasked = rsp.tokenInformation.accountNumberMasked;

                if (rsp.tokenInformation.cardExpirationMonth == null)
                {
                    fard.expiryDate = " ";
                }
                else
                {
                    // The month is padded to two digits and the year appended as given: month "3"
                    // and year "27" give "0327". A null month gives a single space.
                    fard.expiryDate = rsp.tokenInformation.cardExpirationMonth.PadLeft(2, '0') + rsp.tokenInformation.cardExpirationYear;
                }

                fard.cardIssuerName = rsp.tokenInformation.cardIssuerName;
                fard.token = rsp.tokenInformation.token;
                fard.tokenExpirationDate = rsp.tokenInformation.tokenExpiration;
            }

            // As in ReplyMessageToTransactionResponse, only the first non-null reply is read,
            // checking auth, then capture, then credit.
            if (rsp.ccAuthReply != null)
            {
                // When IsTransactionRequestOfflineAndNotNull holds for the transaction request,
                // chip data comes from that request instead of the host reply.
                if (IsTransactionRequestOfflineAndNotNull(req))
                {
                    fard.chipData = req.ChipData;
                    hrd.SetChipData(req.ChipData);
                }
                else
                {
                    fard.chipData = rsp.ccAuthReply.chipData;
                    hrd.SetChipData(rsp.ccAuthReply.chipData);
                }

                hrd.ProcessorResponseCode = rsp.ccAuthReply.processorResponseCode;
                hrd.ApprovalCode = rsp.ccAuthReply.authorizationCode;

                if (rsp.ccAuthReply.amount != null)
                    hrd.ApprovedAmount = decimal.Parse(rsp.ccAuthReply.amount);

                message = rsp.ccAuthReply.processorResponseMessage;

                if (rsp.ccAuthReply.accountBalance != null)
                    fard.AccountBalance = decimal.Parse(rsp.ccAuthReply.accountBalance);

                fard.AvsCode = rsp.ccAuthReply.avsCode;
                fard.CvCode = rsp.ccAuthReply.cvCode;
                fard.AvsCodeRaw = rsp.ccAuthReply.avsCodeRaw;
                fard.CvCodeRaw = rsp.ccAuthReply.cvCodeRaw;
            }
            else if (rsp.ccCaptureReply != null)
            {
                hrd.ProcessorResponseCode = rsp.ccCaptureReply.processorResponseCode;

                if (rsp.ccCaptureReply.amount != null)
                    hrd.ApprovedAmount = decimal.Parse(rsp.ccCaptureReply.amount);

                message = rsp.ccCaptureReply.processorResponseMessage;

            }
            else if (rsp.ccCreditReply != null)
            {
                fard.chipData = rsp.ccCreditReply.chipData;
                hrd.ProcessorResponseCode = rsp.ccCreditReply.processorResponseCode;

                if (rsp.ccCreditReply.amount != null)
                    hrd.ApprovedAmount = decimal.Parse(rsp.ccCreditReply.amount);

                message = rsp.ccCreditReply.processorResponseMessage;

                if (rsp.ccCreditReply.accountBalance != null)
                    fard.AccountBalance = decimal.Parse(rsp.ccCreditReply.accountBalance);

                hrd.ApprovalCode = rsp.ccCreditReply.authorizationCode;

            }

            if (rsp.dccReply != null)
            {
                fard.exchangeRate = rsp.dccReply.rate;
                fard.foreignCurrency = rsp.dccReply.foreignCurrency;
                fard.foreignCurrencyAlpha = rsp.dccReply.foreignCurrencyAlpha;
                fard.foreignAmount = rsp.dccReply.foreignAmount;
                fard.margin = rsp.dccReply.margin;
            }

            // For Givex network replies, the masked number is rebuilt from the track 2 that was
            // sent and overrides the token's masked number. This happens when the reply was
            // accepted, or when GivexErrorCodeManager says to print its processor code and track 2
            // was sent.
            if (UtilityFuncs.IsGivexNetwork(rsp.networkData?.network))
            {
                if (rsp.decision == "ACCEPT" || (GivexErrorCodeManager.GetPrintErrorCodes(this._logger).ShouldPrint(rsp.ccAuthReply?.processorResponseCode) && !string.IsNullOrEmpty(freewayRequestMessage.pos?.track2)))
                {
                    fard.accountNumberMasked = Scrubber.MaskGivexNumber(freewayRequestMessage.pos.track2);
                }
            }

            hrd.Message = message;
            // HostErrorCode prefers the reply's reason code and falls back to the processor
            // response code; when both are empty it stays unset.
            if (!string.IsNullOrEmpty(hrd.ReasonCode))
                fard.HostErrorCode = hrd.ReasonCode;
            else if (!string.IsNullOrEmpty(hrd.ProcessorResponseCode))
                fard.HostErrorCode = hrd.ProcessorResponseCode;

            return fard;
        }

        public void PerformFollowupRequest(PaymentStateData psd, MsrOperationEventArgs e)
        {
            PerformFollowupRequest(psd);
        }

        /// <summary>
        /// Sends a follow-up that carries the signature and refers to the earlier request by
        /// psd.RequestID. It goes through RunFreewayRequest, which rejects requests carrying a void
        /// service.
        /// </summary>
        private TransactionResponse PerformFollowupRequest(PaymentStateData psd)
        {
            RequestMessage req = new RequestMessage();
            Pos pos = new Pos();

            req.orderRequestID = psd.RequestID;
            req.terminalId = psd.TerminalId;
            req.storeId = psd.StoreId;

            pos.sigData = psd.Signature;

            req.pos = pos;

            req.ccFollowupService = new CCFollowupService() { run = "true" };

            ReplyMessage rsp = RunFreewayRequest(req,false);

            return ReplyMessageToTransactionResponse(rsp, null);
        }

        public void ReverseAuthorization(PaymentStateData psd, MsrOperationEventArgs e)
        {
            // A void after an approval comes with no failure event, so no reason or chip data.
            string voidReasonCode = e == null ? null : e.GetReversalReasonCodeString();

            // Voids through VoidFailedTransaction with the comment "MsrLib triggered"; a null
            // reason becomes "error" there.
            VoidFailedTransaction(voidReasonCode, "MsrLib triggered", e == null ? null : e.GetChipDataString());
        }

        /// <summary>
        /// Key-exchange admin request. On ACCEPT, the new MAC, PIN and field keys and the host
        /// control data must arrive in networkData, or an exception is thrown.
        /// </summary>
        public HostResponseData RequestKeyExchange(TransactionRequest treq, MsrOperationEventArgs e)
        {
            RequestMessage req = new RequestMessage();
            req.adminService = new AdminService();
            req.adminService.run = "true";
            req.adminService.serviceType = "keychange";
            req.storeId = treq.StoreId;
            req.terminalId = treq.TerminalId;

            req.networkData = GetNetworkData(e);

            ReplyMessage rsp = RunFreewayRequestInternal(req, false);

            AdminReply adminReply = rsp.adminReply ?? new AdminReply();

            HostResponseData hrd = new HostResponseData();

            if (rsp.decision == "ACCEPT")
            {
                NetworkData networkData = rsp.networkData;
                if (networkData == null)
                    throw new Exception("no networkData in response message?");

                hrd.Mac = networkData.mac;
                hrd.MacKey = networkData.macKey;
                hrd.PinKey = networkData.pinKey;
                hrd.FieldKey = networkData.fieldKey;
                hrd.HostControlData = networkData.hostControlData;
            }
            else
            {
                // Any other decision, including a local FAILURE reply, returns only Offline =
                // true, with no keys.
                hrd.Offline = true;
            }

            return hrd;
        }

        /// <summary>
        /// Voids the last accepted request on this instance, using its client, store and terminal
        /// ids and its requestID as orderRequestID. Before any ACCEPT, _authRequest is null and
        /// this method throws NullReferenceException.
        /// </summary>
        public void VoidFailedTransaction(string voidReasonCode, string comment, string chipData)
        {
            // Client application name and version come from the process's entry assembly, not from
            // any transaction request.
            Assembly a = Assembly.GetEntryAssembly();
            AssemblyName an = a.GetName();

            if (voidReasonCode == null)
                voidReasonCode = "error";

            RequestMessage req = new RequestMessage();
            req.clientId = _authRequest.clientId;
            req.storeId = _authRequest.storeId;
            req.terminalId = _authRequest.terminalId;
            req.voidService = new VoidService() { run = "true", reason = voidReasonCode };
            req.comments = comment;
            req.orderRequestID = _requestId;
            req.clientApplication = an.Name;
            req.clientApplicationVersion = an.Version.ToString();

            if (chipData != null)
                req.pos = new Pos() { chipData = chipData };

            // An accepted void also goes through the ACCEPT bookkeeping in
            // RunFreewayRequestInternal. _authRequest and _requestId then refer to the void
            // itself, and _didAuth is set true before the next line clears it.
            ReplyMessage rsp = RunFreewayRequestInternal(req, false);

            if (rsp.decision == "ACCEPT")
                _didAuth = false;
        }
    }
}
