using System;
using System.Text;
using MsrLib;
using ObviRia;

namespace FpeLib
{
    /// <summary>
    /// Drives FPE terminal screens and turns incoming POS portal events into logged application
    /// events.
    /// </summary>
    class FpeMsrDevicePrototype
    {
        private FpeCommManager _s;
        private string _cardType;
        private string _binCardType;
        private FallbackMode _fallback;

        private const string Var_cardType = "cardType";
        private const string Var_binName = "BIN.Name";
        private const string Var_event = "event";
        private const string Var_serviceCode = "ServiceCode";

        private const string FpeVar_emvStatus = "Emv.Status";
        private const string FpeVar_message = "message";

        private const string Event_cancel = "cancel";
        private const string Event_idle = "idle";
        private const string Event_transwipe = "tswipe";
        private const string Event_authorize = "authorize";

        private const string FpeVar_begintrans = "gc:begintrans";
        private const string FpeVar_next_form = "next_form";
        private const string FpeVar_cancel_form = "cancel_form";
        private const string FpeVar_back_form = "back_form";

        private const string FpeForm_InsertSwipeTap = "EMV_InsertCard";
        private const string FpeForm_Idle = "idle";
        private const string FpeForm_LaneClosed = "laneclosed";
        private const string FpeForm_Busy = "busy";
        private const string FpeForm_CardType = "cardtype";

        private const string FpeVar_busyMode = "busyMode";

        #region constants
        private const int n2 = 2;
        // 12 characters.  Must be of the generic "String" type, NOT the "HEXBIN" type in FPE.xml .
        private const int n12 = 12;
        #endregion

        /// <summary>
        /// The stream that this class uses to communicate with the FPE device.
        /// </summary>
        public FpeCommManager Stream
        {
            get { return this._s; }
            set { this._s = value; }
        }

        private bool SendMessage(string msg)
        {
            return SendMessage(msg, SendMessageOptions.None);
        }

        private bool SendMessage(byte[] msgbytes)
        {
            return SendMessage(msgbytes, SendMessageOptions.None);
        }

        /// <summary>
        /// Code page 28591 maps each char 0 to 255 to a single byte, so message text keeps one byte
        /// per character.
        /// </summary>
        private static readonly Encoding TextEncoding = Encoding.GetEncoding(28591);

        private bool SendMessage(string msg, SendMessageOptions opts)
        {
            byte[] msgbytes = TextEncoding.GetBytes(msg);
            return this._s.WriteMessage(msgbytes, 0, msgbytes.Length, opts);
        }

        private bool SendMessage(byte[] msgbytes, SendMessageOptions opts)
        {
            return this._s.WriteMessage(msgbytes, 0, msgbytes.Length, opts);
        }

        #region log

        /// <summary>
        /// LogMessage
        /// </summary>
        protected void LogMessage(MsrLib.Logging.MsrLogLevel level, string message)
        {
            this._logShim.LogMessage(level, message);
        }

        /// <summary>
        /// LogMessage
        /// </summary>
        protected void LogMessage(MsrLib.Logging.MsrLogLevel level, string format, params object[] args)
        {
            this._logShim.LogMessage(level, format, args);
        }

        /// <summary>
        /// WillLog
        /// </summary>
        protected bool WillLog(MsrLib.Logging.MsrLogLevel level)
        {
            return this._logShim.WillLog(level);
        }

        /// <summary>
        /// LogShim
        /// </summary>
        public MsrLib.LogShim _logShim = new MsrLib.LogShim();

        /// <summary>
        /// Logger
        /// </summary>
        public MsrLib.Logging.IMsrLogger Logger
        {
            get { return this._logShim._logTarget; }
            set { this._logShim._logTarget = value; }
        }

        #endregion

        #region fpe_to_appl
        /// <summary>
        /// Public method to invoke from the outside, to pass FPE messages down to this object for processing.
        /// </summary>
        /// <param name="msg"></param>
        public void HandlePosPortalMessage(byte[] msg)
        {
            PosPortalMessageData ppmd = PosPortalMessageData.Parse(msg);

            string cardType;
            ppmd.TryGetValue(Var_binName, out cardType);
            // The second lookup overwrites the first whenever cardType is present.
            ppmd.TryGetValue(Var_cardType, out cardType);

            if (ppmd.HasEmvData) {
                FpeChipDataParser cdp = FpeChipDataParser.ParseChipData(_logShim, ppmd);
                if (cdp != null)
                {
                    cdp.GetChipData();
                }
                
            }

            if (ppmd.EventClass == PosPortalEventClass.EmvEvent)
            {
                HandleEmvEvent(ppmd);
                return;
            }

            if (ppmd.EventClass == PosPortalEventClass.NormalEvent)
            {
                // The indexer result is used directly; an event name not listed in the switch is
                // ignored.
                cardType = ppmd.Items[Var_event];
                switch (cardType)
                {
                    case Event_cancel:
                        HandleCancel(ppmd);
                        break;
                    case Event_idle:
                        HandleIdle(ppmd);
                        break;
                    case Event_transwipe:
                        HandleTransSwipe(ppmd);
                        break;
                    case Event_authorize:
                        HandleAuthorize(ppmd);
                        break;
                }
            }
        }

        private void SetFallbackMode(FallbackMode fallbackMode)
        {
            this._fallback = fallbackMode;
            this.LogMessage(MsrLib.Logging.MsrLogLevel.Verbose, "Setting fallback mode to {0}", fallbackMode);
        }


        private void HandleEmvEvent(PosPortalMessageData ppmd)
        {
            var evtStatus = ppmd.Items[FpeVar_emvStatus];
            // A message without an EMV status is dropped without logging.
            if (evtStatus == null)
            {
                return;
            }

            int evt;
            if (!MsrLibUtil.TryParseDigits(evtStatus, out evt))
            {
                LogMessage(MsrLib.Logging.MsrLogLevel.Warning,
                                              "Unable to parse Emv.Status field! Abort transaction");
                return;
            }

            switch (evt)
            {
                // Activated
                case 0:
                    break;
                // Card Blocked
                case 10:
                    FailEmvTransaction(MsrLib.MsrOperationResult.CardBlocked);
                    break;
                // Brand not alloewd
                case 24:
                    // Status codes 24, 25 and 82 permit a fallback swipe instead of failing the
                    // transaction.
                    SetFallbackMode(MsrLib.FallbackMode.BrandNotPresent);
                    break;
                case 25:
                    SetFallbackMode(MsrLib.FallbackMode.Technical);
                    break;
                case 31:
                    FailEmvTransaction(MsrLib.MsrOperationResult.AppBlocked);
                    break;
                // Timeout: Timeout occurred
                case 84:
                    FailEmvTransaction(MsrLib.MsrOperationResult.UserTimeout);
                    break;
                // Cancelled
                case 85:
                    FailEmvTransaction(MsrLib.MsrOperationResult.UserCancel);
                    break;

                // Transaction terminated
                case 81:
                    FailEmvTransaction(MsrLib.MsrOperationResult.CardRemoved);
                    break;

                case 82:
                    SetFallbackMode(MsrLib.FallbackMode.Technical);
                    break;
                // Transaction term error occurred
                case 88:
                    FailEmvTransaction(MsrLib.MsrOperationResult.SredEncryptionError);
                    break;
                case 128:
                    FailEmvTransaction(MsrLib.MsrOperationResult.ChipDecline);
                    break;
                case 129:
                    ApproveEmvTransaction(ppmd);
                    break;
                case 130:
                    EmvGoOnline(ppmd);
                    break;

                default:
                    // Any unlisted status fails the transaction, with the raw status text kept for
                    // logging.
                    FailEmvTransaction(MsrLib.MsrOperationResult.DeviceError, "EMV status " + evtStatus);
                    break;
            }
        }

        private void EmvGoOnline(PosPortalMessageData ppmd)
        {
            this.LogMessage(MsrLib.Logging.MsrLogLevel.Verbose, "RAISE EVENT: Authorize");
        }

        private void ApproveEmvTransaction(PosPortalMessageData ppmd)
        {
            this.LogMessage(MsrLib.Logging.MsrLogLevel.Verbose, "RAISE EVENT: PaymentComplete");
        }
        
        private void FailEmvTransaction(MsrLib.MsrOperationResult result)
        {
            FailEmvTransaction(result, null);
        }

        private void FailEmvTransaction(MsrLib.MsrOperationResult result, string message)
        {
            this.LogMessage(MsrLib.Logging.MsrLogLevel.Verbose, "RAISE EVENT: OperationFailed {0} [{1}]", result, message);
        }


        private void HandleAuthorize(PosPortalMessageData unused)
        {
            this.LogMessage(MsrLib.Logging.MsrLogLevel.Verbose, "RAISE EVENT: Authorize");
        }

        /// <summary>
        /// Response to the Cancel button.
        /// </summary>
        private void HandleCancel(PosPortalMessageData unused)
        {
            this.LogMessage(MsrLib.Logging.MsrLogLevel.Verbose, "RAISE EVENT: OperationFailed: UserCancel");
        }
        
        private void HandleIdle(PosPortalMessageData unused)
        {
            this.LogMessage(MsrLib.Logging.MsrLogLevel.Verbose, "RAISE EVENT: DeviceIdle");            
        }

        private static bool IsChipCard(PosPortalMessageData ppmd)
        {
            string svcCode = ppmd.Items[Var_serviceCode];
            if (String.IsNullOrEmpty(svcCode))
                return false;

            char cb = svcCode[0];
            // A service code beginning with 2 or 6 marks a chip card.
            return cb == '2' || cb == '6';
        }

        private void HandleTransSwipe(PosPortalMessageData ppmd)
        {
            // Is this a chip card?
            if (IsChipCard(ppmd))
            {
                // A chip card swipe is accepted only while some fallback mode is active.
                if (this._fallback == FallbackMode.NoFallback)
                {
                    // If no fallback is allowed, ignore this message.
                    LogMessage(MsrLib.Logging.MsrLogLevel.Debug1, "Ignoring swiped chip card during non-fallback");
                    return;
                }
                else
                {
                    LogMessage(MsrLib.Logging.MsrLogLevel.Debug1, "Fallback swipe for chip card");
                }
            }
            else
            {
                LogMessage(MsrLib.Logging.MsrLogLevel.Debug1,
                                              "Non-chip-card swiped");
                // If it's a magstripe swipe, afterward re-disable fallback.
                this._fallback = MsrLib.FallbackMode.NoFallback;
            }

            if (_cardType == null)
            {
                _cardType = _binCardType;
            }

            LogMessage(MsrLib.Logging.MsrLogLevel.Debug1, "Need to prompt user for card type");
            GotoScreen(FpeForm_CardType);
        }

        #region fpe_from_appl

        /// <summary>
        /// Begin construction of a POS PORTAL message.
        /// </summary>
        private static PosPortalMessageBuilder Begin_v()
        {
            return PosPortalMessageBuilder.Create();
        }

        private void GotoScreen(string name)
        {
            var ppmb = PosPortalMessageBuilder.Create();
            ppmb.GotoScreen(name);
            SendMessage(ppmb.ToByteArray());
        }

        /// <summary>
        /// This is the ordinary way to start off an FPE session.
        /// </summary>
        public void Start()
        {
            LogMessage(MsrLib.Logging.MsrLogLevel.Verbose, 
                                    "FPE Starting");
            LaneClosed();
        }

        /// <summary>
        /// Display the message indicating a lane is closed.
        /// </summary>
        public void LaneClosed()
        {
            LogMessage(MsrLib.Logging.MsrLogLevel.Debug1, 
                                            "FPE Lane Closed");
            GotoScreen(FpeForm_LaneClosed);
        }

        /// <summary>
        /// The ordinary way to ready the device for a transaction.
        /// </summary>
        public void LaneOpen()
        {
            LogMessage(MsrLib.Logging.MsrLogLevel.Debug1, 
                                            "FPE Lane Open");
            GotoScreen(FpeForm_Idle);
        }

        private void SendPosPortalMessage(PosPortalMessageBuilder mb)
        {
            SendMessage(mb.ToByteArray());
        }
        #endregion

        public void StartTransaction(PaymentOptions options)
        {
            decimal amount = options.TenderAmount;
            // The amount is converted to whole cents with the fraction truncated, for example
            // 12.345 becomes 1234.
            long c = (long)(amount * 100);

            var m = Begin_v();
            m.SetVariable(FpeVar_begintrans, "1");
            // The tag numbers are decimal: 156 is 0x9C, 40706 is 0x9F02 and 40707 is 0x9F03.
            m.SetEmvTag(156, 0, n2);    // 9C 00 - Transaction Type of "Goods"
            // It will display whatever we put in here.
            m.SetEmvTag(40706, c, n12);  // 3000 9F02 0C cents.
            m.SetEmvTag(40707, 0, n12);  // 3000 9F03 0C cents.

            m.SetEmvEQTag("EQ07",     "3500");

            m.GotoScreen(FpeForm_InsertSwipeTap);
            SendPosPortalMessage(m);
        }

        private void OnCardSwiped()
        {
        }

        private void OnCardTapped()
        {
        }

        private void DisplayCardTypeForm()
        {
            object notReady = null;
            // Dereferencing null here always throws NullReferenceException, so the form code below
            // never runs.
            notReady.ToString();
            
            PosPortalMessageBuilder m = Begin_v();
            // Cancel returns to idle, Next goes to the busy screen, and Back reopens the card-type
            // screen.
            m.SetVariable(FpeVar_cancel_form, Event_idle);
            m.SetVariable(FpeVar_next_form, FpeForm_Busy);
            m.SetVariable(FpeVar_back_form, FpeForm_CardType);
            m.GotoScreen(FpeForm_CardType);
            this.SendPosPortalMessage(m);
        }

        private void OnCardTypeSelected()
        {
        }

        #endregion

    }
}
