/*
 * Dispatches numeric Ioctl codes to handlers that build terminal command strings, send them, and
 * turn the replies into return values. It also routes asynchronous terminal messages (the 09,
 * 20.x, 24, 25 and 21/27 families) into transaction, fallback and signature logic. Legacy Ioctl
 * codes log a warning and jump to their current case. Form, text and input replies are forwarded
 * only while _currentUserInputOperation is set, and the nested user-input operation clears that
 * shared field when its async work completes. A failed chip read in the fake transaction sets
 * fallback mode and a card-removal action, which Handle09Message acts on once the card is removed.
 */
using System;
using System.Text;

using MsrLib;
using MsrLib.Logging;
using MsrLib.Rba;

namespace ObviRia
{
    internal partial class RbaMsrDevice
    {
        private partial class RbaUserInputOperation : MsrDeviceOperationBase, IMsrUserInputOperation
        {
            /// <summary>
            /// Owning device, whose _currentUserInputOperation field is the slot this operation
            /// clears when it completes.
            /// </summary>
            private readonly RbaMsrDevice _owner;
            private readonly UserInputOptions _options;
            private bool _isRunning;
            private string _request;

            public RbaUserInputOperation(RbaMsrDevice owner, UserInputOptions options)
                : base(owner)
            {
                _owner = owner;
                _options = options;
            }

            /// <summary>
            /// CompareExchange clears the owner's slot only while it still points at this instance,
            /// so a newer operation that has already replaced it stays in place.
            /// </summary>
            protected override void OnAsyncOperationCompleted()
            {
                // This operation object is abandoned, and can no longer process async messages.
                System.Threading.Interlocked.CompareExchange(ref _owner._currentUserInputOperation, null, this);
            }

            public override void PostDeviceIdle()
            {
                // An idle device ends the input operation by requesting an abort with this reason.
                RequestAbortImpl("Device went idle");
            }

            [Obsolete("This method is not even supported", true)]
            public override void PostInputEvent(MsrInputEventArgs e)
            {
                // The attribute is marked as an error, so direct compile-time calls are rejected;
                // a call that reaches it through the base type throws.
                throw new System.NotSupportedException();
            }
        }

        //==============================================================================
        // MsrLib.IMsrDeviceDriver overrides

        public override bool BeginKeyExchange(bool force)
        {
            // Without a session key manager no exchange can run, and false tells the caller that
            // nothing was started.
            if (_sessionKeyManager == null)
            {
                return false;
            }

            // Unless the exchange is forced, saved keys that load successfully are reused and no
            // exchange starts.
            if (!force && _sessionKeyManager.TryLoadSavedKeys())
            {
                return false;
            }

            // Builds the key-exchange request from the merchant and terminal ids, with an event
            // that requires a response.
            PaymentState pState = new PaymentState();
            pState.MerchantId = MerchantId;
            pState.TerminalId = TerminalId;
            MsrOperationEventFields e = new MsrOperationEventFields();
            e.EventType = MsrEventType.KeyExchange;
            e.NotificationType = MsrEventNotificationType.ResponseRequired;
            if (_hostSupport != null)
            {
                // The host support hook can adjust the state and event fields before the event is
                // raised.
                _hostSupport.BeforeKeyExchange(pState, e);
            }

            // The device is set busy before the event is raised, and true reports that an exchange
            // has begun.
            SetStateBusy();
            OnOperationEvent(e);

            return true;
        }

        /// <summary>
        /// Normalises the event fields before the base class raises them: zero-length tracks become
        /// null, and authorize events without a cashback value take the stored one.
        /// </summary>
        protected override void OnOperationEvent(MsrOperationEventFields f)
        {
            // 'Empty' track data should be reported as null.
            if (f.Track1 != null && f.Track1.Length == 0)
            {
                f.Track1 = null;
            }

            if (f.Track2 != null && f.Track2.Length == 0)
            {
                f.Track2 = null;
            }

            // Grab the given cashback amount if it hasn't already been provided (e.g. by EMV processing
            // for which the RBA will provide the value for us)
            if (f.EventType == MsrEventType.Authorize && !f.CashBackAmount.HasValue)
            {
                // For example, a swiped authorize whose CashBackAmount is null takes cashback_amt,
                // while an EMV event whose amount is already set keeps it.
                f.CashBackAmount = this.cashback_amt;
            }

            base.OnOperationEvent(f);
        }

        /// <summary>
        /// Obsolete as an error; the empty body ignores legacy input events.
        /// </summary>
        [Obsolete("Use v2.0 interfaces", true)]
        protected override void OnInput(MsrInputEventFields f)
        {
        }

        //==============================================================================
        // Ioctl handlers (legacy)

        /* RbaConfigParam: config id and host mask */
        private object IoctlWriteConfig(String[] args)
        {
            // Needs the config id, the host mask and the value to write; fewer than three entries
            // throws before anything is sent.
            if (args.Length < 3)
            {
                throw new ArgumentException("3 arguments required", "args");
            }

            WriteConfigResult retValue = WriteConfigSetting(new RbaConfigParam(args[0], args[1]), args[2], 5000);

            return retValue;
        }

        /* RbaConfigParam: config id and host mask */
        private object IoctlReadConfig(String[] args)
        {
            // Needs the config id and the host mask; any extra entries are ignored.
            if (args.Length < 2)
            {
                throw new ArgumentException("2 arguments required", "args");
            }

            return GetConfigSetting(new RbaConfigParam(args[0], args[1]), 5000);
        }

        // I have no idea what "unpack" is supposed to mean
        // Any argument dictionary is seriously lame, but unfortunately I deemed that adding new Ioctl constants that accept legacy strings 
        // is a bad idea
        private object IoctlWriteFile(Object _arg)
        {
            // The argument must be an IDictionary. Optional entries whose value is null leave the
            // FileWriteOperation defaults unchanged.
            System.Collections.IDictionary arg = (System.Collections.IDictionary)_arg;
            FileWriteOperation fwo = new FileWriteOperation(this);
            bool? unpack = (bool?)arg["unpack"];
            if (unpack.HasValue) { fwo.Unpack = unpack.Value; }
            fwo.Filename = (String)arg["filename"];
            fwo.Contents = (Byte[])arg["contents"];
            int? timeout = (int?)arg["timeout"];
            if (timeout.HasValue) { fwo.Timeout = timeout.Value; }
            bool? usedisplay = (bool?)arg["usedisplay"];
            if (usedisplay.HasValue) { fwo.DisplayProgress = usedisplay.Value; }
            int? delay = (int?)arg["progressdelay"];
            if (delay.HasValue) { fwo.ProgressDelay = delay.Value; }
            String form = (String)arg["progressform"];
            // A null progress form falls back to MSG.K3Z.
            fwo.ProgressForm = form ?? "MSG.K3Z";
            IRbaFileWriteEvents events = (IRbaFileWriteEvents)arg["events"];
            fwo.Events = events;
            // A null reply raises the last recorded error through ThrowLastError instead of being
            // parsed.
            String rt = fwo.SendFile();
            if (rt == null)
            {
                ThrowLastError("SendFile");
            }

            System.Collections.IDictionary retVal = new System.Collections.Hashtable();
            // rt[3] is the status digit. For a reply such as "xx.0512", the status is 0 and the
            // size is 512, parsed from the text after index 3. Any other digit d gives status d
            // and no size entry.
            retVal["status"] = rt[3] - '0';
            if (rt[3] == '0')
            {
                int size = Int32.Parse(rt.Substring(4));
                retVal["size"] = size;
            }

            // A nonzero status sends 62.9 to abort the download before the status map is returned.
            if (rt[3] != '0')
            {
                LogMessage(MsrLogLevel.Verbose, "Sending 62.9 to abort failed download");
                SendMessage("62.9"); // Abort download
            }
            return retVal;
        }

        private object IoctlRbaBeep(Object _arg)
        {
            String arg = (String)_arg;
            // The argument string is appended to "51." unchanged, and nothing is returned.
            SendMessage("51." + arg);
            return null;
        }

        private object IoctlRbaRawCommand(Object _arg)
        {
            // Accepts a string or a byte array and returns the result of SendMessage; any other
            // type throws ArgumentException.
            if (_arg is String)
            {
                String arg = (String)_arg;
                return SendMessage(arg);
            }
            else if (_arg is Byte[])
            {
                return SendMessage((Byte[])_arg);
            }
            throw new ArgumentException("Invalid data type for argument");
        }

        private object IoctlReadVariable(object arg)
        {
            // The argument is cast directly, so a non-string argument throws InvalidCastException.
            String name = (String)arg;

            return GetVariable(name, DefaultTimeout);
        }

        private object IoctlWriteVariable(object arg)
        {
            // Expects a string array holding the name and then the value; any later entries are
            // ignored.
            String[] argvals = (String[])arg;

            return SetVariable(false, argvals[0], argvals[1]);
        }

        /// <summary>
        /// Reply filter for SendMessageWaitReply: only messages that start with "91." count as the
        /// reply.
        /// </summary>
        private static bool Is91ResponseMessage(string s)
        {
            return s.StartsWith("91.");
        }

        /// <summary>
        /// Sends the text in one or more 91 messages and returns the status character of the last
        /// reply as a one-character string.
        /// </summary>
        private object IoctlPrintMessage(string message)
        {
            string r;
            // Text that fits in one request goes in a single message with the chunk status '0'.
            if (message.Length <= P91_REQ_DATA_MAX)
            {
                r = SendMessageWaitReply("91.0" + message, DefaultTimeout, Is91ResponseMessage);
                if (r == null)
                {
                    ThrowLastError("IoctlPrintMessage_fast");
                }
            }
            else
            {
                // Longer text is split into chunks of at most P91_REQ_DATA_MAX characters, tagged
                // '1' for the first, '2' for middle chunks and '3' for the last. For example, with
                // a maximum of 10 and 25 characters, the chunks are 10, 10 and 5 characters,
                // tagged 1, 2 and 3.
                r = "91.?";
                int offset = 0;
                while (offset < message.Length)
                {
                    int chunkSize = message.Length - offset;
                    char chunkStatus;
                    if (chunkSize > P91_REQ_DATA_MAX)
                    {
                        chunkSize = P91_REQ_DATA_MAX;
                        chunkStatus = (offset == 0 ? '1' : '2');
                    }
                    else
                    {
                        chunkStatus = '3';
                    }
                    StringBuilder messageCopy = new StringBuilder(
                        "91.".Length + 1 + chunkSize);
                    messageCopy.Append("91.")
                        .Append(chunkStatus)
                        .Append(message, offset, chunkSize);
                    offset += chunkSize;
                    r = SendMessageWaitReply(messageCopy.ToString(), DefaultTimeout, Is91ResponseMessage);
                    if (r == null)
                    {
                        // A missing reply partway through sends 91.C before the error is raised.
                        SendMessage("91.C");
                        ThrowLastError("IoctlPrintMessage_loop");
                    }
                }
            }
            // Index 3 is the character right after the "91." prefix.
            return r.Substring(3, 1);
        }

        /// <summary>
        /// Raises lane-open change notifications. A null argument closes and then reopens the lane
        /// when it is open, and does nothing when it is closed.
        /// </summary>
        private object IoctlCycleOffline(object arg)
        {
            int flags;
            if (arg == null)
            {
                // full cycle
                flags = _laneOpen ? (IOCTL_OFFLINE_CYCLE_CLOSE | IOCTL_OFFLINE_CYCLE_OPEN)
                                    : 0;
            }
            else
            {
                // A non-null argument must be a boxed int flag mask. When both flags are set, the
                // close is always applied before the open.
                flags = (int)arg;
            }

            if ((flags & IOCTL_OFFLINE_CYCLE_CLOSE) != 0)
            {
                OnLaneOpenChanged(false);
            }

            if ((flags & IOCTL_OFFLINE_CYCLE_OPEN) != 0)
            {
                OnLaneOpenChanged(true);
            }

            return null;
        }

        //==============================================================================
        // MsrLib.IMsrDevice overrides
        public override object Ioctl(int code, object arg)
        {
            // Legacy codes log a warning and goto their current case, so old and new codes share
            // one handler; unrecognised codes go to the base class.
            switch (code)
            {
                // Iotclx API deprecation was generally not documented in header (RBA wised up to the versioning issue after this code got written.)
                // First method is untested w/ coverage since it was listed -> not listed in newer IOCTLs.h
                case IOCTL_RBA_READ_CONFIG_OLD:
                    LogMessage(MsrLogLevel.Warning, "Got IOCTL_RBA_READ_CONFIG_OLD, update your IOCTLs!");
                    goto case IOCTL_RBA_READ_CONFIG;
                case IOCTL_RBA_WRITE_CONFIG_OLD:
                    LogMessage(MsrLogLevel.Warning, "Got IOCTL_RBA_WRITE_CONFIG_OLD, update your IOCTLs!");
                    goto case IOCTL_RBA_WRITE_CONFIG;
                case IOCTL_RBA_WRITE_FILE_OLD:
                    LogMessage(MsrLogLevel.Warning, "Got IOCTL_RBA_WRITE_FILE_OLD, update your IOCTLs!");
                    goto case IOCTL_RBA_WRITE_FILE;
                case IOCTL_DEVICE_ACTIVATE_P2PE_OLD:
                    // The MSR API mashes P2PE activation and enabling from the Java API into one Ioctl.
                    LogMessage(MsrLogLevel.Warning, "Got IOCTL_DEVICE_ACTIVATE_P2PE_OLD, update your IOCTLs!");
                    goto case IOCTL_DEVICE_ACTIVATE_EXT_PROTECTION;

                case IOCTL_RBA_READ_VARIABLE:
                    return IoctlReadVariable(arg);

                case IOCTL_RBA_WRITE_VARIABLE:
                    return IoctlWriteVariable(arg);

                case IOCTL_RBA_BEEP:
                    return IoctlRbaBeep(arg);

                case IOCTL_RBA_RAW_COMMAND:
                    return IoctlRbaRawCommand(arg);

                case IOCTL_RBA_READ_CONFIG:
                    return IoctlReadConfig((String[])arg);

                case IOCTL_RBA_WRITE_CONFIG:
                    return IoctlWriteConfig((String[])arg);

                case IOCTL_RBA_WRITE_FILE:
                    return IoctlWriteFile(arg);

                case IOCTL_DEVICE_ACTIVATE_EXT_PROTECTION:
                    return IoctlActivateP2pe(arg);

                case IOCTL_RBA_GOTO_ADVERTISING:

                    // A boxed int argument is passed on as the parameter; anything else uses the
                    // parameterless overload.
                    if (arg is int)
                    {
                        return EnterAdvertisingMode((int)arg);
                    }
                    return EnterAdvertisingMode();

                case IOCTL_RBA_RESTORE_STATE:
                    // Restore, save and clear all go through Send34Message, with the letters R, S
                    // and C.
                    return Send34Message("R");

                case IOCTL_RBA_SAVE_STATE:
                    return Send34Message("S");

                case IOCTL_RBA_CLEAR_STATE:
                    return Send34Message("C");

                case IOCTL_RBA_PING_DEVICE:
                    return PingDevice();

                case IOCTL_RBA_DELETE_FILE:
                    return IoctlDeleteFile(arg);

                case IOCTL_RBA_FIND_FILE:
                    return IoctlFindFile(arg);

                case IOCTL_RBA_PRINT_MESSAGE:
                    return IoctlPrintMessage((string)arg);

                case IOCTL_RBA_GET_CARD_INSERTED:
                    return QueryChipCardInserted();

                case IOCTL_RBA_CYCLE_OFFLINE:
                    return IoctlCycleOffline(arg);

                default:
                    return base.Ioctl(code, arg);
            }
        }

        private bool PingDevice()
        {
            // True when a reply starting with "11." arrives within the 5000 timeout; the filter
            // ignores other traffic.
            string r = SendMessageWaitReply("11.", 5000, Is11xResponse);
            
            return r != null;
        }

        private static bool Is11xResponse(string s)
        {
            return s.StartsWith("11.");
        }

        private static bool Is83xResponse(string s)
        {
            return s.StartsWith("83.");
        }

        private object IoctlActivateP2pe(object arg)
        {
            // For ActivateP2pe doesn't really have anywhere near a reasonable API design, on either side of this code (legacy or RBA)
            // legacy only supports "default" keyset, so buidling our own string is disingenious.  Currently only '2BD4' keyset is supported.

            string keyId = arg as string;
            // A null or non-string argument selects keyset 2BD4.
            if (keyId == null)
            {
                keyId = "2BD4";
            }

            string responseStr = SendMessageWaitReply("83." + keyId, DefaultTimeout, Is83xResponse);

            // Only an exact 83.0 reply marks encryption as enabled. The raw reply, which may be
            // null, is returned either way.
            if ("83.0".Equals(responseStr))
            {
                _didEnableEncryption = true;
            }

            return responseStr;
        }

        //==============================================================================
        // Async callbacks

        private void CancelTransactionSignature(Object unused)
        {
            // Cancels the signature on the terminal, then runs transaction-end handling only if an
            // operation is still current.
            SoftReset(SoftResetType.CancelSignature);
            if (CurrentOperation != null)
            {
                DeviceTransactionEnded();
            }
        }

        #region MsrDevicePaymentOperation


        protected override MsrDevicePaymentOperation CreatePaymentOperation(PaymentOptions mpp)
        {
            // Payment operations are created as the RBA-specific subclass, bound to this device.
            return new RbaMsrDevicePaymentOperation(mpp, this);
        }


        #endregion

        // Exposing IMsrDeviceDriver methods through IRbaDevice:v2

        public override void Reboot()
        {
            // A failed send of 97. raises the last recorded error instead of returning.
            if (!SendMessage("97."))
            {
                ThrowLastError("SendMessage");
            }
        }

        public override void Poke()
        {
            // Requests unit data to touch the device, and discards the result.
            GetUnitData();
        }

        /// <summary>
        /// The object overloads let these handlers be queued as callbacks that take an object; each
        /// one casts the argument to string.
        /// </summary>
        private void Handle24Response(object arg)
        {
            Handle24Response((string)arg);
        }

        private void Handle24Response(string message)
        {
            // Form replies are dropped when no user-input operation is active, and the text and
            // input handlers below follow the same rule.
            if (_currentUserInputOperation != null)
            {
                _currentUserInputOperation.ProcessFormResponse(message);
            }
        }

        private void Handle25Response(object arg)
        {
            Handle25Response((string)arg);
        }

        private void Handle25Response(string message)
        {
            if (_currentUserInputOperation != null)
            {
                _currentUserInputOperation.ProcessTcResponse(message);
            }
        }

        private void Handle21or27Response(object arg)
        {
            Handle21or27Response((string)arg);
        }

        private void Handle21or27Response(string message)
        {
            if (_currentUserInputOperation != null)
            {
                _currentUserInputOperation.ProcessInputResponse(message);
            }
        }

        /// <summary>
        /// Begins a "fake" transaction to retrieve the card number for fallback transactions
        /// </summary>
        private void StartFakeTransaction(bool newTrans)
        {
            // A new fake transaction allows two retries after the first failed read; a restart
            // keeps the current count.
            if (newTrans)
            {
                _fakeTransDeathCounter = 2;
            }

            string transMode;
            // EMV with no fallback picks 311 or 312, and any other case picks 3 or 166. The first
            // value of each pair is used when contactless mode is to be restored.
            if (_emvEnabled && _msrFallback == FallbackMode.NoFallback)
            {
                transMode = _restoreClessMode ? "311" : "312";
            }
            else
            {
                transMode = _restoreClessMode ? "3" : "166";
            }

            // Use 0x87.3 or 0x87.166 instead of 0x97 to avoid resetting CTLS transaction time
            SendMessage("87." + transMode);
        }

        /// <summary>
        /// Reads the PAN and service code and settles the card type from the BIN map and the forced
        /// type. False means the read was aborted or banned, and the caller must stop.
        /// </summary>
        private bool HandleFakeTransBinCheck(MsrOperationEventFields flds)
        {
            String cardNum = GetVariable(RbaVar_23xCardNumber, DefaultTimeout);
            if (cardNum == null)
            {
                AbortRead("Cannot read PAN", MsrOperationResult.DriverError);
                return false;
            }
            String serviceCode = GetVariable(RbaVar_23xServiceCode, DefaultTimeout);
            if (serviceCode == null)
            {
                AbortRead("Cannot read service code", MsrOperationResult.DriverError);
                return false;
            }
            char ct;
            bool valid_bin;
            // For a 16-digit PAN the BIN is its first six digits. PANs shorter than six digits
            // skip the lookup, count as not in the BIN map, and take the forced type.
            if (cardNum.Length >= 6)
            {
                string bin = cardNum.Substring(0, 6);
                string scode = serviceCode;
                // The lookup is told to assume a card type when fallback is active or the entry
                // was contactless.
                bool assume = _msrFallback != FallbackMode.NoFallback ||
                            flds.EntryMode == EntryMode.Rfid;
                char binCardType = _binMap.GetCardType(bin, scode, _forceCardType, assume, out valid_bin);
                // A forced type of '9' means do not force, and a '-' result on a swipe wins over
                // any forced type.
                if (_forceCardType == '9' || (binCardType == '-' && flds.EntryMode == EntryMode.Swiped))
                {
                    // Trust the BIN database if the force setting is '9' (do not force)
                    // or if the BIN database says to fail regardless of force.
                    ct = binCardType;
                }
                else
                {
                    ct = _forceCardType;
                }
            }
            else
            {
                valid_bin = false;
                ct = _forceCardType;
            }

            // Returns false so the caller raises no authorize event for this read.
            if (ct == '-' && flds.EntryMode == EntryMode.Swiped)
            {
                // Abort magstripe card type
                // This isn't documented anymore, but is a final ban on a specific card type.
                SendMessage("87.100");
                return false;
            }

            // A fallback swipe whose BIN is not found clears fallback mode but still proceeds to
            // authorize.
            if (!valid_bin && _msrFallback != FallbackMode.NoFallback)
            {
                // If BIN not in database, it's not a chip card
                LogMessage(MsrLogLevel.Warning, "Fallback swipe indicates non-chip card; clearing fallback indicator");
                SetFallbackMode(FallbackMode.NoFallback);
            }

            return true;
        }

        private RbaMsrDevice.FakeTransCardReadErrorClass ClassifyFakeTransCardReadError(string raw_message)
        {
            // The error code is the character at index 4, and replies of four characters or fewer
            // count as a bad swipe. For example, 'S' gives BadChip, while '?' asks the device
            // whether a chip is inserted.
            if (raw_message.Length <= 4)
            {
                return FakeTransCardReadErrorClass.BadSwipe;
            }

            char code = raw_message[4];
            if (code == 'S')
            {
                return FakeTransCardReadErrorClass.BadChip;
            }
            else if (code == '?')
            {
                // In older version, there is no distinction between
                // invalid chip or invalid contactless

                if (QueryChipCardInserted())
                {
                    return FakeTransCardReadErrorClass.BadChip;
                }

                return FakeTransCardReadErrorClass.BadContactless;
            }
            else
            {
                return FakeTransCardReadErrorClass.BadSwipe;
            }
        }


        private void HandleFakeTransCardRead(MsrOperationEventFields flds, string raw_message)
        {
            // Failed reads are classified. A bad chip shows a prompt, sets technical fallback, and
            // defers the start of fallback until the card is removed.
            if (flds.Result != MsrOperationResult.Success)
            {
                switch (ClassifyFakeTransCardReadError(raw_message))
                {
                    case FakeTransCardReadErrorClass.BadChip:
                        SendMessage("24.MSG.K3Z\x1CTPROMPTLINE1,101");
                        SetFallbackMode(FallbackMode.Technical);
                        _cardRemovalAction = CardRemovalAction.StartFallback;
                        break;
                    case FakeTransCardReadErrorClass.BadContactless:
                    case FakeTransCardReadErrorClass.BadSwipe:
                        // Don't care about contactless -> contactless failures.
                        // Bad Swipe errors we can't do much about.
                        // Also, not aborting on bad contactless vs bad swipe seems to produce less byzantine behavior.
                        if (--_fakeTransDeathCounter >= 0)
                        {
                            StartFakeTransaction(false);
                        }
                        else
                        {
                            LogMessage(MsrLogLevel.Warning, "Too many failed read attempts, killing transaction");
                            OnOperationEvent(flds);
                            ExitTransactionState();
                        }
                        break;
                }
                return;
            }

            // A successful chip read is rerouted as if a 09 message with code 'I' at index 9 had
            // arrived, which sets the card as inserted, makes removal end the transaction and
            // clears fallback.
            if (flds.EntryMode == EntryMode.ICC)
            {
                // .20200I restart LOGIC
                Handle09Message("09.020200I");
                SendMessage(""); // flush
                return;
            }

            // Aborted or banned reads stop here without an authorize event.
            if (!HandleFakeTransBinCheck(flds))
            {
                return;
            }

            // Turns the read into an authorize event carrying the tender amount, lets
            // pre-authorize processing adjust it and raises it. MSG.K3Z is then shown with
            // PROMPTLINE1 set from UNIT_DATA_BATTERY_LEVEL.
            flds.EventType = MsrEventType.Authorize;
            flds.Result = MsrOperationResult.Unspecified;
            flds.CardType = "credit"; // should be 'unspecified' (according to docs) but it's not supported
            flds.OperationComplete = false;
            flds.TransactionAmount = _paymentOptions.TenderAmount; // Dirty Hack! (read the docs!)
            ProcessBeforeAuthorize(flds);
            OnOperationEvent(flds);

            DisplayForm("MSG.K3Z", new FormTextOverride("PROMPTLINE1", UNIT_DATA_BATTERY_LEVEL));
        }

        /// <summary>
        /// Callback wrapper that logs exceptions instead of letting them escape, including the one
        /// thrown for a message shorter than ten characters.
        /// </summary>
        private void Handle09Message(object message)
        {
            try
            {
                Handle09Message((string)message);
            }
            catch (Exception e)
            {
                log.LogMessage(MsrLogLevel.Critical, "Internal error in Handle09Message() request: {0}", e);
            }
        }

        private void Handle09Message(string message)
        {
            char code = message[9]; // 10th character ('09.0320' vs '09.CHIP90')
            switch (code)
            {
                case 'C':
                    TemporarilyDisableContactless();
                    break;
                case 'I':
                case 'P':
                    string log_msg = "Chip card inserted";
                    if (code == 'P') { log_msg += " (damaged/invalid card)"; }
                    log.LogMessage(MsrLogLevel.Verbose, log_msg);

                    // 09.CHIP if this message indicates the ICC has been inserted because
                    //  ->Qualified during payment? (EMV Application selection phase)
                    //  ->Contact status iterating/internal eval?
                    // And because I don't get accurate ICC events if I don't piggy back off the CHIPxx flags
                    // I by default will ignore PICC insertions and run chip card insertion queries to filter out contactless events.
                    // This is hopefully not a problem since it does  not look like the 90 is proactively stalling the MSR device anymore.
                    if (code == 'I')
                    {
                        _cardInserted = true;
                    }
                    else
                    {
                        // For P the device is queried, and if no chip is actually present the
                        // message is handled as C.
                        _cardInserted = QueryChipCardInserted();
                        if (!_cardInserted) { goto case 'C'; } // scc302 dropped CHIP90.C (invalid pen response) which would clobber transaction.
                    }
                    // After an insertion, removing the card will end the transaction, and any
                    // fallback mode is cleared.
                    _cardRemovalAction = CardRemovalAction.EndTransaction;
                    SetFallbackMode(FallbackMode.NoFallback);
                    break;

                case 'R':
                    log.LogMessage(MsrLogLevel.Verbose, "Chip card removed action=" + _cardRemovalAction);
                    _cardInserted = false;
                    // EMV: if card removed prematurely (MSR lost communications),
                    // the transaction is aborted.
                    switch (_cardRemovalAction)
                    {
                        case CardRemovalAction.EndTransaction:
                            ExitTransactionState();
                            break;
                        case CardRemovalAction.StartFallback:
                            // Skipped when the hard-reset action is already set to start fallback.
                            if (_hardResetAction == HardResetAction.StartFallback) { break; } // Already started
                            StartFallbackProcessing();
                            break;
                        case CardRemovalAction.RestartTransaction:
                            RestartCurrentTransaction();
                            break;
                        default:
                            break;
                    }
                    break;
            }
        }

        //==============================================================================
        // Signature capture

        public override IMsrSigCapOperation OpenSigCapOperation(SigCapOptions scrd)
        {
            // We should actually show the selected signature capture form, but doing
            // that is useless without TransArmor since the text on the form can't be changed.

            var result = new RbaSigCapOperation(this, scrd);
            // The new sigcap operation becomes the current operation, so 20.x replies reach it.
            this.SetCurrentOperation(result);
            return result;
        }

        private MsrOperationEventFields GetSigCapEventData(IMsrOperation currentOperation, string message)
        {
            // The status is the character at index 3; replies shorter than four characters give
            // '?', which falls to the unknown-error branch.
            char status = message.Length >= 4 ? message[3] : '?';
            MsrOperationEventFields fields = new MsrOperationEventFields();

            switch (status)
            {
                case '0':
                    fields.Key = MsrDeviceKeys.Enter;
                    fields.Result = MsrOperationResult.Success;
                    break;
                case '1':
                    fields.Key = MsrDeviceKeys.Cancel;
                    fields.Result = MsrOperationResult.UserCancel;
                    break;
                case '6':
                    fields.Result = MsrOperationResult.BadRequest;
                    fields.ErrorMessage = status + " Invalid Prompt";
                    fields.OperationComplete = true;
                    break;
                case '2':
                case '4':
                case '5':
                default:
                    LogMessage(MsrLogLevel.Warning, "20.x response has unexpected response code " + status);
                    fields.Result = MsrOperationResult.UnknownError;
                    fields.ErrorMessage = status + " status code";
                    fields.OperationComplete = true;
                    break;
            }

            bool sigcap_bad = false;
            if (status == '0')
            {
                // On success the signature is read as SigBlockCount blocks, one variable each, and
                // joined. Zero blocks or any empty block flags the data as bad but still returns
                // it. A parse failure throws, and HandleSigCapResponse turns that into a
                // driver-error event.
                String var = GetVariable(RbaMsrDevice.RbaVar_SigBlockCount, 5000);

                Int32 var_int = Int32.Parse(var, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture);

                if (var_int == 0)
                {
                    sigcap_bad = true;
                    // 'success' status but no data
                }

                // Preallocates 200 characters per block.
                StringBuilder sb = new StringBuilder(200 * var_int);
                for (int i = 0; i < var_int; i++)
                {
                    String part = GetVariable(RbaVar_SigBlock(i), 5000);
                    if (part.Length == 0)
                    {
                        sigcap_bad = true;
                        // Empty data (probably broken).
                    }
                    sb.Append(part);
                }
                string raw_bytes = sb.ToString();
                ISigCapData sigCapData = RbaSigCapData.Create(raw_bytes, sigcap_bad);
                fields.SigCapData = sigCapData;

                fields.EventType = MsrEventType.SignatureData;
                fields.NotificationType = MsrEventNotificationType.Informational;
                // hard reset is done after caller has gotten sigcap data
            }
            else
            {
                fields.EventType = MsrEventType.OperationFailed;
                fields.NotificationType = MsrEventNotificationType.OneWay;
            }

            return fields;
        }

        /// <summary>
        /// The hard reset stays deferred for the whole handler and is re-enabled in finally on
        /// every path, including the early returns.
        /// </summary>
        private void HandleSigCapResponse(object _message)
        {
            string message = (string)_message;
            try
            {
                DeferHardReset();
                log.LogMessage(MsrLogLevel.Verbose, "Got Signature RESPONSE (20.x)");
                IMsrOperation currentOperation = this.CurrentOperation;
                if (currentOperation == null)
                {
                    log.LogMessage(MsrLogLevel.Critical, "Unexpected 20.x message (no active operation!)");
                    return;
                }
                // Completion is judged by operation type: a standalone sigcap ends here, while a
                // payment continues afterwards.
                bool operationComplete = currentOperation.OperationType == MsrOperationType.SigCap;

                MsrOperationEventFields fields;
                try
                {
                    fields = GetSigCapEventData(currentOperation, message);
                }
                catch (Exception e)
                {
                    log.LogMessage(MsrLogLevel.Error, "GetSigCapEventData() failed: {0}", e);
                    fields = new MsrOperationEventFields();
                    fields.EventType = MsrEventType.OperationFailed;
                    fields.Result = MsrOperationResult.DriverError;
                    fields.NotificationType = MsrEventNotificationType.OneWay;
                    fields.ErrorMessage = "RBA driver error";
                }

                // During a payment only successful signature data is posted, and failures are just
                // logged.
                if (operationComplete || fields.EventType == MsrEventType.SignatureData)
                {
                    CurrentOperation.PostAsyncEvent(fields);
                }
                else
                {
                    log.LogMessage(MsrLogLevel.Warning, "An error occured while processing sigcap data during payment operation");
                }

                if (operationComplete)
                {
                    // With SaveStateOn20x set, the device reports idle right away after a
                    // standalone sigcap.
                    if (this.rbacfg_SaveStateOn20x)
                    {
                        log.LogMessage(MsrLogLevel.Debug3, "SaveStateOn20x is set, immediately reporting idle");
                        SetStateIdle();
                    }
                }
                else if (_paymentState.QuickChipProcessing)
                {
                    // Quick chip processing expects you to poll for the authorize operation; in addition to expecting the (unreset!) device to begin ASAP.
                    SoftReset(SoftResetType.Hard);
                    DeviceTransactionEnded();
                }
                else if (DeviceTransactionEnded())
                {
                    return; // Transaction over, 20.x return value does not indicate a UI state.
                }
            }
            catch (Exception e)
            {
                log.LogMessage(MsrLogLevel.Critical, "Internal error in HandleSigCapResponse() request: {0}", e);
                // On an internal error a sigcap operation receives a driver-error event, and any
                // other operation is aborted.
                if (this.CurrentOperation is RbaSigCapOperation)
                {
                    MsrOperationEventFields fields = new MsrOperationEventFields();
                    fields.Result = MsrOperationResult.DriverError;
                    CurrentOperation.PostAsyncEvent(fields);
                }
                else
                {
                    AbortRead("Internal error");
                }
            }
            finally
            {
                EndDeferHardReset();
            }
        }

        /// <summary>
        /// Reset transaction logic back to an idle state.
        /// </summary>
        /// <returns>
        /// true if response states already reset logic to idle, false if we still need to reset the device.
        /// </returns>
        private bool DeviceTransactionEnded()
        {
            // Temporary changes are undone before choosing how to reach idle.
            UndoTemporaryChanges();
            // GotoAdvertising reports idle, and WaitForReset moves to idle without a full reset.
            // Reset and unrecognised values return false, so the device still needs a reset.
            switch (this.rbacfg_PostTransactionBehavior)
            {
                case PostTransactionBehavior.GotoAdvertising:
                    log.LogMessage(MsrLogLevel.Debug3, "PostTransactionBehavior is {0}, immediately reporting idle",
                       this.rbacfg_PostTransactionBehavior);
                    SetStateIdle();
                    return true;
                case PostTransactionBehavior.WaitForReset:
                    log.LogMessage(MsrLogLevel.Debug3, "PostTransactionBehavior is {0}, immediately going to idle state",
                       this.rbacfg_PostTransactionBehavior);
                    GotoIdleState(false); // eject chip and similar may not have been a full device reset
                    return true;
                case PostTransactionBehavior.Reset:
                    return false; // Reset the device to transition to the idle state (see HandleSigCapResponse())
                default:
                    log.LogMessage(MsrLogLevel.Critical, "PostTransactionBehavior is {0}, don't know how to handle that!",
                        this.rbacfg_PostTransactionBehavior);
                    return false;
            }
        }
    }
}
