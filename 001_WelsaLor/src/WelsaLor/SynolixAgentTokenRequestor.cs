/*
 * Gets a token for card data in one of two ways: for a supplied card number through getTestToken,
 * or for a card read reported to CardRead_Event. It sends a CardStor "create" request or, when the
 * token type is "100", a Freeway Tokenize call. Results are left in public properties such as
 * token, _errorcode, expiry fields, name, masked number and Result, for the caller to read once
 * the call or event has finished. Store and terminal come from the transaction request when given,
 * else from a single remote credential in the Synolix client config, else from the app config.
 * Each stage is pushed to the UI callback dispatcher taken from SynolixAgent, through
 * UpdateUIDeviceState.
 */
using MsrLib;
using MsrLib.Logging;
using WelsaLor.Util;
using System;
using System.ServiceModel;
using System.Security.Cryptography.X509Certificates;
using Freeway.Clients.SoapWebReference;

namespace WelsaLor
{
    /// <summary>
    /// One instance holds the outcome of its requests in mutable properties, so a second read on
    /// the same instance overwrites token and the other results.
    /// </summary>
    internal class SynolixAgentTokenRequestor
    {
        private IMsrLogger _logger = null;

        private WelsaLor.Util.ConfigHelper _cfg;
        /// <summary>
        /// Built with a null second argument and used only to read remote credentials for store and
        /// terminal.
        /// </summary>
        private WelsaLor.Util.SynolixClientConfigHelper scCfg;
        /// <summary>
        /// May be null when SynolixAgent has no dispatcher; UpdateUIDeviceState then does nothing.
        /// </summary>
        private ISynolixCallBacks _dispatcher = null;
        /// <summary>
        /// Card number used by getTestToken as both account number and track 1; it is cleared once
        /// CardStor returns a non-null response.
        /// </summary>
        private string _fakeCard;
        /// <summary>
        /// Only its TokenDynExp flag is read after construction, to set dynExp on CardStor
        /// requests.
        /// </summary>
        public TransactionRequest _transreq = null;

        /// <summary>
        /// "100" selects the Freeway path in CardRead_Event, and any other value is sent as the
        /// CardStor type. It is set to null after a CardStor submit returns, so a later read on
        /// this instance takes the CardStor path with a null type.
        /// </summary>
        private string _tokentype = null;
        /// <summary>
        /// When both the store and terminal ids are null, both are looked up from configuration
        /// instead of these fields.
        /// </summary>
        private string _storeID = null;
        private string _terminalId = null;

        public string token { get; set; }
        public string _errorcode { get; set; }
        public string _expiryDate { get; set; }

        public string _nameOnCard { get; set;}
        public string _cardExpMonth { get; set; }
        public string _cardExpYear { get; set; }
        public string _maskedCardNumber { get; set; }
        public MsrOperationResult? Result { get; set; }

        /// <summary>
        /// treq must not be null, because its store, terminal and the request itself are read here.
        /// If both ids it carries are null, later requests fall back to configured credentials.
        /// </summary>
        public SynolixAgentTokenRequestor(MsrLib.Logging.IMsrLogger logger, WelsaLor.Util.ConfigHelper cfg, string tokenType, TransactionRequest treq)
        {
            _logger = logger;
            _tokentype = tokenType;
            _cfg = cfg;
            scCfg = new WelsaLor.Util.SynolixClientConfigHelper(_cfg, null);
            _storeID = treq.StoreId;
            _terminalId = treq.TerminalId;
            _dispatcher = SynolixAgent.getDispatcher();
            _transreq = treq;
        }

        /// <summary>
        /// The token type comes from a freshly built TransactionRequest, and store and terminal
        /// stay null so that configured credentials are used. A non-null fakeCard runs getTestToken
        /// inside the constructor, so token is already set when construction returns.
        /// </summary>
        public SynolixAgentTokenRequestor(MsrLib.Logging.IMsrLogger logger, WelsaLor.Util.ConfigHelper cfg, string fakeCard = null)
        {
            _logger = logger;
            _cfg = cfg;
            scCfg = new WelsaLor.Util.SynolixClientConfigHelper(_cfg, null);
            _dispatcher = SynolixAgent.getDispatcher();
            TransactionRequest trans = new TransactionRequest();
            _tokentype = trans.TokenType;
            this._storeID = null;
            this._terminalId = null;
            _fakeCard = fakeCard;
            if (_fakeCard != null)
                getTestToken();
        }

        /// <summary>
        /// A disposed dispatcher is replaced with a fresh one from SynolixAgent, but the state that
        /// failed is not resent. An aborted channel is logged as a warning prefixed with "3102",
        /// and any other exception reaches the caller.
        /// </summary>
        public void UpdateUIDeviceState(DeviceState state)
        {
            if (_dispatcher != null)
            {
                try
                {
                    _dispatcher.UpdateDeviceState(state);
                }
                catch (System.ObjectDisposedException e)
                {
                    _dispatcher = SynolixAgent.getDispatcher();
                }
                catch (System.ServiceModel.CommunicationObjectAbortedException e)
                {
                    _logger.LogMessage(MsrLogLevel.Warning, "3102" + e.Message);
                }
            }
        }

        /// <summary>
        /// Requests a token for _fakeCard, which must be non-null because its Length is read. The
        /// expiry month "06" and year "26" are fixed, and the pos track 2, encryption and KSN
        /// fields stay null.
        /// </summary>
        public void getTestToken() {

            CardStorService cs = new CardStorService();

            cs.Url = _cfg.GetStringSetting("cardStorUrl");
            CardStorRequest csreq = new CardStorRequest();
            if (scCfg != null)
            {
                // Exactly one remote credential supplies store and terminal; a null array, zero
                // credentials or several fall back to the app config settings with a warning.
                Credentials[] cards = scCfg.getRemoteCreds();
                if (cards != null && cards.Length == 1)   //should be exactly ONE remote cred for this app
                {
                    csreq.storeId = cards[0].StoreID;
                    csreq.terminalId = cards[0].TerminalID;
                }
                else
                {
                    csreq.storeId = _cfg.GetStringSetting("storeId");
                    csreq.terminalId = _cfg.GetStringSetting("terminalId");
                    this._logger.LogMessage(MsrLogLevel.Warning, "Falling back to CardStor Credentials in Application Config."
                        + "  This has been deprecated and may not work in the future");
                }
            }
            csreq.operation = "create";
            // A null token type is sent as "7".
            csreq.type = _tokentype ?? "7";
            csreq.card = new Card();
            csreq.card.cardType = "credit";
            csreq.card.pinBlock = null;
            csreq.card.pinKsn = null;
            csreq.card.accountNumber = _fakeCard;
            csreq.card.expirationMonth = "06";
            csreq.card.expirationYear = "26";
            csreq.pos = new Freeway.Clients.SoapWebReference.Pos();
            csreq.pos.registerNumber = "0";
            csreq.pos.track1 = _fakeCard;
            csreq.pos.track1e = null;
            // The length is the character count of the card string, so a 16-character number gives
            // "16".
            csreq.pos.track1len = this._fakeCard.Length.ToString();
            csreq.pos.track2 = null;
            csreq.pos.track2e = null;
            csreq.pos.track2len = null;
            csreq.pos.entryMode = null;
            csreq.pos.encMode = null;
            csreq.pos.chipData = null;
            csreq.pos.msrType = null;
            csreq.pos.trackKsn = null;
            this._logger.LogMessage(MsrLogLevel.Debug, "CardStor Request: " + DescribeRequest(csreq));
            CardStorResponse csres;
            try
            {
                // The finally block closes the UI state whether Submit returns or throws,
                // including after the early return in the catch.
                csres = cs.Submit(csreq);
                this._logger.LogMessage(MsrLogLevel.Debug, "CardStor Reasponse: " + Utilities.Serialize.SerializeToXml(csres));
            }
            catch (Exception ex)
            {
                this.token = "ERROR";
                this._logger.LogMessage(MsrLogLevel.Debug, "Severe error communicating with Cardstor" + ex.Message);
                return;            
            }
            finally
            {
                UpdateUIDeviceState(DeviceState.Closed);
            }
            // A null response sets token to "ERROR". A response without token information puts
            // CardStor's reasonCode into token, so callers can't tell a token from a reason code
            // by this property alone.
            if (csres == null)
            {
                this.token = "ERROR";
            }
            else
            {
                if (csres.tokenInformation == null)
                {
                    this.token = csres.reasonCode;
                }
                    
                else
                {
                    this.token = csres.tokenInformation.token;
                }
                // On a thrown call or a null response the card number is kept.
                _fakeCard = null; 
            }
        
        }


        /// <summary>
        /// Takes the text after the first '=' and returns the two characters at start, or null when
        /// fewer than start + 2 characters remain. IndexOf gives -1 without '=', so the whole
        /// string is used. For example "x=26" yields year "26" but a null month, since only two
        /// characters follow '='.
        /// </summary>
        private static string ExpPart(string track2Masked, int start)
        {
            if (track2Masked == null)
                return null;
            string s = track2Masked.Substring(track2Masked.IndexOf('=') + 1);
            return s.Length >= start + 2 ? s.Substring(start, 2) : null;
        }

        /// <summary>
        /// The log text lists only the operation, type, store, terminal and the pos entry,
        /// encryption and MSR modes; card and track values are left out.
        /// </summary>
        private static string DescribeRequest(CardStorRequest req)
        {
            return "operation=" + req.operation + ", type=" + req.type
                + ", storeId=" + req.storeId + ", terminalId=" + req.terminalId
                + (req.pos == null ? "" : ", entryMode=" + req.pos.entryMode
                    + ", encMode=" + req.pos.encMode + ", msrType=" + req.pos.msrType);
        }

        /// <summary>
        /// Builds the serialized card block sent as cardData to Freeway Tokenize. cardType defaults
        /// to "credit" when the event has none, and the remaining fields are copied from the event
        /// as they are, nulls included.
        /// </summary>
        private string GetCardData(MsrOperationEventArgs e)
        {
            CardDataBlock cdb = new CardDataBlock();

            cdb[CardDataField.cardType] = (e.CardType == null ? "credit" : e.CardType);
            cdb[CardDataField.encMode] = e.GetEncryptionModeString();
            cdb[CardDataField.msrType] = e.MsrType;
            cdb[CardDataField.accountType] = e.GetAccountTypeString();
            cdb[CardDataField.debitSequenceNumber] = e.PosSeqNum;
            cdb[CardDataField.encMode] = e.GetEncryptionModeString();
            cdb[CardDataField.entryMode] = e.GetEntryModeString();
            cdb[CardDataField.fallbackReason] = e.GetFallbackReasonString();
            cdb[CardDataField.hostControlData] = e.HostControlData;
            cdb[CardDataField.issuerScriptResults] = e.IssuerScriptResults;
            cdb[CardDataField.macValue] = e.Mac;
            cdb[CardDataField.msrControlData] = e.GetMsrDeviceDataString();
            cdb[CardDataField.track1e] = e.Track1Encrypted;
            cdb[CardDataField.track1len] = e.GetTrack1PlaintextLengthString();
            cdb[CardDataField.track2e] = e.Track2Encrypted;
            cdb[CardDataField.track2len] = e.GetTrack2PlaintextLengthString();
            cdb[CardDataField.track3] = e.Track3;
            cdb[CardDataField.tracke] = e.TrackBothEncrypted;
            cdb[CardDataField.trackKsn] = e.TrackKsn;

            return cdb.Serialize();
        }
        /// <summary>
        /// Result is recorded for every event. Only CardRead events request a token; a cancelled
        /// read only pushes UserCancel, and other events change nothing else.
        /// </summary>
        public void CardRead_Event(object sender, MsrOperationEventArgs e)
        {
            this.Result = e.Result;
            if (e.EventType == MsrEventType.CardRead)
            {
                UpdateUIDeviceState(DeviceState.Processing);
                // This path sends a Freeway Tokenize call in place of a CardStor request.
                if (_tokentype == "100")
                {
                    FreewayService fs = new FreewayService();
                    fs.Url = _cfg.GetStringSetting("tempoeUrl");
                    string clientid, merchid,termid, cardData;
                    // Configured credentials are used only when both instance ids are null. If
                    // either one is set, both are taken from the instance, even if the other is
                    // null.
                    if (scCfg != null && this._terminalId == null && this._storeID == null)
                    {
                        Credentials[] cards = scCfg.getRemoteCreds();
                        if (cards != null && cards.Length == 1)   //should be exactly ONE remote cred for this app
                        {
                            merchid = cards[0].StoreID;
                            termid = cards[0].TerminalID;
                        }
                        else
                        {
                            merchid = _cfg.GetStringSetting("storeId");
                            termid = _cfg.GetStringSetting("terminalId");
                            this._logger.LogMessage(MsrLogLevel.Warning, "Falling back to CardStor Credentials in Application Config."
                                + "  This has been deprecated and may not work in the future");
                        }
                    }
                    else
                    {
                        merchid = this._storeID;
                        termid = this._terminalId;
                    }
                    // The client id always comes from the app config setting "clientId", on either
                    // branch.
                    clientid = _cfg.GetStringSetting("clientId");
                    cardData = GetCardData(e);
                    TokenizeResult res;
                    try
                    {
                        res = fs.Tokenize(clientid, merchid, termid, cardData);
                        this._nameOnCard = e.NameOnCard;
                        // Expiry is read as the four digits after '=' in masked track 2, year
                        // first: "=2606..." gives year "26" and month "06". A track without '='
                        // reads from its start, and one that is null or too short leaves null.
                        this._cardExpMonth = ExpPart(e.Track2Masked, 2);
                        this._cardExpYear = ExpPart(e.Track2Masked, 0);

                        this._logger.LogMessage(MsrLogLevel.Debug, "CardStor Reasponse: " + Utilities.Serialize.SerializeToXml(res));
                    }
                    catch (Exception ex)
                    {
                        // Any throw is treated as a communication error and the token is
                        // discarded.
                        UpdateUIDeviceState(DeviceState.Closed);
                        this.token = "ERROR";
                        this._logger.LogMessage(MsrLogLevel.Debug, "Severe error communicating with Cardstor" + ex.Message);
                        return;
                    }

                    // Every outcome ends with Closed. A null result sets token to "ERROR". A
                    // result with no PanToken or with Success false stores ResponseCode in
                    // _errorcode and leaves token unchanged. Success stores PanToken and sets
                    // _errorcode to "100".
                    if (res == null)
                    {
                        UpdateUIDeviceState(DeviceState.TokenError);
                        UpdateUIDeviceState(DeviceState.Closed);
                        this.token = "ERROR";
                    }
                    else if (res.PanToken == null || res.Success == false)
                    {
                        this._errorcode = res.ResponseCode;
                        UpdateUIDeviceState(DeviceState.TokenError);
                        UpdateUIDeviceState(DeviceState.Closed);
                    }
                    else
                    {
                        UpdateUIDeviceState(DeviceState.TokenAvailable);
                        UpdateUIDeviceState(DeviceState.Closed);
                        this.token = res.PanToken;
                        this._errorcode = "100";
                    }
                }
                else
                {

                    // CardStor path, taken for every token type other than "100", including null.
                    CardStorService cs = new CardStorService();

                    cs.Url = _cfg.GetStringSetting("cardStorUrl");
                    CardStorRequest csreq = new CardStorRequest();
                    // Name and expiry are stored before the request is sent, so they keep the
                    // values from this read even when Submit throws.
                    this._nameOnCard = e.NameOnCard;
                    // Parsed before the request is sent; a malformed masked track 2 leaves the
                    // expiry fields null.
                    this._cardExpMonth = ExpPart(e.Track2Masked, 2);
                    this._cardExpYear = ExpPart(e.Track2Masked, 0);                
                
                    // Uses the same credential rule as the Freeway branch.
                    if (scCfg != null && this._terminalId == null && this._storeID == null)
                    {
                        Credentials[] cards = scCfg.getRemoteCreds();
                        if (cards != null && cards.Length == 1)   //should be exactly ONE remote cred for this app
                        {
                            csreq.storeId = cards[0].StoreID;
                            csreq.terminalId = cards[0].TerminalID;
                        }
                        else
                        {
                            csreq.storeId = _cfg.GetStringSetting("storeId");
                            csreq.terminalId = _cfg.GetStringSetting("terminalId");
                            this._logger.LogMessage(MsrLogLevel.Warning, "Falling back to CardStor Credentials in Application Config."
                                + "  This has been deprecated and may not work in the future");
                        }
                    }
                    else
                    {
                        csreq.storeId = this._storeID;
                        csreq.terminalId = this._terminalId;
                    }
                    csreq.operation = "create";
                    // Sent as given, so a null token type reaches CardStor as null here, unlike in
                    // getTestToken.
                    csreq.type = _tokentype;
                    csreq.card = new Card();
                    csreq.card.cardType = e.CardType;
                    csreq.card.pinBlock = e.PinBlock;
                    csreq.card.pinKsn = e.PinKsn;
                    // Without a transaction request (_transreq null) dynExp is sent as "N".
                    csreq.dynExp = _transreq != null && _transreq.TokenDynExp == true ? "Y" : "N";
                    csreq.pos = new Freeway.Clients.SoapWebReference.Pos();
                    csreq.pos.registerNumber = "0";
                    // Track strings, lengths, entry and encryption modes and chip data are all
                    // copied from the event.
                    csreq.pos.track1 = e.GetTrack1String();
                    csreq.pos.track1e = e.Track1Encrypted;
                    csreq.pos.track1len = e.GetTrack1PlaintextLengthString();  
                    csreq.pos.track2 = e.GetTrack2String();
                    csreq.pos.track2e = e.Track2Encrypted;
                    csreq.pos.track2len = e.GetTrack2PlaintextLengthString();
                    csreq.pos.tracke = e.TrackBothEncrypted;
                    csreq.pos.entryMode = e.GetEntryModeString();
                    csreq.pos.encMode = e.GetEncryptionModeString();
                    csreq.pos.chipData = e.GetChipDataString();
                    csreq.pos.msrType = e.MsrType;
                    csreq.pos.trackKsn = e.TrackKsn;

                    this._logger.LogMessage(MsrLogLevel.Debug, "CardStor Request: " + DescribeRequest(csreq));
                    CardStorResponse csres;
                    try
                    {
                        csres = cs.Submit(csreq);
                        this._logger.LogMessage(MsrLogLevel.Debug, "CardStor Reasponse: " + Utilities.Serialize.SerializeToXml(csres));
                        this._tokentype = null;
                    }
                    catch (Exception ex)
                    {
                        // A thrown Submit closes the UI without sending TokenError and sets token
                        // to "ERROR"; _tokentype is left unchanged on this path.
                        UpdateUIDeviceState(DeviceState.Closed);
                        this.token = "ERROR";
                        this._logger.LogMessage(MsrLogLevel.Debug, "Severe error communicating with Cardstor" + ex.Message);
                        return;
                    }

                    // A null response sets token to "ERROR". Missing token information puts
                    // reasonCode into token. _errorcode, expiry and masked number are set only
                    // when a token comes back.
                    if (csres == null)
                    {
                        UpdateUIDeviceState(DeviceState.TokenError);
                        UpdateUIDeviceState(DeviceState.Closed);
                        this.token = "ERROR";
                    }
                    else
                    {
                        if (csres.tokenInformation == null)
                        {
                            this.token = csres.reasonCode;
                            UpdateUIDeviceState(DeviceState.TokenError);
                            UpdateUIDeviceState(DeviceState.Closed);
                        }
                        else
                        {
                            UpdateUIDeviceState(DeviceState.TokenAvailable);
                            UpdateUIDeviceState(DeviceState.Closed);
                            this.token = csres.tokenInformation.token;
                            this._expiryDate = csres.tokenInformation.tokenExpiration;
                            this._maskedCardNumber = csres.tokenInformation.accountNumberMasked;
                            this._errorcode = csres.reasonCode;
                        }
                    }
                  
                }
            }
            else
            {
                // ReadCancelled is the only non-read result that is passed on to the UI.
                if (e.Result == MsrOperationResult.ReadCancelled)
                {
                    UpdateUIDeviceState(DeviceState.UserCancel);
                }
            }

        }
    }
}
