/*
 * Drives a payment terminal over a stream by exchanging text messages that begin with a two-digit
 * code and a dot, such as "63." or "80.", and matching each reply by the same prefix. Outgoing
 * text is encoded with RbaEncoding and written through the shared simobj; blocking requests go
 * through SendMessageWaitReply, which keeps the first reply that passes a prefix test and returns
 * null when none arrives. Incoming bytes are decoded, offered to an optional message filter, and
 * then posted to the event queue, but only after initialization. Per-transaction fields are reset
 * together by ClearTransactionData, and ProcessBeforeAuthorize uses the Interac session key
 * manager and host support to attach a MAC before authorization. Config lookups such as cards.dat
 * entries and unit data are fetched once and cached.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using MsrLib;
using OperaServiceLibrary.SyroLix;
using MsrLib.Rba;

namespace ObviRia
{
    partial class RbaMsrDevice : MsrDeviceDriverBase, IRbaDevice
    {
        /// <summary>
        /// Lengths, in characters, of the MAC session key string; CalculateMac chooses
        /// single-length or double-length mode by comparing against the double length.
        /// </summary>
        const int KEY_LENGTH_SINGLE = 16;
        const int KEY_LENGTH_DOUBLE = 32;

        /// <summary>
        /// Character position inside a cards.dat entry, as returned by GetCardsCatConfig, that
        /// holds the signature-capture option.
        /// </summary>
        const int CARDS_DAT_SIGCAP_OPTION_IDX = 25;
        const char CARDS_DAT_SIGCAP_OPTION_SIGN_AFTER_AUTH  = '1';

        public const int IOCTL_RBA_READ_CONFIG_OLD      = -0x7FFEBFFC;
        public const int IOCTL_RBA_WRITE_CONFIG_OLD     = -0x7FFE7FFC;
        public const int IOCTL_RBA_WRITE_FILE_OLD       = -0x7FFE7FF8;

        public const int IOCTL_RBA_READ_CONFIG = unchecked((int)0x00410005);
        public const int IOCTL_RBA_WRITE_CONFIG = unchecked((int)0x00410006);
        public const int IOCTL_RBA_WRITE_FILE   = unchecked((int)0x0041000A);
        public const int IOCTL_RBA_GOTO_ADVERTISING = unchecked((int)0x0041001A);
        public const int IOCTL_RBA_SAVE_STATE   = unchecked((int)0x0041001E);
        public const int IOCTL_RBA_RESTORE_STATE = unchecked((int)0x00410022);
        public const int IOCTL_RBA_CLEAR_STATE   = unchecked((int)0x00410026);
        public const int IOCTL_RBA_BEEP         = unchecked((int)0x00410028);
        public const int IOCTL_RBA_RAW_COMMAND  = unchecked((int)0x0041002E);

        public const int IOCTL_RBA_READ_VARIABLE = unchecked((int)0x00410031);
        public const int IOCTL_RBA_WRITE_VARIABLE  = unchecked((int)0x00410032);
        public const int IOCTL_RBA_FIND_FILE = unchecked((int)0x00410035);
        public const int IOCTL_RBA_DELETE_FILE = unchecked((int)0x0041003A);

        public const int IOCTL_RBA_PRINT_MESSAGE = unchecked((int)0x0041003E);
        public const int IOCTL_RBA_GET_CARD_INSERTED = unchecked((int)0x00410041);

        public const int IOCTL_RBA_CYCLE_OFFLINE = unchecked((int)0x00410046);
        public const int IOCTL_RBA_PING_DEVICE = unchecked((int)0x00410048);

        /// <summary>
        /// Reply timeouts in milliseconds: 15 seconds for ordinary requests and 60 seconds for the
        /// initial exchange.
        /// </summary>
        const int DefaultTimeout = 15*1000;
        const int InitialTimeout = 60 * 1000;

        const string RbaVar_CashBackAmount = "000305";

        const string RbaVar_DebitAccountSelection = "000416";

        /// <summary>
        /// The approved amount has no variable id of its own and reuses user variable 25.
        /// </summary>
        static string RbaVar_ApprovedAmount
        {
            get { return RbaVar_UserVariable25; }
        }

        const bool var_00130014 = true;

        /// <summary>
        /// Delegates are created once in the constructor, so each handler is queued as the same
        /// instance every time.
        /// </summary>
        readonly WaitCallback HardResetCallback;
        readonly WaitCallback Handler_19x;
        readonly WaitCallback Handler_86x;
        readonly WaitCallback AuthorizeCallback;
        readonly WaitCallback ChipMessageCallback;
        readonly WaitCallback CardReadResponseCallback;
        readonly WaitCallback SigCapResponseCallback;
        readonly WaitCallback FormResponseCallback;
        readonly WaitCallback TcResponseCallback;
        readonly WaitCallback DataEntryResponseCallback;

        private ManualResetEvent _timerKillSignal = new ManualResetEvent(false);
        /// <summary>
        /// Starts true so the first RestoreClessMode call writes the saved contactless mode back; a
        /// successful restore clears it.
        /// </summary>
        private bool _restoreClessMode = true;
        private List<string> _restorePrompts = new List<string>();


        /// <summary>
        /// Builds the variable id for one signature block, for example 0 gives "000700" and 9 gives
        /// "000709"; any index outside 0..9 throws, so the id is always six characters.
        /// </summary>
        static string RbaVar_SigBlock(int blockIndex)
        {
            if (blockIndex < 0 || blockIndex > 9)
            {
                throw new ArgumentOutOfRangeException("blockIndex", blockIndex, "blockIndex must be between 0 and 9");
            }
            return "00070" + blockIndex.ToString("0");
        }

        /// <summary>
        /// Accepts either a bare filename string or an argument array whose first element is the
        /// filename; every other argument type reaches the array cast.
        /// </summary>
        private string IoctlDeleteFile(object arg)
        {
            if (arg is string) return IoctlDeleteFile((string)arg);
            return IoctlDeleteFile((object[])arg);
        }

        private string IoctlDeleteFile(object[] args)
        {
            return IoctlDeleteFile((string) args[0]);
        }
        
        /// <summary>
        /// Sends "64.&lt;filename&gt;" and returns the reply with its three-character "64." prefix
        /// removed, or null when no 64 reply arrives within DefaultTimeout.
        /// </summary>
        private string IoctlDeleteFile(string filename)
        {
            string result = SendMessageWaitReply("64." + filename, DefaultTimeout, Is64Response);
            if (result == null) return null;
            return result.Substring(3);
        }

        static bool Is64Response(string msg)
        {
            return msg.StartsWith("64.");
        }

        static bool Is63Response(string msg)
        {
            return msg.StartsWith("63.");
        }

        /// <summary>
        /// Dispatches on the argument shape: a FindFileRequest returns a FindFileResult, while a
        /// string or object array goes through the array overload and returns an object array; any
        /// other type throws.
        /// </summary>
        private object IoctlFindFile(object arg)
        {
            var req_arg = arg as FindFileRequest;
            if (req_arg != null) return IoctlFindFile(req_arg);

            if (arg is string) return IoctlFindFile(new object[]{arg});
            
            object[] argobjects = arg as object[];
            if (argobjects != null) return IoctlFindFile(argobjects);

            throw new InvalidOperationException("Unsupported argument type for IoctlFindFile");
        }

        /// <summary>
        /// args[0] is the filename and the optional args[1] is the hash algorithm name; the result
        /// is packed as { Result, FileSize, HashValue } in that order, or null when the terminal
        /// did not answer.
        /// </summary>
        private object[] IoctlFindFile(object[] args)
        {
            var request = new FindFileRequest();
            request.Filename = (string) args[0];
            if (args.Length >= 2)
            {
                request.HashAlgorithm = (string) args[1];
            }

            FindFileResult result = IoctlFindFile(request);
            if (result == null) return null;

            return new object[]
                {
                    result.Result, result.FileSize, result.HashValue
                };
        }

        /// <summary>
        /// Builds "63.&lt;filename&gt;" and, when a hash algorithm is given, appends FS and a code:
        /// a value starting with '*' sends everything after the '*' verbatim, "CRC32" or "crc32"
        /// sends '1', and anything else throws before any message is sent.
        /// </summary>
        private FindFileResult IoctlFindFile(FindFileRequest request)
        {
            string filename = request.Filename;
            if (filename == null)
            {
                throw new InvalidOperationException("Missing 'filename' key");
            }

            // Capacity covers the prefix and filename; the StringBuilder grows by itself if the
            // hash code is appended.
            var sb = new StringBuilder("63.", 3 + filename.Length);
            sb.Append(filename);

            string hashAlg = request.HashAlgorithm;
            if (hashAlg != null)
            {
                sb.Append(FS);
                if (hashAlg.Length > 0 && hashAlg[0] == '*')
                {
                    sb.Append(hashAlg, 1, hashAlg.Length - 1);
                }
                else switch (hashAlg)
                {
                    case "CRC32":
                    case "crc32":
                        sb.Append('1');
                        break;
                    default:
                        throw new InvalidOperationException("Invalid HashAlgorithm value");
                }
            }

            string message = sb.ToString();

            string result = SendMessageWaitReply(message, DefaultTimeout, Is63Response);
            if (result == null) return null;

            // The reply body after "63." is split on FS: the first field is a one-character result
            // code followed by an optional file size, and the second, when present, is the hash.
            string[] reply = result.Substring(3).Split(FS_array);

            var findResult = new FindFileResult();
            // Example: a body of "01234" followed by FS and "abc" gives Result '0', FileSize 1234
            // and HashValue "00000abc".
            findResult.Result = reply[0][0];
            if (reply[0].Length > 1)
            {
                findResult.FileSize = long.Parse(reply[0].Substring(1));
            }

            // Pad the content hash until it's 8 characters.
            if (reply.Length >= 2)
            {
                string hash = reply[1];
                if (hash.Length < 8)
                {
                    hash = hash.PadLeft(8, '0');
                }
                findResult.HashValue = hash;
            }

            return findResult;
        }

        /// <summary>
        /// At most one user input operation may exist at a time; with no current operation input is
        /// allowed, and during a payment it is allowed only while waiting for authorization or
        /// while handling a card read event.
        /// </summary>
        private bool CanRunInputOperation()
        {
            if (_currentUserInputOperation != null) return false;
            if (CurrentOperation == null) return true;

            if (CurrentOperation is IMsrPaymentOperation)
            {
                if (_waitingForAuthorization || _handlingCardReadEvent) return true;
            }
            
            return false;
        }

        public override IMsrUserInputOperation OpenUserInputOperation(UserInputOptions options)
        {
            if (!CanRunInputOperation()) throw new MsrDeviceBusyException();

            // Initialize runs before the operation is stored, so if it throws the slot stays empty
            // and a later open is not refused as busy.
            var op = new RbaUserInputOperation(this, options);
            op.Initialize();

            _currentUserInputOperation = op;
            return _currentUserInputOperation;
        }

        static bool Is03xResponse(string s)
        {
            return s.StartsWith("03.");
        }
        
        static bool Is80xResponse(string s)
        {
            return s.StartsWith("80.");
        }

        private RbaUserInputOperation _currentUserInputOperation;

        private string _macSessionKey;

        /// <summary>
        /// The key is only stored, uppercased; it is sent to the terminal inside each 80 request
        /// built by CalculateMac.
        /// </summary>
        private void LoadMacKey(string macKey)
        {
            _macSessionKey = macKey.ToUpperInvariant();
        }

        /// <summary>
        /// Sends "03.&lt;key&gt;" and treats a reply whose fourth character (index 3) is '0' as
        /// success; a short reply or any other status returns false, with the raw reply left in
        /// result for the error text.
        /// </summary>
        private bool TryLoadPinKey(string pinKey, out string result)
        {
            string message = "03." + pinKey.ToUpperInvariant();

            result = SendMessageWaitReply(message, DefaultTimeout, Is03xResponse);
            // A missing reply is reported through ThrowLastError instead of a false return.
            if (result == null) ThrowLastError("LoadPinKey");
            if (result.Length < 4 || result[3] != '0')
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        private void LoadPinKey(string pinKey)
        {
            string errinfo;
            bool success = TryLoadPinKey(pinKey, out errinfo);
            if (!success) {
                // Workaround - LoadPinKey sometimes fails on the first attempt
                // but succeeds on a second normal attempt.
                TryLoadPinKey("0000000000000000", out errinfo);
                success = TryLoadPinKey(pinKey, out errinfo);
            }
            if (!success) {
                throw new MsrFailureException("PIN load failed:" + errinfo);
            }
        }

        /// <summary>
        /// Splits data at pairs of ESC bytes: every stretch outside a pair is appended as Base64,
        /// and the text between the two ESC bytes is appended as-is, without the ESC bytes. For
        /// example, ESC + "!abc!" + ESC yields the literal "!abc!".
        /// </summary>
        static void FormatMacDataForRba(byte[] data, StringBuilder sb)
        {
            int pos = 0;
            int escStart;
            while (pos < data.Length && (escStart = SecretString.IndexOf(data, '\u001B', pos)) >= 0)
            {
                if (escStart > pos)
                {
                    sb.Append(Convert.ToBase64String(data, pos, escStart - pos));
                }
                escStart++;
                int escEnd = SecretString.IndexOf(data, '\u001B', escStart);
                string token = RbaEncoding.GetString(data, escStart, escEnd - escStart);
                sb.Append(token);
                pos = escEnd + 1;
            }
            if (pos < data.Length)
            {
                sb.Append(Convert.ToBase64String(data, pos, data.Length - pos));
            }
        }

        /// <summary>
        /// Builds "80.1" + mode + key, where the mode is '1' for a single-length key and '2' for a
        /// double-length key; a double-length key is followed by eight '0' characters. That is 21
        /// or 45 characters before the data, which the capacity reserves.
        /// </summary>
        private string CalculateMac(byte[] data)
        {
            bool doubleLength = _macSessionKey.Length == KEY_LENGTH_DOUBLE;
            int capacity = doubleLength ? 45 + data.Length : 21 + data.Length;

            var sb = new StringBuilder(capacity);
            sb.Append("80.1").Append(doubleLength ? '2' : '1').Append(_macSessionKey);
            if (doubleLength)
            {
                sb.Append('0', 8);
            }
            FormatMacDataForRba(data, sb);

            string result = SendMessageWaitReply(sb.ToString(), DefaultTimeout, Is80xResponse);
            if (result == null) ThrowLastError("CalculateMac");
            // The reply must carry '0' at index 3; the MAC is the eight characters that follow it,
            // at indexes 4 to 11.
            if (result.Length < 4 || result[3] != '0')
            {
                throw new MsrFailureException("80.x MAC calculation failed: " + result);
            }
            return result.Substring(4, 8);
        }

        /// <summary>
        /// The masked and clear PAN are always copied; the MAC inputs are built only when Interac
        /// session keys were set up.
        /// </summary>
        private void SetSredMacData(PaymentState state, TeliumSredData sredData)
        {
            state.PANMasked = sredData.maskedpan;
            state.PAN = sredData.GetClearPan(true);
            if (_sessionKeyManager == null) return;

            string aesPan = sredData.aespan;
            // The SRED fields are wrapped in ESC markers so that FormatMacDataForRba passes them
            // through as literal text instead of Base64-encoding them.
            state.Track2SredMac = Encoding.ASCII.GetBytes("\u001B!" + sredData.iccarddata + "!\u001B");
            state.PanSredMac = Encoding.ASCII.GetBytes("\u001B:" + aesPan + ":\u001B");
        }

        private RbaSessionKeyManager _sessionKeyManager;

        private SimObjectBase simobj;

        private HardResetAction _hardResetAction;
        private CardRemovalAction _cardRemovalAction;
        private FallbackMode _msrFallback;
        private CompatFlags _compatFlags;

        bool _initialized;

        RbaEventQueue _eventQueue;

        private bool _fakeTransMode;

        PaymentOptions _paymentOptions;

        private bool _sigcapEnabled;

        private KludgeOptions _kludges;
        private bool _didEnableEncryption;
        private bool _hasOnguardKey;

        private bool _cardInserted;
        
        bool rbacfg_spinTheBinEnabled;
        private bool _emvEnabled;
        string[] rbacfg_cards_dat = null;
        bool rbacfg_online_pin_as_debit;
        string rbacfg_debit_type_aids;
        string rbacfg_quickchip_aids;
        bool rbacfg_interac_enabled;
        bool _have_interac_keys;
        int rbacfg_AuthCompleteFormTimer = -1;
            
        RbaBinMap _binMap = null;

        private bool _ignoreOneReset;

        private object _deferredHardReset;
        private bool _deferHardReset;

        bool _forceFallback;

        /// <summary>
        /// Raises the defer flag under the simobj lock, the same lock EndDeferHardReset takes to
        /// read and clear the flag.
        /// </summary>
        void DeferHardReset()
        {
            var sim = simobj;   // prevent possible change
            lock (sim)
            {
                _deferHardReset = true;
            }
        }

        /// <summary>
        /// Takes any stored hard reset, clears both the stored object and the flag, then handles
        /// the reset while still holding the lock; a call with no matching DeferHardReset only logs
        /// a warning.
        /// </summary>
        void EndDeferHardReset()
        {
            var sim = simobj;   // prevent possible change
            lock (sim)
            {
                if (!_deferHardReset)
                {
                    LogMessage(MsrLib.Logging.MsrLogLevel.Warning, "EndDeferHardReset() called without corresponding DeferHardReset()");
                    return;
                }
                _deferHardReset = false;
                object hardreset = _deferredHardReset;
                _deferredHardReset = null;
                if (hardreset != null)
                {
                    HandleHardReset(hardreset);
                }
            }
        }

        /// <summary>
        /// Order matters: the event queue and handler delegates exist before any traffic, and
        /// MessageReceivedCallback is assigned before StartRead so the first incoming message
        /// already has a handler.
        /// </summary>
        public RbaMsrDevice(TeliumStreamBase igstream, MsrDeviceCreateParams cp)
            : base(cp)
        {
            _eventQueue = new RbaEventQueue(this);

            HardResetCallback = HandleHardReset;
            Handler_19x = Handle19x;
            Handler_86x = Handle86x;
            AuthorizeCallback = HandleAuthorize;
            ChipMessageCallback = HandleChipMessage;
            CardReadResponseCallback = Handle23xResponse;
            SigCapResponseCallback = HandleSigCapResponse;
            FormResponseCallback = Handle24Response;
            TcResponseCallback = Handle25Response;
            DataEntryResponseCallback = Handle21or27Response;

            igstream.DeviceRemoved += dev_DeviceRemoved;

            simobj = new SimObjectBase(logShim, igstream);
            SetupP2PEFailsafe();

            simobj.MessageReceivedCallback = MessageReceivedHandler;
            simobj.StartRead();
        }

        /// <summary>
        /// The failsafe is on unless the kernel setting "nop2pefailsafe" is true; the setting
        /// defaults to false.
        /// </summary>
        void SetupP2PEFailsafe() {
            bool failsafe_override = MsrLibConfig.GetBoolSetting(_kernel, "nop2pefailsafe", false);
            simobj.P2PEFailsafe = !failsafe_override;
        }

        public override object GetInterface(Type t)
        {
            if (t == typeof(IRbaDevice)) return this;
            return base.GetInterface(t);
        }

        /// <summary>
        /// A watchdog still running when the operation finishes is stopped here and logged as
        /// critical rather than left running into the next transaction.
        /// </summary>
        protected override void AfterCurrentOperationCompleted(IMsrOperation operation)
        {
            if (_abortHelper != null && _abortHelper.StopWatchdog())
            {
                LogMessage(MsrLib.Logging.MsrLogLevel.Critical, "Stopped abort watchdog that was still in progress at the end of the transaction");
            }
        }

        /// <summary>
        /// Does nothing unless Interac is enabled in config and Interac keys are present. When no
        /// host support with a MAC calculator exists, it creates one from the configured host
        /// class; an empty, null or single-space class name only logs and returns, leaving
        /// _sessionKeyManager unset.
        /// </summary>
        private void SetupInteracSupport()
        {
            if (!rbacfg_interac_enabled) return;
            if (!_have_interac_keys) return;

            if (HostSupport == null || HostSupport.MacCalculator == null)
            {
                string hostClass = GetConfigSetting(RbaConfig_HostSupportClass, DefaultTimeout);
                if (hostClass == null || hostClass.Length == 0 || hostClass == " ")
                {
                    LogMessage(MsrLib.Logging.MsrLogLevel.Warning, "Interac is enabled, but no HostSupport is configured");
                    return;
                }
                HostSupportFactoryInternal factory = HostSupportInternal.GetFactory(hostClass);
                if (factory == null)
                {
                    // An unknown class name is a configuration error and aborts setup instead of
                    // running Interac without host support.
                    throw new InvalidOperationException("Invalid host support class: '" + hostClass + "'");
                }
                HostSupport = factory.CreateInstance(_kernel, logShim, LocalStorageHelper, DeviceInstance.Properties);
            }

            _sessionKeyManager = new RbaSessionKeyManager(this);
        }

        /// <summary>
        /// All four conditions are needed: host support, its MAC calculator, Interac session keys,
        /// and a card type of "debit".
        /// </summary>
        bool IsInteracAuthorize(MsrOperationEventFields f)
        {
            return _hostSupport != null && _hostSupport.MacCalculator != null && _sessionKeyManager != null && f.CardType == "debit";
        }

        /// <summary>
        /// Resets every per-transaction field to its starting value; a new AbortHelper is created
        /// for each transaction, and the old payment state is cleared before the reference is
        /// dropped.
        /// </summary>
        void ClearTransactionData()
        {
            _abortHelper = new AbortHelper();
            _selectedCardType = '?';
            _forceFallback = false;
            _msrFallback = FallbackMode.NoFallback;
            _waitingForAuthorization = false;
            _handlingCardReadEvent = false;
            _cardRemovalAction = CardRemovalAction.Ignore;
            _waitingFor04Response = false;
            track1_read = track2_read = track3_read = last_auth_sernum = last_auth_transnum = null;
            _inheritChipData = null;
            _dccChipData = null;
            _quickchipChipData = null;
            tip_amt = null;
            cashback_amt = null;
            emvMode = false;
            emvp_02 = emvp_03 = emvp_05 = emvp_10 = null;
            tender_amt = 0M;
            if (_paymentState != null)
            {
                _paymentState.Clear();
                _paymentState = null;
            }
            _cancelSignaturePrompt = false;
            _wentOnline = false;
        }

        /// <summary>
        /// The cash-back flag is set before the host support check, so it is recorded even when no
        /// host support exists.
        /// </summary>
        void ProcessBeforeAuthorize(MsrOperationEventFields f)
        {
            if (f.CashBackAmount.HasValue && f.CashBackAmount.Value > 0m)
            {
                _paymentState.CashBackTransaction = true;
            }

            if (_hostSupport == null) return;
            if (IsInteracAuthorize(f))
            {
                _paymentState.InteracMode = true;
                // One sequence number goes to both the event fields and the payment state, and the
                // final amount is set before the MAC block is built from that state, so the MAC
                // covers the current values.
                f.PosSeqNum = _paymentState.InteracSequenceNumber = _hostSupport.InteracSequenceNumber;
                _paymentState.FinalPaymentAmount = f.TransactionAmount;
                byte[] buffer = _hostSupport.MacCalculator.GetTransactionRequestMacBlock(_paymentState);
                f.Mac = CalculateMac(buffer);
            }
            // Host support sees every authorization, Interac or not, after any MAC has been placed
            // in f.
            _hostSupport.BeforeAuthorize(_paymentState, f);
        }

        /// <summary>
        /// The kernel setting "emvOnlinePinAsDebit", when present, overrides the terminal's
        /// configuration.
        /// </summary>
        /// <summary>
        /// The kernel setting "noautop2pe" keeps the lane from switching P2PE on by itself.
        /// </summary>
        bool ShouldSuppressAutoP2PE()
        {
            return MsrLibConfig.GetBoolSetting(_kernel, "noautop2pe", false);
        }

        bool ShouldTreatOnlinePinAsDebit()
        {
            // A value present in the kernel settings wins; only when it is absent does the
            // terminal's config value apply.
            bool? setting = MsrLibConfig.GetBoolSetting(_kernel, "emvOnlinePinAsDebit");
            if (setting.HasValue) return setting.Value;
            return rbacfg_online_pin_as_debit;
        }

        static bool IsInteracAid(byte[] aid)
        {
            return AidCompare(aid, interac_aid);
        }

        /// <summary>
        /// Prefix match: the card AID may be longer than the expected one. For example, an 8-byte
        /// card AID whose first 7 bytes equal a 7-byte expected AID matches, while a 6-byte card
        /// AID never does.
        /// </summary>
        static bool AidCompare(byte[] card_aid, byte[] expected_aid)
        {
            if (card_aid.Length < expected_aid.Length) return false;
            for (int i = 0; i < expected_aid.Length; i++)
            {
                if (expected_aid[i] != card_aid[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the DF name tag; Interac AIDs are always debit, and otherwise the kernel list
        /// "emvDebitAidList" takes precedence over the terminal's debit AID list. No list at all
        /// means not debit.
        /// </summary>
        bool ShouldTreatAidAsDebit(ChipData cd)
        {
            if (cd == null) return false;

            byte[] aid = cd.GetRawValue(MsrLib.ChipTags.DedicatedFileDFName);
            if (aid == null) return false;

            if (IsInteracAid(aid)) return true;

            string aidList = MsrLibConfig.GetStringSetting(_kernel, "emvDebitAidList");
            if (aidList == null) aidList = rbacfg_debit_type_aids;
            if (aidList == null) return false;

            return AidListCheck.IsAidOnList(aid, aidList);
        }

        /// <summary>
        /// Unlike the debit check, this reads the card AID tag, and the kernel list
        /// "emvQuickChipAidList" takes precedence over the terminal's list.
        /// </summary>
        bool ShouldAllowQuickChip(ChipData cd)
        {
            if (cd == null) return false;

            byte[] aid = cd.GetRawValue(MsrLib.ChipTags.ApplicationIdentifierAIDcard);
            if (aid == null) return false;

            string aidList = MsrLibConfig.GetStringSetting(_kernel, "emvQuickChipAidList");
            if (aidList == null) aidList = rbacfg_quickchip_aids;
            if (aidList == null) return false;

            return AidListCheck.IsAidOnList(aid, aidList);
        }

        /// <summary>
        /// Payment types 'A' to 'Z' map to indexes 0 to 25 and to config entry numbers 1 to 26; for
        /// example, 'C' reads parameter "11","3". Fetched entries are cached in the 26-slot array,
        /// while a failed fetch leaves the slot null, so it is retried on the next call before
        /// throwing.
        /// </summary>
        private string GetCardsCatConfig(char paymentType)
        {
            if (paymentType < 'A' || paymentType > 'Z')
            {
                throw new Exception("Unknown payment type '" + paymentType + "'!");
            }
            int idx = paymentType - 'A';
            if (rbacfg_cards_dat == null)
            {
                rbacfg_cards_dat = new string[26];
            }
            string entry = rbacfg_cards_dat[idx];
            if (entry == null)
            {
                entry = rbacfg_cards_dat[idx] = GetConfigSetting(new RbaConfigParam("11", (idx + 1).ToString()), DefaultTimeout);
            }
            if (entry == null)
            {
                throw new Exception("Unable to fetch cards.dat entry for payment type '" + paymentType + "'!");
            }
            return entry;
        }

        private void RestoreClessMode()
        {
            if (_restoreClessMode)
            {
                // The flag is cleared only after a successful write, so a failed restore throws
                // and is tried again on the next call.
                if (!SetVariable(false, RbaVar_ContactlessMode, _clessMode))
                {
                    throw new Exception("Unable to restore contactless mode setting!");
                }
                _restoreClessMode = false;
            }
        }

        /// <summary>
        /// Sends a single "70." message with one entry per saved prompt, entries separated by FS,
        /// each shaped "TPROMPT&lt;p&gt;,&lt;p&gt;". For example, prompts "5" and "7" give
        /// "70.TPROMPT5,5" FS "TPROMPT7,7".
        /// </summary>
        private void RestorePrompts()
        {
            if (_restorePrompts.Count == 0) return;

            var sb = new StringBuilder("70.");
            bool first = true;
            foreach (string prompt in _restorePrompts)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    sb.Append(FS);
                }
                sb.Append("TPROMPT").Append(prompt).Append(",").Append(prompt);
            }
            if (!SendMessage(sb.ToString()))
            {
                throw new Exception("Unable to restore prompts!");
            }
            // The list is replaced only after a successful send, so a failed send keeps the
            // prompts for another attempt.
            _restorePrompts = new List<string>();
        }

        /// <summary>
        /// If restoring the contactless mode throws, the prompts are not restored in this call.
        /// </summary>
        private void UndoTemporaryChanges()
        {
            RestoreClessMode();
            RestorePrompts();
        }

        private void MessageReceivedHandler(byte[] message)
        {
            // Bytes are decoded with the same encoding used for sending, giving one character per
            // byte.
            string msg = RbaEncoding.GetString(message, 0, message.Length);
            MessageReceivedHandler(msg);
        }

        readonly object _msgfilterSyncRoot = new object();

        /// <summary>
        /// The filter gets the first look and can consume a message. Unconsumed messages are queued
        /// only after initialization; before that they are dropped, and every dropped message
        /// except one starting with "00." is logged.
        /// </summary>
        private void MessageReceivedHandler(string s)
        {
            var m = new MessageInfo(s);
            // The filter is copied to a local so it cannot change between the null check and the
            // call.
            MessageFilter filterRef = _msgfilter;
            if (filterRef != null)
            {
                filterRef(m);
                if (m.Handled) return;
            }

            if (_initialized)
            {
                _eventQueue.PostEvent(m);
            }
            else
            {
                if (!s.StartsWith("00."))
                {
                    LogMessage(MsrLib.Logging.MsrLogLevel.Debug1, "Ignoring message received while initializing device");
                }
            }
        }

        MsrLib.Logging.IMsrLogger log
        {
            get { return LogTarget; }
        }

        public int LastError
        {
            get
            {
                return simobj.LastError;
            }
        }

        public string LastErrorMessage
        {
            get { return simobj.LastMessage; }
        }

        protected MsrErrorInfo GetLastErrorInfo()
        {
            return new MsrErrorInfo(LastError, LastErrorMessage, null);
        }

        public override string DevicePath
        {
            get {
                return simobj.DevicePath;
            }
        }

        void dev_DeviceRemoved(object sender, EventArgs e)
        {
            this.OnDeviceRemoved();
        }

        /// <summary>
        /// All send overloads end in simobj.SendMessage and return its success flag; string
        /// messages are first encoded with RbaEncoding.
        /// </summary>
        private bool SendMessage(string message)
        {
            return SendMessage(message, SendMessageOptions.None);
        }

        private bool SendMessage(string message, SendMessageOptions opts)
        {
            byte[] buf = RbaEncoding.GetBytes(message);
            return simobj.SendMessage(buf, 0, buf.Length, opts);
        }

        private bool SendMessage(byte[] message)
        {
            return SendMessage(message, 0, message.Length, SendMessageOptions.None);
        }

        private bool SendMessage(byte[] message, SendMessageOptions opts)
        {
            return SendMessage(message, 0, message.Length, opts);
        }

        private bool SendMessage(byte[] message, int offset, int count, SendMessageOptions opts)
        {
            return simobj.SendMessage(message, offset, count, opts);
        }

        private static Encoding GetRbaEncoding()
        {
            // Code page 28591 is ISO-8859-1, which maps each byte value 0 to 255 to the character
            // with the same code, so binary payloads survive the round trip through strings.
            return Encoding.GetEncoding(28591);
        }

        /// <summary>
        /// Each call creates its own handler object that sends the message and blocks until
        /// msghandler accepts a reply or timeoutMs elapses.
        /// </summary>
        private bool SendMessageWaitReplyBase(
            string message, 
            int timeoutMs, 
            Predicate<string> msghandler)
        {
            SendMessageWaitReplyHandler asyncResult
                = new SendMessageWaitReplyHandler(
                    this, 
                    message,
                    timeoutMs,
                    msghandler);

            return asyncResult.SendAndWait();
        }

        private bool SendMessageWaitReplyBase(
            byte[] message,
            int timeoutMs,
            Predicate<string> msghandler)
        {
            SendMessageWaitReplyHandler asyncResult
                = new SendMessageWaitReplyHandler(
                    this,
                    message,
                    timeoutMs,
                    msghandler);

            return asyncResult.SendAndWait();
        }

        /// <summary>
        /// Returns the first reply that passes testFunction; if none is accepted before the
        /// timeout, result stays null, and callers check for null instead of the ignored bool.
        /// </summary>
        private string SendMessageWaitReply(
            string message,
            int timeoutMs,
            Predicate<string> testFunction)
        {
            string result = null;

            SendMessageWaitReplyBase(message, timeoutMs, 
                (s) =>
                {
                    if (testFunction(s))
                    {
                        result = s;
                        return true;
                    }
                    return false;
                });
            return result;
        }

        private string SendMessageWaitReply(
            byte[] message,
            int timeoutMs,
            Predicate<string> testFunction)
        {
            string result = null;

            SendMessageWaitReplyBase(message, timeoutMs,
                (s) =>
                {
                    if (testFunction(s))
                    {
                        result = s;
                        return true;
                    }
                    return false;
                });
            return result;
        }

        /// <summary>
        /// The parser's own output becomes the result, so on failure result holds whatever the last
        /// parse attempt wrote, or default(T) if no reply was parsed.
        /// </summary>
        private bool SendWaitAndParseMessage<T>(string message, int timeoutMs, TryParseFunc<T> parseFunction, out T result)
        {
            T send_result;
            send_result = default(T);
            bool returnVal = SendMessageWaitReplyBase(message, timeoutMs,
                (s) =>
                {
                    return parseFunction(s, out send_result);
                });
            result = send_result;
            return returnVal;
        }

        private string track1_read;
        private string track2_read;
        private string track3_read;
        private string last_auth_sernum;
        private string last_auth_transnum;
        private decimal tender_amt;
        private decimal requested_auth_amount;
        private decimal? tip_amt;
        private decimal? cashback_amt;
        private bool emvMode;
        private RbaChipDataParser emvp_02;
        private RbaChipDataParser emvp_03;
        private RbaChipDataParser emvp_05;
        private RbaChipDataParser emvp_10;
        private Emv3310Reason emv3310Reason;
        private PaymentState _paymentState;
        private bool _waitingForAuthorization;
        private bool _handlingCardReadEvent;
        private bool _waitingFor04Response;
        private bool _cancelSignaturePrompt;
        private bool _wentOnline;

        private char _forceCardType;

        private ChipData _inheritChipData;
        private ChipData _dccChipData;
        private ChipData _quickchipChipData;


        private char _selectedCardType;

        private MsrLib.AbortHelper _abortHelper = null;

        private MessageFilter _msgfilter;

        private int _fakeTransDeathCounter = 0;
        
        private string _clessMode;

        private string keyId;

        bool rbacfg_SaveStateOn20x;

        PostTransactionBehavior rbacfg_PostTransactionBehavior;
        bool rbacfg_AlternateOnDemandMode;

        private string _fixedUnitData;

        /// <summary>
        /// FS separates fields inside one message, as in the 63 and 70 requests.
        /// </summary>
        const char FS = '\u001C';
        const char GS = '\u001D';
        const char CR = '\r';
        const char BS = '\b';
        const string GS_string = "\u001D";

        const char NO_FORCED_CARD_TYPE = '9';
        const char INVALID_CARD_TYPE = '0';
        const char CHIP_CARD_TYPE = '-';

        const int PktType_FirstPacket = 2;
        const int PktType_LastPacket = 1;

        const int HealthStats_PenStatus_Idx = 18;

        const int MaxRawMessageSize = 247;
        const int MaxMessageSize = 244;
        const int Max62MessageSize = 4093;
        const int P91_REQ_DATA_MAX = 1000;

        const int UNIT_DATA_MANUFACTURER = 0;
        const int UNIT_DATA_DEVICE = 1;
        const int UNIT_DATA_UNIT_SERIAL_NUMBER = 2;
        const int UNIT_DATA_RAM_SIZE = 3;
        const int UNIT_DATA_FLASH_SIZE = 4;
        const int UNIT_DATA_DIGITIZER_VERSION = 5;
        const int UNIT_DATA_SECURITY_MODULE_VERSION = 6;
        const int UNIT_DATA_OS_VERSION = 7;
        const int UNIT_DATA_APPLICATION_VERSION = 8;
        const int UNIT_DATA_EFTL_VERSION = 9;
        const int UNIT_DATA_EFTP_VERSION = 10;
        const int UNIT_DATA_BATTERY_LEVEL = 11;
        const int UNIT_DATA_CHARGE_STATUS = 12;
        const int UNIT_DATA_MFR_SERIAL_NUMBER = 13;

        enum RbaUserInputOperationState
        {
            NotInitialized,
            WaitingForUi,
            WaitingForAuthorization,
            WaitingForEmvUi,
            Disposed,
        }

        enum EventType
        {
            DeviceHardReset,
            CardReadComplete,
            UserDataResponse,
            CancelRequested,
            TimedOut,
            UserInputStarted,
            UserInputComplete,
            SigCapComplete,
            ChipMessageComplete,
            CardRemoval,
            AuthorizeStart,
            AuthorizeEnd,
            CardReadResponse,
            OnlineUpdate,
            PreAuthHookResult,
        }

        /// <summary>
        /// Maps 'A' onward onto paymentTypeMap by offset; any character outside the table gives
        /// "unknown" followed by that character, for example '?' gives "unknown?".
        /// </summary>
        internal static string GetPaymentTypeName(char ch)
        {
            int n = ch - 'A';
            if (n >= 0 && n < paymentTypeMap.Length)
            {
                return paymentTypeMap[n];
            }
            var sb = new StringBuilder("unknown", 8);
            sb.Append(ch);
            return sb.ToString();
        }

        /// <summary>
        /// Inverse of GetPaymentTypeName: a name missing from the table gives index -1 and
        /// therefore '@', the same character returned for a null or empty name.
        /// </summary>
        private static char GetPaymentTypeChar(string freewayCardType)
        {
            if (string.IsNullOrEmpty(freewayCardType))
            {
                return '@';
            }
            int i = System.Array.IndexOf(paymentTypeMap, freewayCardType);
            return (char)('A' + i);
        }
        
        bool _isOnguardEnabled { get { return _didEnableEncryption; } }

        bool _assumeUnencrypted {
            // Data is treated as unencrypted when no OnGuard key is present or when the
            // AssumeUnencrypted kludge flag is set.
            get { return !_hasOnguardKey || ((_kludges & KludgeOptions.AssumeUnencrypted) != 0); }
        }

        bool _manualEntryKludge { get { return ((_kludges & KludgeOptions.ManualEntryHack) != 0); } }

        /// <summary>
        /// Versions are compared as ordinal strings, where digits sort before uppercase letters.
        /// "1850" gets only Suppress1401, "1950" adds OnlineWithoutResponse, "2010" gets all three
        /// flags because it sorts below "20FF", and "2100" gets Suppress1401 and RBA20STB.
        /// </summary>
        private static CompatFlags GetCompatFlags(string rba_version)
        {
            CompatFlags flags = CompatFlags.None;

            StringComparer cmp = StringComparer.Ordinal;

            if (0 <= cmp.Compare(rba_version, "1700")) flags |= CompatFlags.Suppress1401;
            
            if (0 <= cmp.Compare(rba_version, "1900")
                && 0 >= cmp.Compare(rba_version, "20FF"))
                flags |= CompatFlags.OnlineWithoutResponse;

            if (0 <= cmp.Compare(rba_version, "2000")) flags |= CompatFlags.RBA20STB;

            return flags;
        }

        /// <summary>
        /// The "00.0000" message is sent without waiting for a reply; only the following "11."
        /// request waits, and its reply decides the result.
        /// </summary>
        private bool SetOffline()
        {
            if (!SendMessage("00.0000"))
            {
                return false;
            }
            string result = SendMessageWaitReply("11.", DefaultTimeout,
                (s) => s.StartsWith("11."));
            return result != null;
        }

        /// <summary>
        /// Unit data is fetched once and cached; a missing reply is reported through ThrowLastError
        /// rather than cached as null.
        /// </summary>
        private string GetFixedUnitData()
        {
            if (this._fixedUnitData == null)
            {
                string unitData = GetUnitData();
                if (unitData == null) ThrowLastError("GetUnitData");
                this._fixedUnitData = unitData;
            }
            return _fixedUnitData;
        }

        /// <summary>
        /// Returns the text after "07.", or null when there is no reply or the reply has nothing
        /// after the prefix.
        /// </summary>
        private string GetUnitData()
        {
            string result = SendMessageWaitReply("07.", DefaultTimeout,
                (s) => s.StartsWith("07."));
            if (result != null && result.Length > 3) return result.Substring(3);
            return null;
        }

        /// <summary>
        /// Unlike GetUnitData, the reply is returned with its "08." prefix still attached.
        /// </summary>
        private string GetHealthStats()
        {
            string result = SendMessageWaitReply("08.0", DefaultTimeout,
                (s) => s.StartsWith("08."));
            return result;
        }
        
        private bool SetOnline()
        {
            // In fake transaction mode the terminal is put into advertising mode instead of
            // receiving the 01 request.
            if (this._fakeTransMode)
            {
                return EnterAdvertisingMode();
            }

            string result = SendMessageWaitReply("01.00000000", DefaultTimeout,
                (s) => s.StartsWith("01."));

            return result != null;
        }
    }
}
