/*
 * Runs card-present payments, signature capture, tip prompts, token and card-read requests, and
 * file pushes to the reader for one device lane. RunTransaction picks the request kind. For a
 * payment it opens a device payment operation whose events reach VirtualPos_PaymentEvent, which
 * drives authorization, the DCC offer, chip outcomes and failure mapping through the
 * IAuthorizeProcessor into one shared TransactionResponse. Per-transaction state lives in fields
 * (_transreq, _transres, _transState, _proc, _transdone) that RunTransaction sets before Begin and
 * the handlers read, so a lane carries one transaction at a time. Timers abort operations that
 * outlast laneTimeout. File updates, started by a timer, a static event or a request, share the
 * per-lane _fileWriteLock with bin-range loading, and device states go to a client UI through
 * SynolixAgent's dispatcher.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using System.Globalization;
using System.Net;

using Freeway.Clients.SoapWebReference;

using MsrLib;
using static MsrLib.ChipTags;
using static MsrLib.ChipTags.Formats;
using MsrLib.Logging;
using MsrLib.Rba;
using MsrLib.SigCap;

using WelsaLor.Logging;
using WelsaLor.PoiDrivers;
using WelsaLor.SynolixPal;
using WelsaLor.Util;
using WelsaLor.Utilities;
using OperaServiceLibrary.SyroLix;

namespace WelsaLor
{
    /// <summary>
    /// A device lane that runs payment transactions on an attached card reader.
    /// </summary>
    public partial class SynolixLane : MsrDeviceLane, IPalUiControl
    {
        /// <summary>
        /// Guards the lane for callers that use the Lock property; the methods below never take it.
        /// They serialize on _fileWriteLock instead.
        /// </summary>
        private readonly SynolixLaneLock _lock = new SynolixLaneLock();
        /// <summary>
        /// Whether the customer took the DCC offer. ProcessAuthorizeRequest clears it before each
        /// authorization; the device form handlers ui_Event and ui1_Event, or the client UI, set
        /// it; and its final value becomes _transreq.UseDcc just before the host call.
        /// </summary>
        private bool useraccepted = false;
        /// <summary>
        /// The most recent payment operation, set when RunTransaction opens it and again by
        /// WaitForPaymentComplete; GetOperation hands it out.
        /// </summary>
        public IMsrPaymentOperation _op;


        public SynolixLaneLock Lock { get { return this._lock; } }
        /// <summary>
        /// Counts authorizations that arrive with clear Track1 or Track2 data on a non-gift
        /// payment. It is static, so every lane in the process adds to the same count, and any
        /// lane's constructor sets it back to zero.
        /// </summary>
        private static int p2pecount;
        /// <summary>
        /// Event data from the last handled operation failure; DoVoid passes it to
        /// ReverseAuthorization, and it stays null until a failure has been handled on this lane.
        /// </summary>
        private MsrLib.MsrOperationEventArgs _e = null;
        /// <summary>
        /// DCC bin ranges returned by getBinRange. ProcessAuthorizeRequest reloads it only for
        /// requests with UseDcc set, and getBinRange hands back this same object while it is
        /// younger than binRangeFileAge days.
        /// </summary>
        private DCCBinRange dccbins;
        /// <summary>
        /// Lane timeout for payment operations: created disabled by ReversalTimeoutWrapper, armed
        /// by RunTransaction after Begin, and calling ReversalTimeout when it fires.
        /// </summary>
        private Timer _syncTimer;
        /// <summary>
        /// Lane timeout for signature capture: created disabled by SignatureTimeoutWrapper and
        /// calling SignatureTimeout when it fires.
        /// </summary>
        private Timer _sigtimer;
        /// <summary>
        /// Periodic file update timer; it exists only when the constructor finds no
        /// SynolixPalManager instance and autoDeviceUpdate is true.
        /// </summary>
        private Timer _writerba;
        private string _prodVersion;
        private string _prodName;
        /// <summary>
        /// Reader type from the last authorized event. It decides whether the DCC offer runs as a
        /// form on the reader or in the client UI, and whether ReversalTimeout shows a message form
        /// on the reader.
        /// </summary>
        private string msrType;
        /// <summary>
        /// Minutes between automatic update runs, never below 5 once the constructor has run.
        /// </summary>
        private int _deviceUpdateTime;
        /// <summary>
        /// Time-of-day texts bounding the window in which WriteRBAFiles may write. They are parsed
        /// as TimeSpan on every run, and a value that fails to parse ends that run with a log line.
        /// </summary>
        private string _rebootNeededStartTime;
        private string _rebootNeededEndTime;
        /// <summary>
        /// Directory the manifest and update files are read from; WriteRBAFiles compares it with
        /// the local cache directory.
        /// </summary>
        private string _remoteUpdateFiles;
        /// <summary>
        /// Per-lane lock taken by getBinRange and WriteRBAFilesSafe, so on one lane a bin-range
        /// load and a file update do not run at the same time. Each lane makes its own object, so
        /// two lanes can update in parallel.
        /// </summary>
        public Object _fileWriteLock;

        /// <summary>
        /// Represents the method that handles a WriteFiles method.
        /// </summary>
        /// <param name="unused">System will likely deprecate this parameter in the future.  Set to <c>null</c></param>
        /// <param name="force">Forces a update to occur</param>
        public delegate void ForceRbaWriteHandler(object unused, bool force);

        /// <summary>
        /// Forces an update of the Ingenico device
        /// </summary>
        public static event ForceRbaWriteHandler ForceRbaWrite;

        /// <summary>
        /// Fires the ForceRbaWrite event to do a software update
        /// on an Ingenico device
        /// </summary>
        /// <param name="unused">Deprecated, set to <c>null</c></param>
        public static void TriggerRbaWrite(object unused)
        {
            // The event is null when nobody subscribed. Each lane constructor adds its
            // WriteRBAFilesSafe, so one call starts a forced update on every subscribed lane, one
            // after another on the calling thread.
            if (ForceRbaWrite != null) {
                ForceRbaWrite( unused, true );
            }
        }


              

        /// <summary>
        /// Debit sale that also supports debit return
        /// DebitReturnWorkflow.  It is not possible to make this determination until the input 
        /// event is received, so this field is not finalized until then.
        /// </summary>
        private bool _isDebit;

		/// <summary>
		/// The quick serve floor limit.  When transactions are at or below this
		/// value, a signature is not required.  This can be overridden by setting the "QuickServeFloorLimit"
		/// attribute on each executeTransaction request.
		/// </summary>
		private decimal _quickServeFloorLimit;

        /// <summary>
        /// Reads the three tip percentages from the tipPrompts setting; for example "15, 18, 20"
        /// gives {15, 18, 20}, and a missing or empty setting yields those same three. Any other
        /// count, or a value that is not plain digits, throws, and because the constructor calls
        /// this, a malformed setting stops the lane from being built.
        /// </summary>
        public int[] GetTipPrompts()
        {
            String s = cfg.GetStringSetting("tipPrompts");
            if (String.IsNullOrEmpty(s))
                return new int[] { 15, 18, 20 };

            // Split has no limit, so "15,18" gives 2 values and "15,18,20," gives 4; both are
            // rejected by the count check.
            String[] values = s.Split(',');
            if (values.Length != 3)
                throw new Exception("Invalid value for setting tipPrompts (expected 3 values, got " + values.Length + ")");

            int[] ints = new int[3];
            for (int i = 0; i < values.Length; ++i) {
                values[i] = values[i].Trim(); // clean it up a bit
                // NumberStyles.None accepts digits only, so " 18" passes after the Trim, while
                // "18.5" or "+18" throws with its position counted from 1.
                if (!Int32.TryParse(values[i], NumberStyles.None, CultureInfo.InvariantCulture, out ints[i]))
                    throw new Exception("Invalid value for setting tipPrompts: Unable to parse value #" + (i+1) + " ('" + values[i] + "')");
            }

            return ints;

        }

        /// <summary>
        /// Settings reader for the lane. As a field initializer it is ready before the constructor
        /// body runs, which every setting read there depends on.
        /// </summary>
        ConfigHelper cfg = new ConfigHelper(new AppSettingsConfigProvider());

        /// <summary>
        /// The response of the last signature capture.
        /// </summary>
        private TransactionResponse _sigResponse;

        /// <summary>
        /// If set, allows forcing a specific card type.
        /// </summary>
        private string forcedCardType;
        /// <summary>
        /// From the promptForTip setting, default false; RunTransaction prompts for a tip only when
        /// this is set.
        /// </summary>
        private bool _promptForTip;
        /// <summary>
        /// The three percentages from GetTipPrompts, offered as the first, second and third tip
        /// choice.
        /// </summary>
        private int[] _tipPrompts;

        //RBA File writing extension.
        public const int RBA_WRITE_FILES = 0x41000A;

        //RBA Find file extension.
        public const int RBA_FIND_FILE = 0x410035;

        /// <summary>
        /// Processor for the current transaction. While it is null, ProcessOperationFailure returns
        /// at once and DoVoid refuses to run.
        /// </summary>
        private IAuthorizeProcessor _proc;
        /// <summary>
        /// Payment state sent to the processor: updated from each device event and host reply, then
        /// given store, terminal, request and product fields before reversals, follow-ups and
        /// voids.
        /// </summary>
        private PaymentStateData _transState;
        private TransactionRequest _transreq;
        private TransactionResponse _transres;
        /// <summary>
        /// Set by ProcessOperationFailure; RunTransaction passes it to the payment Run call and
        /// closes it when the transaction returns.
        /// </summary>
        private ManualResetEvent _transdone;

        /// <summary>
        /// The flag that determines if a signature is being captured based off
        /// the switch that will capture for certain transactions.  This is no longer used.
        /// </summary>
        private bool _waitingForSig;
        /// <summary>
        /// Last host reply. ProcessOperationFailure reads its Decision and Message, and the offline
        /// rewrites in ProcessAuthorizeRequest change its Message.
        /// </summary>
        private HostResponseData _authRsp;
        /// <summary>
        /// Whole reply of the last authorization; its HostErrorCode becomes the error code of
        /// declined results in ProcessOperationFailure.
        /// </summary>
        private FigaroAuthorizeResponseData _authRsp2;
        private const int IOCTL_RBA_READ_CONFIG = 0x410005;
        private const int IOCTL_RBA_WRITE_CONFIG = 0x410006;
        private const int IOCTL_RBA_SET_TEXT_FIELD = 0x410032;
        private const int IOCTL_RBA_GET_CARD_INSERTED = 0x410041;

        /// <summary>
        /// The configuration check needs to be run once per attach if
        /// the device is an RBA device.  Set this to true initially since the device
        /// should not be attached yet.
        /// </summary>
        private bool _rbaSignatureConfigCheckNeeded;

        /// <summary>
        /// Reads lane settings, records the product name and version sent with requests, and hooks
        /// device attach and remove events and the static forced-update event. The file lock is
        /// created before any of these handlers is hooked, because WriteRBAFilesSafe takes it.
        /// </summary>
        public SynolixLane (MsrDeviceLaneCreateParams cp)
            :base(cp)
        {
            // Replaces the logger with one that puts the lane id before every line.
            this.Logger = new SynolixLaneLogger(cp.LaneId, cp.LogTarget);

            // run countdown of p2pe devices in one lane for auto-reset prior to transaction
            p2pecount = 0;
            
            _deviceUpdateTime = cfg.GetIntSetting("deviceUpdateTime", 5);
            // A configured value below 5 is raised to 5; with 5, the timer below first fires and
            // then repeats every 1000*5*60 = 300000 ms.
            if (_deviceUpdateTime < 5)
                _deviceUpdateTime = 5; // Minimum requirement from FSR
            _rebootNeededStartTime = cfg.GetStringSetting("rebootNeededStartTime");
            _rebootNeededEndTime = cfg.GetStringSetting("rebootNeededEndTime");
            _remoteUpdateFiles = cfg.GetStringSetting("remoteUpdateFiles");

            // On a missing or unparsable value TryParse leaves 0, so SupressSignature then
            // suppresses only amounts of 0 or less for requests without their own
            // QuickServeFloorLimit.
            decimal.TryParse(cfg.GetStringSetting("quickServeFloorLimit"), out _quickServeFloorLimit);

            _promptForTip = cfg.GetBoolSetting("promptForTip", false);
            // Throws on a malformed tipPrompts setting, which ends construction.
            _tipPrompts = GetTipPrompts();


            //Get the producted product name and version.
            ProcessModule mainModule = Process.GetCurrentProcess().MainModule;
            // Sent as ClientApplication on authorizations and as ProductName on reversals and
            // voids; the version goes alongside it.
            _prodName = Path.GetFileNameWithoutExtension(mainModule.ModuleName);
            _prodVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            _fileWriteLock = new Object();

            this.DeviceAttached += new EventHandler(VirtualPos_DeviceAttached);
            this.DeviceRemoved += new EventHandler(VirtualPos_DeviceRemoved);
            // Static event: every lane adds its handler, so TriggerRbaWrite reaches each live
            // lane.
            SynolixLane.ForceRbaWrite += new SynolixLane.ForceRbaWriteHandler( this.WriteRBAFilesSafe );

            // The periodic update timer starts only when no SynolixPalManager instance exists and
            // autoDeviceUpdate is true. The first run comes one full period after construction.
            if ((SynolixPalManager.Instance == null) && (cfg.GetBoolSetting("autoDeviceUpdate") == true))
            {
                AutoResetEvent ev = new AutoResetEvent( false );
                // What reaches WriteRBAFilesSafe as the lambda parameter x is
                // the timer state, the AutoResetEvent, which WriteRBAFilesSafe does not use.
                // Periodic runs pass force as false, so the time window and manifest checks apply.
                _writerba = new Timer( x => this.WriteRBAFilesSafe( x, false ), ev, 1000*_deviceUpdateTime*60, 1000 * _deviceUpdateTime * 60 );
                ev.WaitOne( 1 );
            }
        }
        //destructor
        ~SynolixLane()
        {
            // Removes this lane's handler from the static event; delegate equality compares target
            // and method, so the new delegate matches the one added in the constructor.
            SynolixLane.ForceRbaWrite -= new ForceRbaWriteHandler( this.WriteRBAFilesSafe );
        }

        /// <summary>
        /// Creates _syncTimer disabled, with due time and period -1; RunTransaction arms it with
        /// Change. The AutoResetEvent becomes the timer state, and ReversalTimeout tells a timer
        /// firing apart from other callers by that object's type name.
        /// </summary>
        public void ReversalTimeoutWrapper(IMsrPaymentOperation op) {
            AutoResetEvent ev = new AutoResetEvent(false);
            _syncTimer = new Timer(x => ReversalTimeout(x, op), ev, -1, -1);
            ev.WaitOne(1);
        }

        /// <summary>
        /// Same pattern for signature capture: _sigtimer starts disabled, RunTransaction arms it,
        /// and SignatureTimeout acts only when its sender is the timer state.
        /// </summary>
        public void SignatureTimeoutWrapper(IMsrSigCapOperation op) {
            AutoResetEvent ev = new AutoResetEvent(false);
            _sigtimer = new Timer(x => SignatureTimeout(x, op), ev, -1, -1);
            ev.WaitOne(1);
        }

        public IMsrPaymentOperation GetOperation() {
            return _op;
        }

        private void VirtualPos_DeviceAttached(object sender, EventArgs e)
        {
            // A device has arrived, so AwaitingUnknownDevice turns false at once instead of after
            // its 30 seconds.
            _awaitingUnknownDevice = null;

            LogMessage(MsrLogLevel.Low, "Device attached");

            // Only devices with the "rba" driver get the once-per-attach configuration check done
            // by EnsureRbaSignatureConfig. Any other driver clears the flag, so the check is skipped.
            if (base.Device.Properties.Driver == "rba")
            {
                LogMessage(MsrLogLevel.Verbose, "RBA device, setting dr_4620_check_needed = true");
                _rbaSignatureConfigCheckNeeded = true;
            }
            else
            {
                LogMessage(MsrLogLevel.Verbose, "Non-RBA device, setting dr_4620_check_needed = false");
                _rbaSignatureConfigCheckNeeded = false;
            }
        }

        private void VirtualPos_DeviceRemoved(object sender, EventArgs e)
        {
            LogMessage(MsrLogLevel.Low, "Device removed");
        }

        /// <summary>
        /// Logs each non-null, non-indexed public instance property of the event through
        /// MsrInputFormatter. It returns early unless Verbose logging is on, even though its header
        /// line is logged at High.
        /// </summary>
        private void TraceInputEvent(IMsrPaymentOperation op, MsrOperationEventArgs e) {
            if (!WillLog(MsrLogLevel.Verbose))
                return;

            IFormatProvider formatter = new MsrInputFormatter();

            LogMessage(MsrLogLevel.High, "Lane {0}: Input event received: {1}", LaneId, e.EventType);
            // Reflection reads every property of the runtime type, so new event fields appear in
            // the trace without changes here.
            foreach (PropertyInfo pi in e.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)) {
                if (pi.Name == "EventType") {
                    // skip, we know that already
                    continue;
                }
                if (pi.GetIndexParameters().Length != 0) {
                    // this is an indexed property, and we can't scan those right now
                    continue;
                }

                var value = pi.GetValue(e, null);
                if (value == null) {
                    continue;
                }
                LogMessage(MsrLogLevel.Verbose, "* {0}: {1}", pi.Name, String.Format(formatter, "{0}", value));
            }

        }

        internal class MsrInputFormatter : IFormatProvider, ICustomFormatter {
            /// <summary>
            /// A count line first, then each element's own string form on its own tab-indented
            /// line.
            /// </summary>
            private string FormatChipData(ChipData data, IFormatProvider prov) {
                StringBuilder sb = new StringBuilder();

                sb.AppendFormat(prov, "{0} elements", data.Count);
                foreach (ChipDataElement chipData in data) {
                    sb.AppendLine().AppendFormat(prov, "\t{0}", chipData);
                }

                return sb.ToString();
            }

            /// <summary>
            /// A count line, then one tab-indented "key = value" line per entry.
            /// </summary>
            private string FormatPaymentState(PaymentState state, IFormatProvider prov) {
                StringBuilder sb = new StringBuilder();

                sb.AppendFormat(prov, "{0} items", state.Count);
                foreach (KeyValuePair<int, object> kvp in state) {
                    sb.AppendLine().Append('\t');
                    // Keys known to PaymentStateField print by name; others print as hex, so a key
                    // of 31 with no enum member prints 0x1f.
                    if (Enum.IsDefined(typeof(PaymentStateField), kvp.Key)) {
                        sb.Append(((PaymentStateField)kvp.Key).ToString());
                    } else {
                        sb.AppendFormat(prov, "0x{0:x}", kvp.Key);
                    }
                    sb.AppendFormat(prov, " = {0}", kvp.Value);
                }

                return sb.ToString();
            }

            /// <summary>
            /// String.Format calls this for each argument once GetFormat has returned this object.
            /// </summary>
            public string Format(string format, object arg, IFormatProvider formatProvider) {
                if (arg == null) {
                    return "(null)";
                }

                // Quotes make empty and whitespace-only strings visible in the trace.
                if (arg is string) {
                    return "\"" + arg + "\"";
                }

                if (arg is ChipData) {
                    return FormatChipData((ChipData)arg, formatProvider);
                }

                if (arg is PaymentState) {
                    return FormatPaymentState((PaymentState)arg, formatProvider);
                }

                string rv;

                // IFormattable values get the placeholder's format string and provider, so "{0:x}"
                // still works for numbers.
                if (arg is System.IFormattable) {
                    rv = ((IFormattable)arg).ToString(format, formatProvider);
                }
                else {
                    rv = arg.ToString();
                }
                return rv;
            }

            /// <summary>
            /// Returning itself for ICustomFormatter is what makes String.Format send each argument
            /// to Format; other requests get null and fall back to defaults.
            /// </summary>
            public object GetFormat(Type formatType) {
                if (formatType == typeof(ICustomFormatter))
                    return this;
                return null;
            }
        }

        /// <summary>
        /// Wraps the lane's log target and puts "[Lane N] " before each message.
        /// </summary>
        private sealed class SynolixLaneLogger : IMsrLogger {
            private readonly IMsrLogger _inner;
            private readonly string _logPrefix;

            public SynolixLaneLogger(int laneId, IMsrLogger inner) {
                // For lane 3 the prefix is "[Lane 3] ". It is joined to the format string, so the
                // placeholders in format still line up with args.
                _logPrefix = String.Format("[Lane {0}] ", laneId);
                _inner = inner;
            }

            public void LogMessage(MsrLogLevel level, string format, params object[] args) {
                _inner.LogMessage(level, _logPrefix + format, args);
            }

            public void LogMessage(MsrLogLevel level, string message) {
                _inner.LogMessage(level, _logPrefix + message);
            }

            public bool WillLog(MsrLogLevel level) {
                return _inner.WillLog(level);
            }
        }

        /// <summary>
        /// Handles every event of a payment operation opened by RunTransaction. It first refuses
        /// unreadable swipes, then updates _transState and dispatches on the event type. An
        /// exception inside the dispatch aborts the operation and sends an error state followed by
        /// Closed to the UI instead of reaching the device library.
        /// </summary>
        private void VirtualPos_PaymentEvent(object sender, MsrOperationEventArgs e) {
            IMsrPaymentOperation op = (IMsrPaymentOperation) sender;

            if (e.Track2Masked != null) {
                // The PAN length counts everything before '=' in the masked track, a leading ';'
                // included. Under 12 characters, or exactly seven zeros after '=', means an
                // unreadable card: "1234567890=2512..." has length 10, so it is refused as Cannot
                // Read Card.
                int panLength = e.Track2Masked.Substring(0, e.Track2Masked.IndexOf('=')).Length;
                string afterSeparator = e.Track2Masked.Substring(e.Track2Masked.IndexOf('=') + 1);
                if (panLength < 12 || afterSeparator.Equals("0000000")) {
                    UpdateUIDeviceState( DeviceState.BadRead );
                    UpdateUIDeviceState( DeviceState.Closed );
                    AbortTransaction(op, e, "Cannot Read Card");
                    return;
                }
            }

            try {
                // Reads traceInputEvents straight from AppSettings; only the exact text "true"
                // turns on the full property dump.
                if ( System.Configuration.ConfigurationManager.AppSettings["traceInputEvents"] == "true" ) {
                    TraceInputEvent(op, e);
                } else {
                    LogMessage(MsrLogLevel.High, "Input({0})", e.EventType.ToString());
                }

                // Card-read events are skipped here; every other event updates the payment state
                // before it is handled.
                if (e.EventType != MsrLib.MsrEventType.PaymentCardRead) {
                    _transState.Update(op, e);
                }
                switch (e.EventType) {
                    // Arrives before authorization, so a forced card type can still change the
                    // payment options.
                    case MsrLib.MsrEventType.PaymentCardRead:
                        HandlePaymentCardRead( e, _transreq );
                        break;

                    // The signature is encoded with SigCapDataEncoding308200 and stored as Base64
                    // on the shared response.
                    case MsrLib.MsrEventType.SigCap:
                        ISigCapData sigdata = e.SigCapData;
                        SigCapDataEncoding encoder;

                        encoder = new SigCapDataEncoding308200();

                        byte[] data2 = encoder.Encode(sigdata);

                        _transres.Signature = Convert.ToBase64String(data2);
                        _transres.SignatureFormat = SignatureFormatType.sde308200;
                        _transres.SigCapDataObject = sigdata;
                        // The full Base64 signature is also written to the log at Low.
                        LogMessage(MsrLogLevel.Low, "Signature data: " + Convert.ToBase64String(data2));

                        // In sale mode the signature goes to the processor as a follow-up to the
                        // request already authorized, keyed by the RequestId stored on _transres.
                        if( _transreq.TransactionMode == TransactionMode.SaleMode ) {
                            _transState.StoreId = _transreq.StoreId;
                            _transState.TerminalId = _transreq.TerminalId;
                            _transState.RequestID = _transres.RequestId;
                            _transState.Signature = _transres.Signature;
                            _proc.PerformFollowupRequest( _transState, e );
                        }

                        _transres.SigCaptured = true;
                        _transres.SignatureRequired = false;
                        UpdateUIDeviceState( DeviceState.Approved );
                        UpdateUISignature(sigdata);
                        break;

                    case MsrLib.MsrEventType.RequestKeyExchange:
                        ProcessKeyExchangeRequest(_transreq, op, e);
                        break;

                    // Online authorization step. A tip reported by the device wins over the
                    // requested tip, any fallback reason forces entry mode "fswipe", and _isDebit
                    // is set here before ProcessAuthorizeRequest reads it.
                    case MsrLib.MsrEventType.ProcessChip:
                        UpdateUIDeviceState( DeviceState.Processing );
                        _transres.TipAmount = e.TipAmount ?? _transreq.TipAmount;
                        _transres.CashBackAmount = e.CashBackAmount;
                        _transres.EntryMode = e.EntryMode;
                        if( e.FallbackReason != MsrLib.FallbackMode.NoFallback )
                            _transres.EntryMode = "fswipe";
                        // Compared case-insensitively; a null card type counts as not debit.
                        _isDebit = (e.CardType != null) && e.CardType.ToLower().Equals("debit");
                        ProcessAuthorizeRequest( op, e );
                        break;

                    // Final chip approval. When the host was never asked, authorization runs now
                    // and the chip tags are copied afterwards; otherwise only the response flags
                    // and tags are set.
                    case MsrLib.MsrEventType.FinalSWCA:
                        _transres.ChipData = e.GetChipDataString();
                        _transres.PinVerified = e.PinVerified;
                        // A SignatureRequired value set earlier, for example by the signature
                        // suppression in ProcessAuthorizeRequest, is kept.
                        if (_transres.SignatureRequired == null)
                            _transres.SignatureRequired = e.SignatureRequired;
                        if( op.PaymentState.HostAuthorizationStatus == MsrLib.HostAuthorizationStatus.NotAttempted ) {
                            _transres.EntryMode = e.EntryMode;
                            UpdateUIDeviceState( DeviceState.Processing );
                            ProcessAuthorizeRequest( op, e );
                            MakeTags(_transres, e);
                            UpdateUIDeviceState( DeviceState.Approved );
                            UpdateUIDeviceState( DeviceState.Closed );
                        } else {
                            UpdateUIDeviceState( DeviceState.Approved );
                            // authAndCaptureOnly becomes true for a chip card with no signature
                            // required, and for any sale-mode request.
                            if (e.SignatureRequired == false && e.ChipMode == true)
                                _transres.authAndCaptureOnly = true;
                            if (_transreq.TransactionMode == TransactionMode.SaleMode)
                                _transres.authAndCaptureOnly = true;
                            if (e.ChipMode == true)
                            {
                                MakeTags(_transres, e);
                            }
                        }
                        break;

                    // Failure path: ProcessOperationFailure maps the result into the response and
                    // sets _transdone for RunTransaction.
                    case MsrLib.MsrEventType.FinalSWCD:
                        _transres.PinVerified = e.PinVerified;
                        ProcessOperationFailure(op, e);
                        UpdateUIDeviceState( DeviceState.Closed );
                        break;

                    case MsrLib.MsrEventType.PaymentEnded:
                        UpdateUIDeviceState( DeviceState.Closed );
                        break;

                    default:
                        if (ProcessOtherEvent(op, e))
                            break;

                        // sometimes we get completion {Success} for undefined reasons. Ignore it.
                        if (e.NotificationType == MsrLib.MsrEventNotificationType.Completion) {
                            break;
                        }
                        // Any event not handled above, and not a completion notice, aborts the
                        // operation with its type in the reason.
                        AbortTransaction(op, e, "Input event '" + e.EventType.ToString() + "' was unhandled");
                        break;
                }
            }
            catch (TimeoutException tex) {
                // The timeout's message text picks the outcome: one containing "3000", one
                // containing "3001", and any other each give their own abort reason and UI state.
                if (tex.Message.Contains("3000"))
                {
                    LogMessage(MsrLogLevel.Critical, "Timeout Error" + e.EventType.ToString() + ": " + tex.ToString());
                    AbortTransaction(op, e, "Freeway Connection Error, TOR Reversal, Retry");
                    UpdateUIDeviceState(DeviceState.TimeOut);
                    UpdateUIDeviceState(DeviceState.Closed);
                }
                else if (tex.Message.Contains("3001"))
                {
                    LogMessage(MsrLogLevel.Critical, "Timeout Error" + e.EventType.ToString() + ": " + tex.ToString());
                    AbortTransaction(op, e, "Failed to connect to Processor, Retry");
                    UpdateUIDeviceState(DeviceState.InaccessableRetry);
                    UpdateUIDeviceState(DeviceState.Closed);
                }
                else
                {
                    LogMessage(MsrLogLevel.Critical, "Timeout Error" + e.EventType.ToString() + ": " + tex.ToString());
                    AbortTransaction(op, e, "Other Error Connecting to Freeway");
                    UpdateUIDeviceState(DeviceState.Inaccessable);
                    UpdateUIDeviceState(DeviceState.Closed);
                }
            }
            catch (Exception ex)
            {
                // Catch-all: logs the whole exception, aborts with a retry message and reports
                // ErrorRetry.
                LogMessage(MsrLogLevel.Critical, "Unhandled exception processing event " + e.EventType.ToString() + ": " + ex.ToString());
                AbortTransaction(op, e, "Error, Try Again");
                UpdateUIDeviceState(DeviceState.ErrorRetry);
                UpdateUIDeviceState(DeviceState.Closed);
            }
        }

        /// <summary>
        /// When GetCardType returns a type, it is sent back to the device through the card-read
        /// callbacks and kept in forcedCardType, which AllowOfflineApproval checks.
        /// </summary>
        private void HandlePaymentCardRead( MsrOperationEventArgs e, TransactionRequest req ) {
            // The event's callbacks are cast to the card-read interface; an event that does not
            // offer it throws InvalidCastException into the handler's catch-all.
            ICardReadEventCallbacks cbs = (ICardReadEventCallbacks)e.GetEventCallbacks();
            PaymentOptions po = new PaymentOptions();
            string forceCardType = GetCardType( e, req );

            if( forceCardType != null ) {
                po.ForceCardType = forceCardType;
                cbs.UpdatePaymentOptions( po );
                forcedCardType = forceCardType;
            }
        }

        /// <summary>
        /// Order matters: verbal auth code, then auth-only or capture-only mode, then gift card
        /// detection, then the forceCredit setting. The first match wins, and null leaves the card
        /// type to the device.
        /// </summary>
        private string GetCardType( MsrOperationEventArgs e, TransactionRequest req ) {
            if( !string.IsNullOrEmpty( req.VerbalAuthCode ) ) {
                return "credit";
            }
            // Inquiries skip the mode check, so an inquiry can still come out as a gift card.
            if( req.TransactionType != TransactionType.Inquiry ) {
                switch( req.TransactionMode ) {
                    case TransactionMode.AuthOnly:
                        return "credit";
                    case TransactionMode.CaptureOnly:
                        return "credit";
                }
            }
            if( UtilityFuncs.IsGivex( e ) ) {
                return "gc";
            }
            // With a masked track the whole masked string is looked up; with only a clear Track2
            // of 6 or more characters, its first six are. A missing bin map or prefix gives no
            // match.
            if( e.Track2Masked != null ) {
                if( BinMapManager.GetBinMap( Logger )?.LookupPrefix( e.Track2Masked )?.CardType == "gc" ) {
                    return "gc";
                }
            } else if( e.Track2 != null && e.Track2.Length >= 6 ) {
                if( BinMapManager.GetBinMap( Logger )?.LookupPrefix( e.Track2.Substring( 0, 6 ) )?.CardType == "gc" ) {
                    return "gc";
                }
            }
            // Checked last, so gift card detection above takes precedence over forceCredit.
            if( cfg.GetBoolSetting("forceCredit") == true ) {
                return "credit";
            }
            return null;
        }

        private void AbortTransaction(IMsrPaymentOperation op, MsrOperationEventArgs e, string reason) {
            AbortTransaction( op, e, reason, "INTERR", "Internal error" );
        }

        /// <summary>
        /// Logs the message at Critical and aborts the device operation with it as the reason; the
        /// response object is not touched here.
        /// </summary>
        private void AbortTransaction(IMsrPaymentOperation op, MsrOperationEventArgs e, string message, string statusCode, string errmsg) {
            LogMessage( MsrLogLevel.Critical, "Aborting transaction because " + message );
            op.Abort( message );
        }

        private void ProcessKeyExchangeRequest(TransactionRequest treq, IMsrPaymentOperation op, MsrOperationEventArgs e)
        {
            // We are called at the very beginning of a transaction when there is
            // a key exchange required to be done by the reader to request
            // initial keys.  Call into the processor to request the key and
            // then handle the key expansion so we can pass the proper keys
            // to the device.
            try {
                // The processor's key reply is loaded into the device through this event's
                // key-exchange callbacks.
                HostResponseData hrd = _proc.RequestKeyExchange(treq, e);

                IKeyExchangeEventCallbacks callbacks = (IKeyExchangeEventCallbacks)e.GetEventCallbacks();
                callbacks.LoadKeys(hrd);
            }
            catch (MsrFailureException)
            {
                // A device-side failure while loading keys aborts the operation.
                AbortTransaction(op, e, "LoadKeys threw MsrFailureException", "DEVERR", "LoadKeys error");
            }
            catch (Exception ex)
            {
                LogMessage(MsrLogLevel.Normal, "LoadKeys failed: {0}", ex);
                AbortTransaction(op, e, "LoadKeys raised an unexpected exception");
            }
        }

        /// <summary>
        /// Serializes the signature and pushes it to the client UI when a dispatcher is present.
        /// </summary>
        protected virtual void UpdateUISignature(ISigCapData data)
        {
            String sigInfo = SigDataFormatter.SerializeSigCapData(data);

            ISynolixCallBacks cb = SynolixAgent.getDispatcher();
            if (cb != null)
            {
                try
                {
                    cb.UpdateSignature(sigInfo);
                }
                catch (ObjectDisposedException) {
                    // A disposed dispatcher is fetched again, but the update is not resent;
                    // exception types other than these two propagate to the caller.
                    cb = SynolixAgent.getDispatcher();
                }
                catch (CommunicationObjectAbortedException e) {
                    LogMessage(MsrLogLevel.Normal, "3102" + e.Message);
                }
            }
        }

        /// <summary>
        /// Pushes a device state to the client UI. The dispatcher is fetched on every call, and
        /// with none the call does nothing, so transactions proceed without a UI.
        /// </summary>
        protected virtual void UpdateUIDeviceState(DeviceState state)
        {
            ISynolixCallBacks cb = SynolixAgent.getDispatcher();

            if (cb != null)
            {
                try
                {
                    cb.UpdateDeviceState(state);
                }
                catch (ObjectDisposedException) {
                    cb = SynolixAgent.getDispatcher();
                }
                catch (CommunicationObjectAbortedException e) {
                    LogMessage(MsrLogLevel.Normal, "3102" + e.Message);
                }
            }
        }

        /// <summary>
        /// Sends the DCC offer lines to the client UI, with the same error handling as
        /// UpdateUIDeviceState.
        /// </summary>
        protected virtual void UpdateUIDCC(String[] DCCInformation)
        {

            ISynolixCallBacks cb = SynolixAgent.getDispatcher();
            if (cb != null)
            {
                try
                {
                    cb.DisplayDCC(DCCInformation);
                }
                catch (ObjectDisposedException) {
                    cb = SynolixAgent.getDispatcher();
                }
                catch (CommunicationObjectAbortedException e) {
                    LogMessage(MsrLogLevel.Normal, "3102" + e.Message);
                }
            }
        }
        
        
        /// <summary>
        /// Runs online authorization for a payment event. It stops early for RFID debit, for the
        /// P2PE check on clear track data, or for a promo mismatch. Otherwise it runs the DCC offer
        /// when eligible, calls AuthorizePayment, copies the reply into _transres, rewrites timeout
        /// and offline outcomes by AllowOfflineApproval, and for non-chip events sends the reply
        /// back to the device. ProcessChip calls it, and FinalSWCA does when the host was never
        /// asked.
        /// </summary>
        private void ProcessAuthorizeRequest(IMsrPaymentOperation op, MsrOperationEventArgs e) {
            _transreq.ClientApplication = _prodName;
            _transreq.ClientApplicationVersion = _prodVersion;
            _transreq.NameOnCard = e.NameOnCard;
            msrType=e.MsrType;
            // DCC state is reset on each authorization, so an earlier offer cannot carry into this
            // one.
            noDCCAtAll = true;
            useraccepted = false;
            // For final chip approval the host reply is not returned through the authorize
            // callbacks at the end.
            bool chip = (e.EventType == MsrEventType.FinalSWCA);

            // RFID debit is aborted before any host call.
            if (e.CardType == "debit" && e.EntryMode == "rfid") {
                FillErrorResponse( new TransactionResponse(), "R", "3140", "RFID Debit Not Supported" );
                op.Abort("RFID Debit Not Supported");
            } else {
                // Get DCC Information from DLL.
                if (_transreq.UseDcc)
                { dccbins = getBinRange(); }

                String PAN;
                // Clear track data on a non-gift payment starts this check. Because p2pecount is
                // shared across lanes, the first such read after a reset reboots the request
                // lane's reader, when that lane is found, and every later one aborts with NoP2PE
                // until a lane constructor resets the count.
                if ((e.Track1 != null || e.Track2 != null) && op.OperationType == MsrOperationType.Payment && e.CardType != "gc" )
                {
                    // When the request's lane is not found, the first read goes on to
                    // authorization.
                    MsrDeviceLane lane2 = MsrLibKernel.GetLane(_transreq.LaneId, false );
                    p2pecount = p2pecount + 1;
                    
                    if (p2pecount == 1)
                    {
                        if (lane2 != null)
                        {
                            UpdateUIDeviceState(DeviceState.DeviceBusy);
                            AbortTransaction(op, e, "Reboot Device for P2PE");
                            base.Logger.LogMessage(MsrLogLevel.Critical, "Reboot Device for P2PE");
                            Thread.Sleep(2000);
                            // Waits two seconds after aborting, then reboots the reader of the
                            // request's lane; Decision "R" is set on the response before returning
                            // with no host call.
                            lane2.Device.Reboot();
                            UpdateUIDeviceState(DeviceState.Closed);
                            _transres.Decision = "R";
                            return;
                        }
                    }
                    if (p2pecount > 1)
                    {
                        UpdateUIDeviceState(DeviceState.NoP2PE);
                        AbortTransaction(op, e, "P2PE DEVICE NOT DETECTED!");
                        base.Logger.LogMessage(MsrLogLevel.Critical, "P2PE DEVICE NOT DETECTED!");
                        Thread.Sleep(2000);
                        _transres.Decision = "R";
                        return;
                    }
                }


                // The masked PAN keeps the first 6 and last 4 digits; a gift card whose masked
                // track does not start with ';' gets null.
                if (e.Track2Masked != null && e.Track2Masked.StartsWith(";"))
                {
                    PAN = e.GetMaskedPan(6, 4, '*');
                }
                else if (e.CardType != "gc")
                {
                    PAN = e.GetMaskedPan(6, 4, '*');
                }
                else
                {
                    PAN = null;
                }

                // Purchases are checked against their items for promo support; a card the check
                // refuses is aborted before authorization.
                if( _transreq.TransactionType == TransactionType.Purchase && !WelsaLor.Utilities.PromoCardsCheckManager.PromoCardsCheck.Allow( PAN, _transreq.Items ) ) {
                    FillErrorResponse( new TransactionResponse(), "R", "3140", "Card does not support promo codes" );
                    op.Abort("Card does not support promo codes");
                } else {

                    // DCC is offered only when the request asks for it, the first six PAN
                    // characters are in the bin list, the request is online, and it is neither
                    // debit nor a return.
                    if (_transreq.UseDcc == true && dccbins.getBin(PAN.Substring(0, 6)) && _transreq.Offline == false && e.CardType != "debit" && _transreq.TransactionType != TransactionType.Return)
                    {
                        useraccepted = false;
                        bool nodccinformation = false;
                        noDCCAtAll = false;
                        try
                        {
                            Freeway.Clients.SoapWebReference.ReplyMessage presoap;
                            presoap = new Freeway.Clients.SoapWebReference.ReplyMessage();

                            // The processor's DCC quote. Every field is copied onto the request,
                            // so both the authorization and the response carry it.
                            presoap = _proc.GetDCCInformation(_transreq, _transState, e);

                            String foreignAmount = presoap.dccReply.foreignAmount;
                            String rate = presoap.dccReply.rate;
                            String margin = presoap.dccReply.margin;
                            String foreignCurrencyAlpha = presoap.dccReply.foreignCurrencyAlpha;
                            _transreq.ForeignAmt = foreignAmount;
                            _transreq.ForeignCurrency = presoap.dccReply.foreignCurrency;
                            _transreq.ExchangeRate = presoap.dccReply.rate;
                            _transreq.ForeignCurrencyAlpha = presoap.dccReply.foreignCurrencyAlpha;
                            _transreq.Margin = presoap.dccReply.margin;

                            // An empty amount, rate, margin or currency code means no offer is
                            // shown.
                            if (string.IsNullOrEmpty(foreignAmount) || string.IsNullOrEmpty(rate) || string.IsNullOrEmpty(margin) || string.IsNullOrEmpty(foreignCurrencyAlpha))
                            {
                                nodccinformation = true;
                                noDCCAtAll = true;
                                
                                base.Logger.LogMessage(MsrLogLevel.Normal, "DCC Information is incomplete! - Not offering DCC");
                            }

                            if (!nodccinformation)
                            {
                                // Tells the UI an offer is coming and waits one second before
                                // showing it.
                                UpdateUIDeviceState(DeviceState.DCCNotify);
                                System.Threading.Thread.Sleep(1000);
                                // For the one reader type msrType is compared against, the quote
                                // goes into five text fields and a form on the reader; Run blocks
                                // until that form ends, and ui_Event sets useraccepted from the
                                // key pressed.
                                if ((msrType != null) && (msrType.Equals("ingenico")))
                                {
                                    string[] DCCInformation = new string[] { "Sale Amount: " + e.TransactionAmount.ToString() + " USD", "Exchange Rate: " + rate, "Rate includes " + margin + " margin", foreignCurrencyAlpha + " Amount: " + foreignCurrencyAlpha + " " + foreignAmount };
                                    UserInputOptions dccui = new UserInputOptions();
                                    // Hotel requests use a different offer form.
                                    if ((_transreq.IndustryDataType != null) && _transreq.IndustryDataType.ToLower().Equals("hotel"))
                                        dccui.CustomForm = "DCC_L1.K3Z";
                                    else
                                        dccui.CustomForm = "DCC_R1.K3Z";
                                    dccui.Mode = UserInputMode.Immediate;
                                    dccui.ClearDisplayLinesAfterInput = true;

                                    IMsrDeviceInstance myDevice;
                                    myDevice = op.DeviceInstance;
                                    // Text fields in order: home currency USD, foreign currency
                                    // code, rate, margin, foreign amount.
                                    myDevice.Ioctl(IOCTL_RBA_SET_TEXT_FIELD, new string[] { "000001", "USD" });
                                    myDevice.Ioctl(IOCTL_RBA_SET_TEXT_FIELD, new string[] { "000002", foreignCurrencyAlpha });
                                    myDevice.Ioctl(IOCTL_RBA_SET_TEXT_FIELD, new string[] { "000003", rate });
                                    myDevice.Ioctl(IOCTL_RBA_SET_TEXT_FIELD, new string[] { "000004", margin });
                                    myDevice.Ioctl(IOCTL_RBA_SET_TEXT_FIELD, new string[] { "000005", foreignAmount });
                                    UpdateUIDCC(DCCInformation);
                                    IMsrUserInputOperation userinputoper = myDevice.OpenUserInputOperation(dccui);
                                    // The handler closes over op, so a cancel or failure on the
                                    // form can abort the whole payment.
                                    userinputoper.Event += (object ui2, MsrOperationEventArgs e2) => ui_Event(ui2, e2, op);
                                    userinputoper.Begin();
                                    MsrOperationRunResult runDccui = userinputoper.Run(_transdone, -1, true);
                                } 
                                else
                                {
                                    // Any other reported reader type: the quote goes to the client
                                    // UI only, with both currency codes as two extra elements.
                                    string[] DCCInformation = new string[] { "Sale Amount: " + e.TransactionAmount.ToString() + " USD", "Exchange Rate: " + rate, "Rate includes " + margin + " margin", foreignCurrencyAlpha + " Amount: " + foreignCurrencyAlpha + " " + foreignAmount, "USD", foreignCurrencyAlpha };
                                    UpdateUIDCC(DCCInformation);
                                    


                                }
                            }

                                // With no reader type reported, the decision comes from the client
                                // UI. This loop polls every 500 ms until a button is pressed. When
                                // the operation is over meanwhile (a lane timeout or a dropped link
                                // aborted it), the payment ends without an authorization.
                                if ((msrType == null)&&(!nodccinformation))
                                {
                                    // Cleared before polling, so an earlier press is not taken as
                                    // this answer.
                                    SynolixAgent.setUiButtonPressed(false);
                                    while (SynolixAgent.getUiButtonPressed() == false)
                                    {
                                        if (op.AsyncCompleted)
                                            return;
                                        System.Threading.Thread.Sleep(500);
                                        
                                    }
                                    // The client UI's choice becomes the acceptance value.
                                    useraccepted = SynolixAgent.getUseDCC();

                                }

                                // Hotel stays need a second confirmation after acceptance: on the
                                // compared reader type a terms form with TC1.XML runs, and
                                // ui1_Event can withdraw the acceptance or abort the payment.
                                if (useraccepted == true && ((_transreq.IndustryDataType != null) && _transreq.IndustryDataType.ToLower().Equals("hotel")))
                                {
                                    if ((msrType != null  ) && (msrType.Equals("ingenico")) && (useraccepted == true))
                                    {
                                        UserInputOptions uiterms = new UserInputOptions();
                                        uiterms.CustomForm = "DCC_L2.K3Z";
                                        uiterms.CustomFormParameters = new string[] { "TC1.XML" };

                                        uiterms.Mode = UserInputMode.Immediate;
                                        uiterms.ClearDisplayLinesAfterInput = true;

                                        IMsrDeviceInstance myDevice;
                                        myDevice = op.DeviceInstance;
                                        IMsrUserInputOperation userinputoper = myDevice.OpenUserInputOperation(uiterms);
                                        userinputoper.Event += (object ui2, MsrOperationEventArgs e2) => ui1_Event(ui2, e2, op);
                                        userinputoper.Begin();
                                        MsrOperationRunResult runUITeI = userinputoper.Run(_transdone, -1, true);

                                        




                                    }

                                    if (useraccepted == true)
                                    {
                                        _transreq.UseDcc = true;
                                    }

                                }

                            
                        }
                        catch (Exception ex)
                        {
                            // An error during the offer is logged, and authorization continues
                            // with whatever useraccepted holds at that point.
                            base.LogMessage(MsrLogLevel.Normal, "Unable to perform DCC  " + ex.Message);
                        }

                        

                    }
                    // The request carries DCC only when accepted; for a card that was not eligible
                    // useraccepted is false, so UseDcc is cleared even if the caller set it.
                    _transreq.UseDcc = useraccepted;
                    // The host call. _authRsp2 keeps the whole reply, while authData is the part
                    // the device and the failure path use.
                    FigaroAuthorizeResponseData authDataTemp = _proc.AuthorizePayment(_transreq, _transState, e);

                    _authRsp2 = authDataTemp;
                    HostResponseData authData = authDataTemp.HostResponseData;
                    


                    // Requested 100.00 with 60.00 approved sets PartialApproval to 60.00; an equal
                    // or higher approval leaves it unset.
                    if (_transreq.TransactionAmount > authData.ApprovedAmount)
                        _transres.PartialApproval = authData.ApprovedAmount;
                    _transres.RequestId = authDataTemp.RequestId;
                    _transres.ReceiptMessage = authDataTemp.receiptMessage;
                    _transres.AccountBalance = authDataTemp.AccountBalance;
                    _transres.AvsCode = authDataTemp.AvsCode;
                    _transres.AvsCodeRaw = authDataTemp.AvsCodeRaw;
                    _transres.CvCode = authDataTemp.CvCode;
                    _transres.CvCodeRaw = authDataTemp.CvCodeRaw;
                    // Host error 3022 or 3024 within the offline rules reports the full requested
                    // amount as approved.
                    if ((authDataTemp.HostErrorCode == "3022" || authDataTemp.HostErrorCode == "3024") && AllowOfflineApproval(e))
                        _transres.ApprovedAmount = _transreq.TransactionAmount;
                    else
                        _transres.ApprovedAmount = authData.ApprovedAmount;
                    if (e.CardType != "gc")
                    {
                        // Expiry comes from the four characters after '=' in the masked track,
                        // year first there and swapped here: "2512" becomes "1225".
                        _transres.MaskedCardNumber = new MsrPaymentUtil(op, e).GetMaskedPan('X', 6, 4);
                        String[] TrackData = e.Track2Masked.Split('=');
                        _transres.ExpiryDate = TrackData[1].Substring(2, 2) + TrackData[1].Substring(0, 2);

                    }
                    else
                    {
                        // Gift cards take the host's masked number first, and the device PAN only
                        // when the host accepted.
                        if (authDataTemp.accountNumberMasked != null)
                        {
                            _transres.MaskedCardNumber = authDataTemp.accountNumberMasked;
                        }
                        else if (authData.Decision == "ACCEPT")
                        {
                            _transres.MaskedCardNumber = new MsrPaymentUtil(op, e).GetMaskedPan('X', 6, 4);
                        }
                    }

                    _transres.ApprovalCode = authData.ApprovalCode;
                    // DCC fields copied back are those stored on the request during the offer,
                    // left as the caller sent them when no quote was fetched.
                    _transres.DccElected = _transreq.UseDcc;
                    _transres.ExchangeRate = _transreq.ExchangeRate;
                    _transres.ForeignCurrency = _transreq.ForeignCurrency;
                    _transres.ForeignCurrencyAlpha = _transreq.ForeignCurrencyAlpha;
                    _transres.Margin = _transreq.Margin;
                    _transres.ForeignAmount = _transreq.ForeignAmt;
                    _transres.NameOnCard = _transreq.NameOnCard;
                    _transres.LaneId = _transreq.LaneId;
                    _transres.RequestType = _transreq.TransactionType.ToString();
                    // Card type, encryption, track and device data for the response, serialized by
                    // GetCardData.
                    _transres.CardData = GetCardData(op, e);
                    if (_transres.DccElected)
                    {
                        // The disclaimer setting is picked by the first digit of the masked
                        // number, 4 or 5; any other first digit gets none.
                        if (_transres.MaskedCardNumber.StartsWith("4"))
                        {
                            _transres.DCCDisclaimer = cfg.GetStringSetting("dccVSDisclaimer");
                        }
                        if(_transres.MaskedCardNumber.StartsWith("5"))
                        {
                            _transres.DCCDisclaimer = cfg.GetStringSetting("dccMCDisclaimer");
                        }
                    }
                    // A null decision means no usable host reply, giving F with 3122. Otherwise
                    // only the first letter is kept, so "ACCEPT" becomes "A".
                    if (authData.Decision == null) {
                        FillErrorResponse( _transres, "F", "3122", "Unable to reach Freeway" );
                        _transres.Decision = "F";
                    } else {
                        _transres.Decision = authData.Decision.Substring(0, 1);
                    }    
                   
                    _transres.Token = authDataTemp.token;
                    _transres.TokenExpiration = authDataTemp.tokenExpirationDate;
                    _transres.CardIssuerName = authDataTemp.cardIssuerName;
                    _transres.NameOnCard = _transreq.NameOnCard;
                    _transres.OriginalChipData = e.GetChipDataString();
                    _transres.ErrorCode = authData.ReasonCode;
                    _transres.Message = authData.Message;

                    // A reason code other than "100" turns the message into DECLINED when
                    // EnableAVS is absent or "y" in any case; the decision letter set above is not
                    // changed.
                    if (_transres.ErrorCode != "100" && (_transreq.EnableAVS == null || _transreq.EnableAVS.ToLower().Equals("y")))
                    {
                        _transres.Message = "DECLINED";
                        authDataTemp.HostResponseData.Message = "DECLINED";
                    }


              

                    // Saved for ProcessOperationFailure, which reads it if the device later
                    // reports a bad end.
                    _authRsp = authData;

                    

                    // Deal with special Freeway responses
                    if (authData.Message != null && authData.Message.ToLower().Equals("processor timed out") && AllowOfflineApproval(e)) {

                        // A processor timeout becomes an approval within the offline rules and a
                        // decline otherwise. _transres.Decision was taken above, so these rewrites
                        // change what the device receives and what _authRsp holds.
                        authData.Decision = "ACCEPT";
                        authData.Message = "APPROVED";
                        _authRsp.Message = "APPROVED";
                        
                    }

                    if (authData.Message != null && authData.Message.ToLower().Equals("processor timed out") && !AllowOfflineApproval(e))
                    {
                        authData.Message = "DECLINED";
                        _authRsp.Message = "DECLINED";
                    }
                    // The same pair of rules for the host's failure message.
                    if( authData.Message != null && authData.Message.ToLower().Equals( "freeway failure" ) && AllowOfflineApproval(e) ) {
                        authData.Decision = "ACCEPT";
                        authData.Message = "APPROVED";
                        _authRsp.Message = "APPROVED";
                    }
                    if( authData.Message != null && authData.Message.ToLower().Equals( "freeway failure" ) && !AllowOfflineApproval(e) ) {
                        authData.Message = "DECLINED";
                        _authRsp.Message = "DECLINED";
                    }
                    // A held reply is reported as ACCEPTED.
                    if( authData.Message != null && authData.Message.ToLower().Equals( "held" ) ) {
                        authData.Message = "ACCEPTED";
                        _authRsp.Message = "ACCEPTED";
                    }

                    // Debit never gets the offline approvals below; a failure decision on debit is
                    // reported as DECLINED.
                    if (authData.Decision != null && authData.Decision.ToLower().Equals("failure") && _isDebit)
                    {

                        authData.Message = "DECLINED";
                        _authRsp.Message = "DECLINED";

                    }
                    // Set the ACCEPT on Offline Decision = FAILURE from Freeway Logic
                    if (authData.Decision != null && authData.Offline && authData.Decision.ToLower().Equals("failure") && AllowOfflineApproval(e) && !_isDebit)
                    {

                        // Offline failure within the offline rules is approved at the full
                        // requested amount. With Offline8A00 on a chip card, approval code 000000
                        // and fixed chip data are sent instead, and Offline is cleared.
                        authData.Decision = "ACCEPT";
                        authData.Message = "APPROVED";
                        _authRsp.Message = "APPROVED";
                        _transres.ApprovedAmount = _transreq.TransactionAmount;
                        if (e.ChipMode && cfg.GetBoolSetting("Offline8A00", false)) {
                            authData.ApprovalCode = "000000";
                            authData.Offline = false;
                            authData.SetChipData("AASKAjAw");
                        }

                    }
                    // Outside the offline rules the same failure is reported as DECLINED.
                    if (authData.Decision != null && authData.Offline && authData.Decision.ToLower().Equals("failure") && !AllowOfflineApproval(e) && !_isDebit)
                    {
                        authData.Message = "DECLINED";
                        _authRsp.Message = "DECLINED";
                    }

                    // Set the ACCEPT on Offline Decision = F from Freeway Logic
                    if (authData.Decision != null && authData.Offline && authData.Decision.ToLower().Equals("f") && AllowOfflineApproval(e) && !_isDebit)
                    {

                        // The same rules for the short decision value "f".
                        authData.Decision = "ACCEPT";
                        authData.Message = "APPROVED";
                        _authRsp.Message = "APPROVED";
                        _transres.ApprovedAmount = _transreq.TransactionAmount;
                        if (e.ChipMode && cfg.GetBoolSetting("Offline8A00", false) ) {
                            authData.ApprovalCode = "000000";
                            authData.Offline = false;
                            authData.SetChipData("AASKAjAw");
                        }
                    }
                    if (authData.Decision != null && authData.Offline && authData.Decision.ToLower().Equals("f") && !AllowOfflineApproval(e) && !_isDebit)
                    {
                        authData.Message = "DECLINED";
                        _authRsp.Message = "DECLINED";
                    }


                    try {
                        _transState.Update( authData );
                        // Swipe and tap events send the reply to the device here, and this is the
                        // one place signature suppression is applied.
                        if( !chip ) {
                            if( SupressSignature() ) {
                                _transres.SignatureRequired = false;
                                authData.SuppressSignaturePrompt = true;
                            }
                            // A device failure while handing over the reply aborts the operation,
                            // as does any other error, which is logged first.
                            IAuthorizeEventCallbacks cbs = (IAuthorizeEventCallbacks)e.GetEventCallbacks();
                            cbs.ProcessAuthResponse( authData );
                        }
                    } catch( MsrFailureException ) {
                        AbortTransaction( op, e, "Card Reader Error", "3121", "Device error" );
                    } catch( Exception ex ) {
                        LogMessage(MsrLogLevel.Normal, "ProcessAuthResponse failed: {0}", ex);
                        AbortTransaction( op, e, "ProcessAuthResponse failed" );
                    }

                }
            }
        }

        /// <summary>
        /// Handles the hotel terms form shown after DCC acceptance. Input Y or C keeps the
        /// acceptance; other input, a cancel, a failure or any other event clears it and aborts the
        /// whole payment.
        /// </summary>
        void ui1_Event(object sender, MsrOperationEventArgs e, IMsrPaymentOperation op)
        {
            switch (e.EventType)
            {

                case MsrEventType.UserInterfaceUserCancelled:
                    useraccepted = false;
                    AbortTransaction(op, e, "DCC Canceled");
                    UpdateUIDeviceState(DeviceState.UserCancel);
                    UpdateUIDeviceState(DeviceState.Closed);
                    break;

                case MsrEventType.UserInterfaceMenuInput:
                    // Any menu input other than Y or C counts as a decline and aborts.
                    if (e.InputData.Equals("Y") || e.InputData.Equals("C"))
                        useraccepted = true;
                    else
                    {
                        useraccepted = false;
                        UpdateUIDeviceState(DeviceState.DCCDeclined);
                        AbortTransaction(op, e, "DCC Declined by customer");
                        UpdateUIDeviceState(DeviceState.Closed);
                    }

                    break;

                case MsrEventType.FinalSWCD:
                    useraccepted = false;
                    AbortTransaction(op, e, "DCC Device Form Error");
                    UpdateUIDeviceState(DeviceState.InternalError);
                    UpdateUIDeviceState(DeviceState.Closed);
                    break;
                default:
                    useraccepted = false;
                    AbortTransaction(op, e, "DCC Device Form Error");
                    UpdateUIDeviceState(DeviceState.InternalError);
                    UpdateUIDeviceState(DeviceState.Closed);
                    break;
            }
        }
        /// <summary>
        /// Handles the DCC offer form. Input C or L clears the acceptance, N or F sets it, and
        /// other menu input leaves it unchanged. A cancel, a failure or any other event clears it
        /// and aborts the payment.
        /// </summary>
        void ui_Event(object ui, MsrOperationEventArgs e, IMsrPaymentOperation op )
        {
            switch (e.EventType)
            {

                case MsrEventType.UserInterfaceUserCancelled:
                    useraccepted = false;
                    AbortTransaction(op, e, "DCC Canceled");
                    UpdateUIDeviceState(DeviceState.UserCancel);
                    UpdateUIDeviceState(DeviceState.Closed);
                    break;

                case MsrEventType.UserInterfaceMenuInput:
                    if (e.InputData.Equals("C") || e.InputData.Equals("L"))
                        useraccepted = false;
                    if (e.InputData.Equals("N") || e.InputData.Equals("F"))
                        useraccepted = true;

                    break;

                case MsrEventType.FinalSWCD:
                    useraccepted = false;
                    AbortTransaction(op, e, "DCC Device Form Error");
                    UpdateUIDeviceState(DeviceState.InternalError);
                    UpdateUIDeviceState(DeviceState.Closed);
                    break;
                default:
                    useraccepted = false;
                    AbortTransaction(op, e, "DCC Device Form Error");
                    UpdateUIDeviceState(DeviceState.InternalError);
                    UpdateUIDeviceState(DeviceState.Closed);
                    break;
            }
        }

        private bool ProcessOtherEvent(IMsrPaymentOperation op, MsrOperationEventArgs e) {
            MsrEventType evt = e.EventType;
            if (evt != MsrEventType.PaymentEnded) {
                return false;
            }

            if (_waitingForSig) {
                _transdone.Set();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies three terminal action code tags from the chip data into the payment state; a
        /// missing tag leaves its field unchanged.
        /// </summary>
        private void PopulateRbaTerminalActionCodes( PaymentState _paymentState, MsrOperationEventArgs f ) {
            ChipDataElement el = f.ChipData[0xdf03];
            if( el != null ) {
                _paymentState.TACDefault = b.GetStringValue( el );
            }
            el = f.ChipData[0xdf04];
            if( el != null ) {
                _paymentState.TACDenial = b.GetStringValue( el );
            }
            el = f.ChipData[0xdf05];
            if( el != null ) {
                _paymentState.TACOnline = b.GetStringValue( el );
            }
        }

        /// <summary>
        /// Maps a failed operation into _transres: records chip decline data, asks for a reversal
        /// when the device requires one, sets decision, code and UI state by result, settles the
        /// message, and finally sets _transdone. With no processor, as before any transaction on
        /// this lane, it returns at once.
        /// </summary>
        private void ProcessOperationFailure(IMsrPaymentOperation op, MsrOperationEventArgs e) {
            if( _proc == null ) {
                return;
            }

            // Kept for a later DoVoid on this lane.
            _e = e;
            TransactionResponse tres = _transres;

            // Terminal action codes come from the payment state, which on rba readers is first
            // filled from chip data when it has no default code yet.
            if( e.Result == MsrOperationResult.ChipCardDecline ) {
                tres.ChipDecline = true;
                if (op.PaymentState.TACDefault == null && op.DeviceInstance.Properties.Driver == "rba")
                {
                    PopulateRbaTerminalActionCodes(op.PaymentState, e);
                }

                tres.TACDenial = op.PaymentState.TACDenial;
                tres.TACOnline = op.PaymentState.TACOnline;
                tres.TACDefault = op.PaymentState.TACDefault;
            }

            try {
                // A reversal error is logged, and the result mapping below still runs.
                if( e.ReversalRequired ) {
                    _transState.RequestID = _transres.RequestId;
                    _transState.StoreId = _transreq.StoreId;
                    _transState.TerminalId = _transreq.TerminalId;
                    _transState.ProductName = _prodName;
                    _transState.ProductVersion = _prodVersion;
                    _proc.ReverseAuthorization( _transState, e );
                }
            } catch( Exception ex ) {
                LogMessage(MsrLogLevel.Critical, "Exception occurred while trying to perform a reversal: " + ex.ToString());
            }

            // Each result gets a decision letter, an error code and a UI state; chip-related
            // results also copy receipt tags.
            switch( e.Result ) {
                case MsrOperationResult.Timeout:
                    MakeTags(_transres, e);
                    FillErrorResponse(tres, "R", "3124", e.Result.ToString());
                    break;
                case MsrOperationResult.UserTimeout:
                    MakeTags(_transres, e);
                    FillErrorResponse(tres, "R", "3125", e.Result.ToString());
                    break;
                case MsrOperationResult.ChipCardDecline:
                    MakeTags(_transres, e);
                    FillErrorResponse(tres, "R", "3126", e.Result.ToString());
                    UpdateUIDeviceState(DeviceState.ChipDecline);
                    break;
                case MsrOperationResult.ChipTransactionDeclined:
                    MakeTags(_transres, e);
                    FillErrorResponse(tres, "R", "3127", e.Result.ToString());
                    UpdateUIDeviceState(DeviceState.ChipDecline);
                    break;
                case MsrOperationResult.ProtocolError:
                case MsrOperationResult.DataCaptureFailure:
                    FillErrorResponse(tres, "R", "3128", e.Result.ToString());
                    UpdateUIDeviceState( DeviceState.TimeOut );
                    break;
                case MsrOperationResult.InvalidData:
                    FillErrorResponse(tres, "E", "3129", e.Result.ToString());
                    UpdateUIDeviceState(DeviceState.BadRequest);
                    break;
                case MsrOperationResult.NotFound:
                case MsrOperationResult.CardInserted:
                case MsrOperationResult.DeviceInaccessible:
                case MsrOperationResult.NotCompleted:
                    FillErrorResponse(tres, "R", "3121", e.Result.ToString());
                    UpdateUIDeviceState(DeviceState.NoDevice);
                    UpdateUIDeviceState(DeviceState.Closed);
                    break;
                case MsrOperationResult.BadReadPleaseReswipe:
                    FillErrorResponse(tres, "R", "3137", e.Result.ToString());
                    break;
                case MsrOperationResult.UnknownCard:
                    FillErrorResponse(tres, "R", "3130", "Please try again");
                    break;
                case MsrOperationResult.EndNotifiedButBadResult:
                    // The device ended badly after a host reply. The offline rules may report the
                    // full amount as approved, while the decision still comes from the host reply
                    // below.
                    if( AllowOfflineApproval(e) )
                        _transres.ApprovedAmount = _transreq.TransactionAmount;
                    if (e.ChipMode == true)
                    {
                        MakeTags(_transres, e);
                    }
                    // tres.ErrorCode holds the host reason code set during authorization; a
                    // missing or non-numeric code parses as 0.
                    int errorCode=0;
                    int.TryParse(tres.ErrorCode, out errorCode);
                    // Reason 201 asks for a voice authorization.
                    if (errorCode == 201)
                    {
                        UpdateUIDeviceState(DeviceState.VoiceAuthRequired);
                        FillErrorResponse(tres, "R", _authRsp2.HostErrorCode??"3139", "Declined");
                    }
                    else
                    {
                        UpdateUIDeviceState(DeviceState.Declined);
                        // Decision letter from the host reply, code from the host error or 3138,
                        // message from the host or else the result name.
                        FillErrorResponse(tres, _authRsp.Decision.Substring(0, 1), _authRsp2.HostErrorCode??"3138", _authRsp.Message??e.Result.ToString());
                    
                    }
                    break;
                case MsrOperationResult.CardNotSupported:
                    // Debit in sale mode is reported as a decline; other unsupported cards report
                    // offline with F.
                    if (_isDebit && _transreq.TransactionMode == TransactionMode.SaleMode)
                    {
                        UpdateUIDeviceState(DeviceState.Declined);
                        FillErrorResponse(tres, "R", "3138", "Transaction not Supported");
                    }
                    else
                    {
                        UpdateUIDeviceState(DeviceState.OffLine);
                        FillErrorResponse(tres, "F", "3131", e.Result.ToString());
                    }
                    break;
                case MsrOperationResult.BankError:
                case MsrOperationResult.BankCommunicationError:
                    UpdateUIDeviceState(DeviceState.BankErr);
                    FillErrorResponse(tres, "R", "3132", e.Result.ToString());
                    break;
                case MsrOperationResult.UserCanceled:
                    UpdateUIDeviceState(DeviceState.UserCancel);
                    FillErrorResponse(tres, "R", "3133", e.Result.ToString());
                    break;
                case MsrOperationResult.PrematureCardRemoval:
                    FillErrorResponse(tres, "R", "3134", "Card Removed Prematurely");
                    UpdateUIDeviceState(DeviceState.Premature);
                    UpdateUIDeviceState(DeviceState.Closed);
                    break;
                case MsrOperationResult.Success:
                    FillErrorResponse(tres, "R", "3135", e.Result.ToString());
                    UpdateUIDeviceState(DeviceState.Error);
                    UpdateUIDeviceState(DeviceState.Closed);
                    break;
                default:
                    FillErrorResponse(tres, "R", "3135", e.Result.ToString());
                    UpdateUIDeviceState(DeviceState.Error);
                    UpdateUIDeviceState(DeviceState.Closed);
                    break;
            }
            // Message order after the switch: device error text, then the not-supported case, a
            // required reversal, a host F decision inside or outside the offline rules, the host
            // message, and finally the result name when nothing set one.
            if( e.ErrorMessage != null )
                _transres.Message = e.ErrorMessage;
            else if (_transres.Message.Equals("Transaction not Supported"))
            {
                
                _transres.ErrorCode = "3138";
                _transres.Decision = "R";
                UpdateUIDeviceState(DeviceState.Declined);
            }
            else if( e.ReversalRequired )
                _transres.Message = "DECLINED";
            else if( _authRsp != null && _authRsp.Decision != null && _authRsp.Decision.Substring(0,1) == "F" && AllowOfflineApproval(e) ) {
                _transres.Message = "ACCEPTED";
                _transres.ErrorCode = "3021";
                _transres.Decision = "A";
                UpdateUIDeviceState( DeviceState.OfflineApproval );
            } else if( _authRsp != null && _authRsp.Decision != null && _authRsp.Decision.Substring( 0, 1 ) == "F" && !AllowOfflineApproval( e ) ) {
                _transres.Message = "DECLINED";
                _transres.ErrorCode = "3022";
                _transres.Decision = "R";
                UpdateUIDeviceState( DeviceState.Declined );
            } else if( _authRsp != null && _authRsp.Message != null )
                _transres.Message = _authRsp.Message;
            else if( _transres.Message == null )
                _transres.Message = string.Format( "{0}", e.Result );

            // Sets the event that the payment Run in RunTransaction waits on.
            _transdone.Set();
        }

        /// <summary>
        /// Sets decision, code and message on the given response, or on a new one when it is null,
        /// and returns it so callers can return the call directly.
        /// </summary>
        private static TransactionResponse FillErrorResponse( TransactionResponse trsp, string decisionCode, string errorCode, string message ) {
            if( trsp == null )
                trsp = new TransactionResponse();
            trsp.Decision = decisionCode;
            trsp.ErrorCode = errorCode;
            trsp.Message = message;
            return trsp;
        }

        /// <summary>
        /// Once per attach of an rba reader, makes sure the reader setting read with "9","6" holds
        /// "1". If not, it writes it, detaches and finds the device again, and reads it back,
        /// throwing when it still differs. The flag is cleared only on success, so a failure is
        /// retried on the next signature request.
        /// </summary>
        private void EnsureRbaSignatureConfig()
        {
            if (_rbaSignatureConfigCheckNeeded == false)
                return;

            string Verify = (string) Ioctl(IOCTL_RBA_READ_CONFIG, new String[] { "9", "6" });
            if (Verify == "1")
            {
                LogMessage(MsrLogLevel.Important, "(DR-4620) Device configuration is already correct");
                _rbaSignatureConfigCheckNeeded = false;
            }
            else
            {
                LogMessage(MsrLogLevel.Important, "(DR-4620) Correcting device configuration");
                
                // The lane is closed around the write and reopened before the device is detached
                // and found again.
                SetLaneOpen(false);
                Ioctl(IOCTL_RBA_WRITE_CONFIG, new String[] { "9", "6", "1" });

                SetLaneOpen(true);
                DetachDevice();
                MsrLibKernel.FindDevice(LaneId, true);

                Verify = (string) Ioctl(IOCTL_RBA_READ_CONFIG, new string[] { "9", "6" });
                if (Verify == "1")
                {
                    LogMessage(MsrLogLevel.Important, "(DR-4620) Successfully corrected device configuration");
                    _rbaSignatureConfigCheckNeeded = false;
                }
                else
                {
                    // Not caught in RunTransaction's signature branch, so it reaches the caller.
                    throw new Exception("Error applying device configuration update for on-demand signature request");
                }
            }
        }
        /// <summary>
        /// Sent by RunTransaction with the store and terminal ids before each payment operation is
        /// opened.
        /// </summary>
        const int IOCTL_DEVICE_SET_MERCHANT_ID = 0x0001001E;
        const int IOCTL_DEVICE_SET_TERMINAL_ID = 0x00010022;

        /// <summary>
        /// Cancellation callback for an operation, registered on the request's token. Any exception
        /// from Abort is discarded, so it does not reach the code that cancels the token.
        /// </summary>
        private static void AbortOperation(object state) {
            try {
                ((IMsrOperation)state).Abort("Connection Dropped");
            } catch {};
        }

        /// <summary>
        /// Returns the default register number to use for this device based upon
        /// the devices serial number.  The <see cref="IMsrDeviceInstance.Properties"/> property
        /// <see cref="IMsrDeviceInstanceProperties.AppSerialNumber"/> is queried.
        /// </summary>
        /// <param name="dev">The device on which to determine the default register number</param>
        /// <returns>The default register number based off the devices serial number or null
        /// if no such number could be determined.</returns>
        private static string GetDefaultRegisterNumberForDevice( IMsrDeviceInstance dev ) {
            // The shortened serial is returned as text, not as the parsed number, so "00001234"
            // keeps its leading zeros; a serial with anything but digits after shortening gives
            // null.
            string serial = dev.Properties.AppSerialNumber;
            int regNo;
            if( !String.IsNullOrEmpty( serial ) ) {
                serial = StringUtil.LimitStringRight( serial, 8 );
                if( Int32.TryParse( serial, NumberStyles.None, CultureInfo.InvariantCulture, out regNo ) ) {
                    return serial;
                }
            }
            return null;
        }

        /// <summary>
        /// Dispatches the request in this order: DCC inquiry, token only, forced device update,
        /// card read, signature, then payment. A payment may first prompt for a tip, then opens a
        /// device operation and blocks in Run until it returns, leaving the rest to
        /// WaitForPaymentComplete. The returned response is the live _transres, which later events
        /// of that operation can still change.
        /// </summary>
        public TransactionResponse RunTransaction( TransactionRequest req, IAuthorizeProcessor processor ) {
            // Cleared per request, so a gift card type forced on an earlier read does not affect
            // AllowOfflineApproval.
            forcedCardType = String.Empty;

            // DCC inquiry, token and card-read requests go to helpers and never open a payment
            // operation here.
            if (req.DCCInquiryOnly)
                return CardNotPresentDCCInquiry.CNPresentDCCInquiry(req, processor, Logger);

            if (req.CreateTokenOnly)
            {
                UpdateUIDeviceState(DeviceState.AwaitingSwipe);
                GetTokenFromSynolix gts = new GetTokenFromSynolix();
                return gts.GetToken(req, processor, this.Logger, cfg);
            }

            // Runs the update on this thread with force true, so the time window does not gate
            // writing; the response is A whatever the update did.
            if (req.ForceDeviceUpdate)
            {
                this.WriteRBAFilesSafe(null, true);
                var rv = new TransactionResponse();
                rv.Decision = "A";
                rv.Message = "WriteFiles Finished";
                return rv;
            }

            if (req.CardRead) {
                UpdateUIDeviceState(DeviceState.AwaitingSwipe);
                GetCardRead gcr = new GetCardRead();
                return gcr.GetTrackData(req,processor,Logger,cfg);
            }
            
            if (req.GetSignature)
            {
                UpdateUIDeviceState(DeviceState.AwaitingSignature);
                // Runs before the capability check, so an rba reader is reconfigured even when
                // signature capture then turns out unsupported.
                EnsureRbaSignatureConfig();

                TransactionResponse sigResponse = new TransactionResponse();
                SigCapOptions scopts = new SigCapOptions();


                String prompt = cfg.GetStringSetting("signaturePrompt");
                if (String.IsNullOrEmpty(prompt))
                    scopts.Prompt = "Please Sign";
                else
                    scopts.Prompt = prompt;

                IMsrDeviceInstance myDevice;

                myDevice = Device;

                // Determine if signature capture is supported
                MsrDeviceFeatureStatus s = myDevice.IsFeatureSupported(MsrDeviceFeature.SigCap);

                // A reader without signature capture gets R with 3140 and no operation is opened.
                if (s == MsrDeviceFeatureStatus.NotSupported) {
                    FillErrorResponse(sigResponse, "R", "3140", "This device does not support signature capture");
                    return sigResponse;
                }

                IMsrSigCapOperation sigop = myDevice.OpenSigCapOperation(scopts);
                // The handler writes straight into sigResponse, which is read once Run returns.
                sigop.Event += (object sigop1, MsrOperationEventArgs e2) => Sigop_Event(sigop1, e2, sigResponse);
                sigop.Begin();
                this.SignatureTimeoutWrapper(sigop);
                // laneTimeout is in seconds: 60 gives a due time and period of 60000 ms.
                _sigtimer.Change(cfg.GetIntSetting("laneTimeout").Value * 1000, cfg.GetIntSetting("laneTimeout").Value * 1000);
                // Cancelling the request aborts the signature operation; the registration ends
                // when Run returns.
                using (var cts = req.CancellationToken.Register( AbortOperation, sigop )) {
                    MsrOperationRunResult runSigTran = sigop.Run(null, -1, true);
                }
                _sigtimer.Change(-1, -1);

                _sigResponse = sigResponse;
                
                // A captured signature gives code 3028, none gives 3128.
                if (!String.IsNullOrEmpty( sigResponse.Signature)) {
                    _sigResponse.SigCaptured = true;
                    _sigResponse.ErrorCode = "3028";
                    _sigResponse.Message = "Signature Captured";
                }
                else {
                    _sigResponse.SigCaptured = false;
                    _sigResponse.ErrorCode = "3128";
                    _sigResponse.Message = "Signature Not Captured";
                } 
                                

                return _sigResponse;
            }

            // Tip prompt only for sale-mode purchases with promptForTip on and no tip or a zero
            // tip.
            if( (req.TransactionMode == TransactionMode.SaleMode) && (req.TransactionType == TransactionType.Purchase)&&(_promptForTip)&&(req.TipAmount == null || req.TipAmount == 0.00M))
            {
                UpdateUIDeviceState(DeviceState.AwaitingTip);

                PoiDriver drv = SynolixDispatcher.GetPoiDriver( Device );
                PromptForTipRequest ptr = new PromptForTipRequest();
                ptr.CancellationToken = req.CancellationToken;
                ptr.BaseAmount = req.TransactionAmount;
                ptr.Value1 = new TipLabelAndValue(_tipPrompts[0]);
                ptr.Value2 = new TipLabelAndValue(_tipPrompts[1]);
                ptr.Value3 = new TipLabelAndValue(_tipPrompts[2]);
                // The tip is added to the amount: 50.00 with a 9.00 tip gives TipAmount 9.00 and
                // TransactionAmount 59.00, which the display and authorization then use.
                decimal tip = drv.PromptForTip(ptr);
                req.TipAmount = tip;
                req.TransactionAmount += tip;
            }

            try {
                TransactionResponse response = new TransactionResponse();
                IMsrDeviceInstance device = this.Device;

                // No device, or a disconnected one, gives R with 3120 without opening an
                // operation.
                if ((device == null) || (device.Disconnected)) {
                    UpdateUIDeviceState( DeviceState.NoDevice );
                    UpdateUIDeviceState( DeviceState.Closed );
                    return FillErrorResponse( response, "R", "3120", "No device attached" );
                }

                // Requirements mandate the device support these two settings
                // If these settings fail to set, the device cannot process
                // transactions and issue an appropriate failure
                device.Ioctl(IOCTL_DEVICE_SET_MERCHANT_ID, req.StoreId);
                device.Ioctl(IOCTL_DEVICE_SET_TERMINAL_ID, req.TerminalId);

                PaymentOptions po = new PaymentOptions();
                po.TenderAmount = req.TransactionAmount;

                // This supports the Hotel Subtotal / Total amounts to display			
                if ((req.IndustryDataType != null) && req.IndustryDataType.ToLower().Equals("hotel"))
                {
                    // Hotel display: amount due, nights and checkout date; the nights line stays
                    // null when ExpectedDuration is null.
                    String AmountDue = "Amount Due: $" + po.TenderAmount.ToString();
                    String RoomRate = "Room Rate: $" + ((req.RoomRate != null && req.RoomRate.Contains("."))? req.RoomRate : (req.RoomRate + ".00"));
                    String CheckoutDate = null;
                    String Nights = null;
                    String ExpectedDuration = req.ExpectedDuration;
                    // "1" gives "1 Night", any other value the plural.
                    if(req.ExpectedDuration != null)
                        Nights = "Length of Stay: " + ExpectedDuration + (ExpectedDuration.Equals("1")? " Night" : " Nights");

                    // Without a checkout date today is shown; a given date is parsed with the
                    // current culture and shown as MM/dd/yyyy.
                    if (req.CheckoutDate == null)
                    {
                        DateTime CurrDate = new DateTime(DateTime.Today.Ticks);
                        CheckoutDate = "Checkout Date: "+ String.Format("{0:MM/dd/yyyy}", CurrDate);
                    }
                    else
                    {
                        DateTime CheckDate = DateTime.Parse(req.CheckoutDate);
                        CheckoutDate = "Checkout Date: " + String.Format("{0:MM/dd/yyyy}", CheckDate);
                    }
                    po.DisplayLines = new String[] { AmountDue, Nights, CheckoutDate}; 
                }
                else
                {
                    // Looks up the request's lane for its firmware type and, when the request has
                    // no register number, one derived from the device serial.
                    MsrDeviceLane l = MsrLibKernel.GetLane( req.LaneId, false );
                    string fwTypeCode = null;                         
                    if( l != null ) {
                        fwTypeCode = l.Device.Properties.FirmwareTypeCode;
                        if( req.RegisterNumber == null ) {
                            req.RegisterNumber = GetDefaultRegisterNumberForDevice( l.Device);
                        }
                    }

                    // Firmware codes containing any of these three names get a single blank
                    // display line.
                    if( fwTypeCode != null && (fwTypeCode.ToLower().Contains( "iup250" ) || fwTypeCode.ToLower().Contains( "iur250" ) ||fwTypeCode.ToLower().Contains("iuc250") )) {
                        // The UX specifies a blank display for these devices
                        po.DisplayLines = new String[] { "" };
                    } else {
                        String AmountDue;
                        switch (req.TransactionType){
                            case TransactionType.Cashout:
                                AmountDue = "Cashout";
                                break;
                            case TransactionType.Deactivate:
                                AmountDue = "Deactivate";
                                break;
                            case TransactionType.Payment:
                                AmountDue = "Payment";
                                break;
                            case TransactionType.Inquiry:
                                AmountDue = "Please Swipe Card";
                                break;
                            default:
                                // Currency format of the current culture, right-aligned in 10
                                // characters.
                                AmountDue = String.Format("Amount Due: {0,10:C}", po.TenderAmount);
                                break;
                        }
                        po.DisplayLines = new String[] { AmountDue };

                        // A positive tip adds a gratuity line above the amount line.
                        if ((req.TipAmount ?? 0) > 0) {
                            po.DisplayLines = new string[] {
					                String.Format("Gratuity:   {0,10:C}", req.TipAmount),
					                AmountDue
				                };
                        }
                    }
                }

                // Purchase and cashout accept credit or debit, returns, loads, issues and payments
                // credit only, inquiry and deactivate use test card mode, and any other type
                // throws.
                switch (req.TransactionType) {
                    case TransactionType.Purchase:
                    case TransactionType.Cashout:
                        po.PaymentMode = PaymentMode.CreditOrDebit;
                        break;
                    case TransactionType.Return:
                    case TransactionType.Activate:
                    case TransactionType.Reload:
                    case TransactionType.Issue:
                    case TransactionType.Payment:
                    
                        po.PaymentMode = PaymentMode.CreditOnly;
                        break;
                    case TransactionType.Void:
                        po.PaymentMode = PaymentMode.TestCard;
                        // Voids never open an operation; DoVoid reverses the previous transaction
                        // through the processor.
                        return DoVoid( req );
                    case TransactionType.Inquiry:
                    case TransactionType.Deactivate:
                        po.PaymentMode = PaymentMode.TestCard;
                        break;
                    default:
                        // Not caught below, so it reaches the caller.
                        throw new Exception( "Don't know how to handle transaction type " + req.TransactionType );
                }

                po.EnableCardReadEvent = true;

                IMsrPaymentOperation op;
                op = device.OpenPaymentOperation(po);
                // Published before Begin so GetOperation can return it during the transaction.
                this._op = op;

                try {
                    LogMessage(MsrLogLevel.High, "Beginning transaction");

                    UpdateUIDeviceState( DeviceState.AwaitingSwipe );
                    _proc = processor;
                    // Fresh per-transaction state, set before the handler is attached and Begin is
                    // called, so the handler never sees the previous transaction's objects.
                    _transdone = new ManualResetEvent( false );
                    _transres = new TransactionResponse();
                    _transState = new PaymentStateData();
                    _transreq = req;
                    _authRsp = null;
                    op.Event += new EventHandler<MsrOperationEventArgs>( VirtualPos_PaymentEvent );
                    op.Begin();
                    // The lane timer is armed after Begin; when it fires, ReversalTimeout aborts
                    // the operation.
                    this.ReversalTimeoutWrapper(op);
                    _syncTimer.Change(cfg.GetIntSetting("laneTimeout").Value * 1000, cfg.GetIntSetting("laneTimeout").Value * 1000);
                    // The cancellation registration covers only this blocking Run.
                    using (var cts = req.CancellationToken.Register( AbortOperation, op )) {
                        MsrOperationRunResult runTran = op.Run(_transdone, -1, true);
                        _syncTimer.Change(-1, -1);

                        LogMessage(MsrLogLevel.Verbose, "Run() returned " + runTran.ToString());

                        // The operation continues on a pool thread so this call can return the
                        // response now.
                        ThreadPool.QueueUserWorkItem(WaitForPaymentComplete, op);
                        return _transres;
                    }
                } finally {
                    // Closes the event and sends Closed to the UI on every exit from this block.
                    if (_transdone != null) {
                        _transdone.Close();
                        UpdateUIDeviceState( DeviceState.Closed );
                    }
                }

            } catch (MsrDeviceDisconnectedException) {
                // A device that disconnects during setup or the run gives R with 3120.
                UpdateUIDeviceState( DeviceState.NoDevice );
                UpdateUIDeviceState( DeviceState.Closed );
                return FillErrorResponse( null, "R", "3120", "No device attached" );
            } catch (MsrFailureException mfe) {
                // Any other device failure gives R with 3121.
                LogMessage(MsrLogLevel.Normal, "MsrFailureException: {0}", mfe);
                return FillErrorResponse( null, "R", "3121", "Device comm error, check/retry" );
            }
        }

        /// <summary>
        /// Stores the signature, encoded and in Base64, in the response passed in and shows it in the
        /// UI. All other events are ignored.
        /// </summary>
        private void Sigop_Event(object sender, MsrOperationEventArgs e, TransactionResponse t) {
            switch (e.EventType) {

                case MsrEventType.PaymentEnded:
                    break;

                case MsrEventType.SigCap:
                    ISigCapData sigdata = e.SigCapData;
                    SigCapDataEncoding encoder;

                    encoder = new SigCapDataEncoding308200();

                    byte[] data2 = encoder.Encode(sigdata  );

                    t.Signature = Convert.ToBase64String(data2);
                    t.SignatureFormat = SignatureFormatType.sde308200;
                    t.SigCapDataObject = sigdata;
                    UpdateUISignature( sigdata );
                    break;
            }
        }

        /// <summary>
        /// Pool-thread continuation of a payment operation after RunTransaction returned. Run
        /// errors are logged, and an operation whose Tag is "dropped" is handed to ReversalTimeout
        /// with the text "dropped" as sender.
        /// </summary>
        private void WaitForPaymentComplete(object arg) {
            IMsrPaymentOperation op = (IMsrPaymentOperation)arg;
            // _op now points at the operation being finished, which the finally block reads.
            _op = op;

            try {
                // If the caller canceled the transaction, the MSR operation
                // object will be disposed after the request returns.  Attempting to finish
                // the operation after that results in a crash.
                op.Run(null, -1, true);
            } catch (Exception ex) {
                LogMessage(MsrLogLevel.Critical, "WaitForPaymentComplete: Run() failed: {0}", ex);
            } finally {
                if ( _op.Tag != null && _op.Tag.Equals("dropped") )
                    ReversalTimeout("dropped", _op);
            }
        }

        /// <summary>
        /// UTC deadline set by SetAwaitingUnknownDevice and cleared when a device attaches.
        /// </summary>
        private DateTime? _awaitingUnknownDevice = null;
        public bool AwaitingUnknownDevice {
            get {
                // True from the call to SetAwaitingUnknownDevice until 30 seconds later, or until
                // a device attaches.
                return _awaitingUnknownDevice != null && _awaitingUnknownDevice >= DateTime.UtcNow;
            }
        }

        public void SetAwaitingUnknownDevice() {
            // Each call restarts the 30-second window from now.
            _awaitingUnknownDevice = DateTime.UtcNow.AddSeconds( 30 );
        }

        /// <summary>
        /// Loads the currency-conversion bin ranges under _fileWriteLock. The in-memory copy is kept while
        /// it is younger than binRangeFileAge days, default 7. Otherwise the file is used if young
        /// enough, or the list is fetched from binRangeURL. A fetch failure falls back to the
        /// ".bak" copy and then to an empty range list, which turns the offer off.
        /// </summary>
        public DCCBinRange getBinRange()
        {
            bool TryToFetch = false;
            String BinFilename = cfg.GetStringSetting("binRangeFile");
            String BinURL = cfg.GetStringSetting("binRangeURL");

            // Held for the whole load, download included, so a file update on this lane waits
            // until it ends.
            lock (_fileWriteLock)
            {

                if (dccbins!=null)
                {
                    TimeSpan span = (DateTime.Now.Subtract(dccbins.CreateDateTime));
                    // With the default age of 7, a list loaded 6 days ago is returned as is; one
                    // loaded 8 days ago forces a download below.
                    if (span <= TimeSpan.FromDays(cfg.GetIntSetting("binRangeFileAge", 7)))
                    {
                        return dccbins;
                    }
                    else
                    {
                        TryToFetch = true;
                    }
                }

                String BinData;
                FileInfo binrangedata = new FileInfo(BinFilename);
                if (binrangedata.Exists)
                {
                    TimeSpan span = (DateTime.Now.Subtract(binrangedata.CreationTime));
                    // The file's creation time measures its age, and the download resets it after
                    // writing.
                    if (span > TimeSpan.FromDays(cfg.GetIntSetting("binRangeFileAge", 7)))
                    {
                        TryToFetch = true;
                    }
                }
                else
                {
                    TryToFetch = true;
                }

                try
                {

                    if (TryToFetch)
                    {
                        // The previous file is kept as .bak before downloading, so the fallback
                        // below has something to read.
                        if (binrangedata.Exists)
                            File.Copy(binrangedata.FullName, binrangedata.FullName + ".bak", true);
                        base.LogMessage(MsrLogLevel.Low, "Fetching FEXCO DCC Data");
                        // Downloads from binRangeURL; the body is stored as-is in binRangeFile and
                        // then parsed.
                        WebRequest binweb = WebRequest.Create(BinURL);
                        using (WebResponse response = binweb.GetResponse())
                        {
                            using (Stream stream = response.GetResponseStream())
                            {
                                using (StreamReader sr = new StreamReader(stream))
                                {
                                    BinData = sr.ReadToEnd();
                                }
                            }
                        }

                        File.WriteAllText(BinFilename, BinData);
                        // Sets the creation time so the age check measures from this download.
                        File.SetCreationTime(BinFilename, DateTime.Now);
                        base.LogMessage(MsrLogLevel.Low, "Successfully Fetched FEXCO DCC Data");
                        return new DCCBinRange(BinData);
                    }
                    else
                    {
                        // A file young enough is read as is.
                        using (StreamReader sr = new StreamReader(binrangedata.FullName))
                        {
                            BinData = sr.ReadToEnd();
                            return new DCCBinRange(BinData);
                        }
                    }


                }

                catch (Exception ex)
                {

                    base.LogMessage(MsrLogLevel.Normal, "Unable to retreive DCC BIN ranges " + ex.Message);
                    // Any failure, network or file, falls back to the .bak copy when one exists.
                    if ((new FileInfo(BinFilename + ".bak")).Exists)
                    {

                        using (StreamReader sr = new StreamReader(BinFilename + ".bak"))
                        {
                            base.LogMessage(MsrLogLevel.Normal, "DCC BIN range fallback to backup file!");
                            BinData = sr.ReadToEnd();

                            return new DCCBinRange(BinData);
                        }
                    }
                    else
                    {
                        base.LogMessage(MsrLogLevel.Normal, "DCC is disabled! - " + BinFilename + " is not present.");
                        // An empty range list matches no BIN, so no offer is made.
                        return new DCCBinRange(null);
                    }
                }
            }
        }

        /// <summary>
        /// A wrapper around <seealso cref="WriteRBAFiles(bool)"/> that
        /// catches exceptions and then lets the lane know
        /// that at least one attempt was made to update
        /// </summary>
        /// <param name="unused">Deprecated parameter</param>
        /// <param name="force">Forces the update</param>
        private void WriteRBAFilesSafe(Object unused, bool force)
        {
            // Shares _fileWriteLock with getBinRange, so timer, event and request updates run one at a
            // time. Every outcome sends Finished to the UI, and any error is logged instead of
            // thrown.
            lock (_fileWriteLock)
            {
                // Both outcomes send Finished, so the DeviceBusy state set by WriteTheFile is
                // released either way.
                try
                {
                    WriteRBAFiles( force );
                    UpdateUIDeviceState(DeviceState.Finished);
                }
                catch (Exception e)
                {
                    UpdateUIDeviceState(DeviceState.Finished);
                    base.LogMessage(MsrLogLevel.Normal, "WriteFiles failed: {0}", e);
                }
            }
        }

        /// <summary>
        /// This function writes files out to the lane device.  It parses a manifest called FileWrite.xml
        /// from the remote update location.
        /// <para>
        /// The manifest file provides a list of files to write to the specified device,
        /// which can be restricted to a firmware version range.  Files are only written
        /// within the configured time window unless the update is forced or the manifest
        /// requests a schedule bypass.
        /// </para>
        /// <para>
        /// When a new manifest was processed it is copied to the local cache directory and
        /// to the <c>manifestsRun</c> directory beside the executable.
        /// </para>
        /// </summary>
        /// <param name="force">Forces the update of files.</param>
        private void WriteRBAFiles(bool force)
        {
            base.Logger.LogMessage(MsrLogLevel.Debug, "WriteFiles Starting");
            bool rebootSkipped = false;
            TimeSpan rbStart;
            TimeSpan rbEnd;
            // Time of day is read once per run, before the window check.
            TimeSpan now = DateTime.Now.TimeOfDay;
            bool newfilemanifestfound = false;
            bool reboot = false;
            bool rfile = false;
            string devid = null;
            string typeid = null;
            string currver = null;
            string maxver = null;
            string actualFileName = null;
            bool correctdevice = false;
            bool tgzUpToDate = false;
            FileInfo currentFileInfo = null;
            CultureInfo hexFormat = new CultureInfo("en-US");
            int actrbaversion = 0;
            int minrbaversion = 0;
            int maxrbaversion = 0;

            try
            {
                // Both bounds must parse as TimeSpan, for example "01:00" and "04:00"; otherwise
                // the run ends here.
                rbStart = TimeSpan.Parse(_rebootNeededStartTime);
                rbEnd = TimeSpan.Parse(_rebootNeededEndTime);
            }
            catch (Exception ex)
            {
                base.Logger.LogMessage(MsrLogLevel.Normal, "Configuration file error - check your documentation for automatic device updates" + ex.Message);
                return;
            }

            // Strictly inside the window, for example 02:30 with bounds 01:00 and 04:00. The start
            // must be earlier than the end: 22:00 to 02:00 matches no time of day.
            if (now > rbStart && now < rbEnd)
                rebootSkipped = true;

            // Build the local update dir
            String remoteUpdateDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "localUpdateDir");
            // Local cache holding the last manifest that was run, beside the executable.
            DirectoryInfo dirInfo = new DirectoryInfo(remoteUpdateDir);
            if (!dirInfo.Exists)
            {
                dirInfo.Create();
            }

            // If a bad file manifest gets pushed in, prevent it from pushing everything to the lane
            String runFileDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "manifestsRun");
            DirectoryInfo runDir = new DirectoryInfo(runFileDir);
            if (!runDir.Exists)
            {
                runDir.Create();
            }

            // Run records older than manifestFileAge days, default 7, are deleted on each run.
            foreach (FileInfo f in runDir.EnumerateFiles())
            {
                DateTime creation = f.CreationTime;
                DateTime now1 = DateTime.Now;
                TimeSpan span = (now1.Subtract(creation));
                if (span > TimeSpan.FromDays(cfg.GetIntSetting("manifestFileAge", 7)))
                    f.Delete();
            }

            // A forced run deletes the cached manifest that the remote directory is compared
            // against; a missing file is ignored.
            if (force)
            {
                try
                {
                    File.Delete(remoteUpdateDir + "\\FileWrite.xml");
                }
                catch
                {

                }
            }

            // Compare the remote update location with the local cache directory.
            String remoteDir = _remoteUpdateFiles;
            // Only a FileWrite.xml in this comparison result counts as a new manifest.
            IEnumerable<System.IO.FileInfo> DiffFiles = DirectoryUtils.CompareDirectories(remoteUpdateDir, remoteDir);

            foreach (FileInfo f in DiffFiles)
            {
                if (f.Name.Equals("FileWrite.xml"))
                {
                    try
                    {
                        XDocument ourmanifest = XDocument.Load(remoteDir + "\\FileWrite.xml");
                        IEnumerable<XElement> testelements = ourmanifest.Elements().Descendants();
                        // Any descendant element marks the manifest found. An attribute-less
                        // ScheduleBypass element whose value is "true" opens the window whatever
                        // the time; the scan stops at that element.
                        foreach (XElement e in testelements)
                        {
                            newfilemanifestfound = true;
                            base.Logger.LogMessage(MsrLogLevel.Debug, "Successfully loaded remote manifest.");
                            if (!e.HasAttributes && e.Name.LocalName.Equals("ScheduleBypass"))
                            {
                                if (e.Value.ToString().Equals("true"))
                                {
                                    rebootSkipped = true;
                                }
                                break;
                            }
                        }
                        // After a successful load the loop over differing files ends; a load error
                        // leaves the manifest not found, which ends the run below.
                        break;
                    }
                    catch (Exception io)
                    {
                        base.Logger.LogMessage(MsrLogLevel.Debug, "Error loading manifest! {0}", io.Message);
                        newfilemanifestfound = false;
                    }
                }

            }

            // Without a new manifest nothing is written, forced or not.
            if (!newfilemanifestfound)
            {
                base.Logger.LogMessage(MsrLogLevel.Debug, "No manifest was found or no new manifest was found.");
                base.Logger.LogMessage(MsrLogLevel.Debug, "WriteFiles Finished");
                return;
            }

            // Outside the window, without force or bypass, the run ends before any device work.
            if (!rebootSkipped && !force)
            {
                base.Logger.LogMessage(MsrLogLevel.Debug, "Outside of the time window for loading files.");
                base.Logger.LogMessage(MsrLogLevel.Debug, "WriteFiles Finished");
                return;
            }


            // Loaded again, and every descendant element is treated as one file entry.
            XDocument RemoteManifest = XDocument.Load(remoteDir + "\\FileWrite.xml");
            IEnumerable<XElement> elements = RemoteManifest.Elements().Descendants();
            foreach (XElement eyl in elements)
            {
                // Determine the attached device type and firmware version
                
                
                int count = 0;
                // Up to 10 attempts, 6 seconds apart, to find the reader, repeated for each entry;
                // about a minute at worst per entry.
                while (count < 10)
                {
                    MsrLibKernel.FindDevice( this.LaneId, true );
                    if (Device != null)
                    {
                        break;
                    }
                    else
                    {
                        UpdateUIDeviceState(DeviceState.DeviceBusy);
                        Thread.Sleep(6000);
                    }
                    count++;
                }

                // The firmware type code is matched against deviceName and the firmware version is
                // compared as hex below; either one missing ends the whole run.
                if (Device != null)
                {
                    devid = Device.Properties.FirmwareTypeCode;
                    
                    if (string.IsNullOrEmpty(devid))
                    {
                        UpdateUIDeviceState(DeviceState.NoDevice);
                        UpdateUIDeviceState(DeviceState.Closed);
                        base.Logger.LogMessage(MsrLogLevel.Normal, "Unable to determine the device type!");
                        base.Logger.LogMessage(MsrLogLevel.Debug, "WriteFiles Finished");
                        return;
                    }

                    typeid = Device.Properties.FirmwareVersion;
                    if (typeid == null)
                    {
                        UpdateUIDeviceState(DeviceState.NoDevice);
                        UpdateUIDeviceState(DeviceState.Closed);
                        base.Logger.LogMessage(MsrLogLevel.Normal, "Unable to determine the firmware version on the device!");
                        base.Logger.LogMessage(MsrLogLevel.Debug, "WriteFiles Finished");
                        return;
                    }
                }
                else
                {
                    UpdateUIDeviceState(DeviceState.NoDevice);
                    UpdateUIDeviceState(DeviceState.Closed);
                    base.Logger.LogMessage(MsrLogLevel.Normal, "No device attached");
                    base.Logger.LogMessage(MsrLogLevel.Debug, "WriteFiles Finished");
                    return;
                }

                // The reboot flags are reset per entry, but correctdevice, the version bounds and
                // the file name are not, so an entry lacking one of those attributes keeps the
                // previous entry's value.
                reboot = false;
                rfile = false;
                // Entries without attributes are skipped, though the device lookup above has
                // already run for them.
                if (!eyl.HasAttributes)
                    continue;
                // Type file or firmware sets reboot, rfile sets rfile, and WriteTheFile gets a
                // reboot when either is set.
                foreach (XAttribute at in eyl.Attributes())
                {
                    if (at.Name == "deviceName" && at.Value.Equals(devid))
                        correctdevice = true;

                    if (at.Name == "deviceName" && !at.Value.Equals(devid))
                        correctdevice = false;

                    if (at.Name == "minVersion")
                    {
                        currver = at.Value;
                    }
                    if (at.Name == "maxVersion")
                    {
                        maxver = at.Value;
                    }
                    if (at.Name == "type")
                    {
                        switch (at.Value)
                        {
                            case "file":
                                reboot = true; break;
                            case "firmware":
                                reboot = true; break;
                            case "rfile":
                                rfile = true; break;
                            case "ifile":
                                if (!reboot)
                                    reboot = false; break;
                        }
                    }
                    if (at.Name == "fileName")
                    {
                        actualFileName = at.Value;
                    }

                }
                // Existence is checked on the upper-cased name in the remote directory.
                currentFileInfo = new FileInfo(Path.Combine(remoteDir, actualFileName.ToUpper()));
                // Determine if the version needs to be updated or is wrong.
                try
                {
                    // Versions are hex: minVersion "1A" is 26, device "1B" is 27, maxVersion "20"
                    // is 32, so that entry applies. A value that does not parse, null included,
                    // becomes 0, so a maxVersion of 0 excludes any device version above 0.
                    int.TryParse(currver, NumberStyles.HexNumber, hexFormat, out minrbaversion);
                    int.TryParse(maxver, NumberStyles.HexNumber, hexFormat, out maxrbaversion);
                    int.TryParse(typeid, NumberStyles.HexNumber, hexFormat, out actrbaversion);
                }
                catch
                {
                    base.Logger.LogMessage(MsrLogLevel.Debug, "Unable to parse rba versions");
                }

                // Written only when the file exists, the device version is within min and max
                // inclusive, and deviceName matched.
                if (currentFileInfo.Exists && minrbaversion <= actrbaversion
                    && !(actrbaversion > maxrbaversion) && correctdevice)
                {
                    // A .tgz archive is checked entry by entry, and the whole archive is written
                    // once on the first entry that differs.
                    if (currentFileInfo.Extension.ToLower().Equals(".tgz"))
                    {
                        using (FileStream fs = File.OpenRead(remoteDir + "\\" + actualFileName))
                        {
                            var entries = TgzScanner.ReadTgz(fs);
                            foreach(var e in entries)
                            {
                                // The reader answers with a status char, size and CRC32 text for
                                // the path under /HOST/; the code treats status '0' as found.
                                object[] findResult = (object[])Ioctl(RBA_FIND_FILE, new object[] { "/HOST/" + e.Filename, "crc32" });

                                char fstat = (char)findResult[0];
                                long filesize = (long)findResult[1];
                                string crc32 = (string)findResult[2];

                                bool found = (fstat == '0');

                                // update not needed if file exists and CRC matches and file size matches.
                                tgzUpToDate = ((e.Crc32Hex == crc32) && found && (e.Size == filesize));

                                // Check to see if the size and CRC match the file supplied
                                if (!tgzUpToDate)
                                {
                                    // One differing entry is enough; the loop stops after the
                                    // write.
                                    WriteTheFile(remoteDir, actualFileName, (reboot || rfile));
                                    break;
                                }
                            }
                            // Logged as skipped when the loop ended on a matching entry, which
                            // after a full pass means every entry matched.
                            if (tgzUpToDate)
                                base.Logger.LogMessage(MsrLogLevel.Debug, "Skipping " + actualFileName + " it already exists on the device");
                        }
                    }
                    else
                    {
                        // Plain files are looked up under /HOST/ with the name exactly as given in
                        // the manifest.
                        object[] findResult = (object[])Ioctl(RBA_FIND_FILE, new object[] { "/HOST/" + actualFileName, "crc32" });

                        char fstat = (char)findResult[0];
                        long filesize = (long)findResult[1];
                        string crc32 = (string)findResult[2];

                        bool found = (fstat == '0');
                        bool upToDate = false;
                        // update not needed if file exists and CRC matches and file size matches.
                        byte[] fileInformation = File.ReadAllBytes(remoteDir + "\\" + actualFileName);

                        // Local CRC32 as eight lowercase hex digits, started from 0, compared as
                        // text with the reader's value, together with found and the byte size.
                        upToDate = ((WelsaLor.Util.PubDomCrc32.UpdateCrc32(0, fileInformation, 0, fileInformation.Length).ToString("x8") == crc32) && found && (currentFileInfo.Length == filesize));

                        // Check to see if the size and CRC match the file supplied
                        if (!upToDate)
                        {
                            WriteTheFile(remoteDir, actualFileName, (reboot || rfile));
                        }
                        else
                            base.Logger.LogMessage(MsrLogLevel.Debug, "Skipping " + actualFileName + " it already exists on the device");


                    }
                }

            }
            if (newfilemanifestfound)
            {

                base.Logger.LogMessage(MsrLogLevel.Debug, "Manifest was copied from the remote location to the local cache");
                // The processed manifest becomes the cached copy, so the next comparison sees no
                // difference until the remote one changes.
                File.Copy(remoteDir + "\\FileWrite.xml", remoteUpdateDir + "\\FileWrite.xml" , true);
                // A dated copy named by local time to the millisecond, as yyyyMMddHHmmssfff, which
                // the cleanup above later ages out.
                File.Copy(remoteUpdateDir + "\\FileWrite.xml", runFileDir + "\\FileWrite_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".xml");
            }
            
            base.Logger.LogMessage(MsrLogLevel.Debug, "WriteFiles Finished");
        }

        /// <summary>
        /// Reads the update file whole, sends it to this lane's reader through RBA_WRITE_FILES with
        /// display and progress options, and on status 0 waits for the reader to come back: after
        /// every .ogz file, and otherwise only when reboot is true. Errors are logged with Closed
        /// sent; success leaves DeviceBusy for the caller's Finished.
        /// </summary>
        private void WriteTheFile(string remoteUpdateDir, string filename, bool reboot)
        {
            // Update the states of the lane
            UpdateUIDeviceState(DeviceState.DeviceBusy);
            IMsrDeviceInstance myDevice = null;
            // If this lane or its device is missing, nothing is written and no error is logged.
            MsrDeviceLane lane = MsrLibKernel.GetLane(LaneId, false);
            Hashtable info2 = new Hashtable();
            // Option table for the write ioctl; the file name on the reader is upper-cased.
            info2["filename"] = filename.ToUpper();
            info2["unpack"] = true;

            try
            {
                // Writing the file to the device...
                byte[] buffer;
                // Opens the upper-cased name, the same one WriteRBAFiles checked for existence.
                using (FileStream f = new FileStream(remoteUpdateDir + "\\" + filename.ToUpper(), FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    buffer = new byte[(int)f.Length];

                    int len = 0;
                    // Read may return fewer bytes than asked, so reading repeats until the buffer
                    // is full.
                    while (len < buffer.Length)
                    {
                        // read from file into buffer
                        int read = f.Read(buffer, len, buffer.Length - len);
                        len += read;
                    }
                }


                // Contents plus on-reader display, a progress delay of 500 and a FileWriteProgress
                // sink that logs to this lane.
                info2["contents"] = buffer;
                info2["usedisplay"] = true;
                info2["progressdelay"] = 500;
                info2["events"] = new FileWriteProgress(base.Logger);

                if (lane != null)
                {
                    myDevice = lane.Device;
                    if (myDevice != null)
                    {
                        // The ioctl returns a Hashtable whose status entry is 0 on success.
                        Hashtable result = (Hashtable)myDevice.Ioctl(RBA_WRITE_FILES, info2);

                        if ((int)(result["status"]) == 0)
                        {
                            base.LogMessage(MsrLogLevel.Low, "Successfully wrote " + info2["filename"] + " to the device");
                            // The file has been written to the device,
                            // wait for the device to come back.
                            if (new FileInfo(remoteUpdateDir + "\\" + filename).Extension.ToLower().Equals(".ogz"))
                            {
                                // No Reboot call for .ogz: the code waits up to 120000 ms for the
                                // reader to detach, then tries up to 20 finds 6 seconds apart.
                                UpdateUIDeviceState( DeviceState.DeviceBusy );
                                WaitForDetach( myDevice, 120000 );
                                for (int attempt = 0; attempt < 20; attempt++)
                                {
                                    MsrLibKernel.FindDevice( lane.LaneId, true );
                                    if (lane.Device != null)
                                    {
                                        break;
                                    }
                                    Thread.Sleep(6000);
                                }
                            }
                            else
                            {
								// Other files restart the reader only when reboot is true, then
								// wait the same way.
								if( reboot ) {
                                	UpdateUIDeviceState( DeviceState.DeviceBusy );
                                	lane.Device.Reboot();
                                	WaitForDetach( myDevice, 120000 );
                                	for (int attempt = 0; attempt < 20; attempt++) {
										MsrLibKernel.FindDevice( lane.LaneId, true );
										if (lane.Device != null) {
											break;
										}
										Thread.Sleep(6000);
									}
								}
                            }
                        }
                        else
                        {
                            // A nonzero status sends Closed and is logged; nothing is thrown.
                            UpdateUIDeviceState(DeviceState.Closed);
                            LogMessage(MsrLogLevel.Normal, "Failed to write " + info2["filename"] + " to the device");
                        }

                    }
                }
            }
            catch (Exception o)
            {
                UpdateUIDeviceState(DeviceState.Closed);
                base.Logger.LogMessage(MsrLogLevel.Debug, "Error updating MSR device files: " + o.Message);
            }

        }

        /// <summary>
        /// Blocks until the device raises its disconnect callback or timeoutMs passes, returning
        /// true on disconnect. A null or already disconnected device returns true at once, and a
        /// timeout of zero or less returns false.
        /// </summary>
        public bool WaitForDetach(IMsrDeviceInstance dev, int timeoutMs) {
            if ((dev == null) || (dev.Disconnected))
                return true;

            if (timeoutMs <= 0)
                return false;

            object lockobj = new object();
            ManualResetEvent evt = new ManualResetEvent( false );

            // The callback can run after the wait has ended; the lock and the null check keep it
            // from setting an event that is already closed.
            dev.AfterDisconnect((object sender, EventArgs e) =>
            {
                lock (lockobj)
                {
                    if (evt != null)
                        evt.Set();
                }
            });
            
            // WaitOne returns false when the time runs out before the disconnect.
            bool rv = evt.WaitOne(timeoutMs, false);

            lock (lockobj)
            {
              evt.Close();
              evt = null;
            }

            return rv;
        }

        /// <summary>
        /// Ends a payment operation that timed out or lost its connection. sender is the timer
        /// state when _syncTimer fires, or the text "dropped" or "noToken", and its ToString picks
        /// the UI state and abort reason. Both branches stop the timer, abort the operation, and on
        /// the compared reader type show a message form for 5 seconds; they differ in their reasons
        /// and in filling _transState when an approval code exists.
        /// </summary>
        public virtual void ReversalTimeout(object sender, IMsrPaymentOperation op ) {
            Type t = sender.GetType();

            try
            {
                if (t.FullName.Equals("System.String"))
                {
                    String temp = sender.ToString();
                }
            }
            catch
            { }
            if (string.IsNullOrEmpty(_transres.ApprovalCode))
            {
                // An AutoResetEvent's ToString is its full type name, which is how a timer firing
                // is told apart from the text senders.
                if (sender.ToString().Equals("System.Threading.AutoResetEvent"))
                    UpdateUIDeviceState(DeviceState.LaneTimeout);
                else
                    UpdateUIDeviceState(DeviceState.ErrorRetry);

                UpdateUIDeviceState(DeviceState.Closed);
                // Stops further firings, so the callback acts once per arming.
                _syncTimer.Change(-1, -1);
                if (sender.ToString().Equals("System.Threading.AutoResetEvent"))
                    op.RequestAbort("Lane Timeout");
                else if (sender.ToString().Equals("noToken"))
                    op.RequestAbort("Token Error");
                else if (sender.ToString().Equals("dropped"))
                    op.RequestAbort("Communication Dropped - Nothing to Reverse");
                // RequestAbort with the reason comes first where a reason matches; Abort follows
                // for every sender.
                op.Abort("That's all folks!");

                // On the compared reader type the lane is looked up again and a message form shows
                // Timeout or a communication error for 5 seconds before it is aborted; a form
                // error is only logged.
                if ((msrType != null) && (msrType.Equals("ingenico")))
                {
                    //Device Lane
                    MsrDeviceLane laneRTO = MsrLibKernel.GetLane(_transres.LaneId, true);
                    MsrLibKernel.FindDevice(_transres.LaneId);
                    IMsrDeviceInstance myDeviceRTO = laneRTO.Device;

                    UserInputOptions uiRTO = new UserInputOptions();
                    if (sender.ToString().Equals("System.Threading.AutoResetEvent"))
                    {
                        uiRTO.CustomFormParameters = new FormTextOverride[] { new FormTextOverride("PROMPTLINE1", "Timeout") };
                    }
                    else
                    {
                        uiRTO.CustomFormParameters = new FormTextOverride[] { new FormTextOverride("PROMPTLINE1", "Communication Error, Try Again") };
                    }
                    uiRTO.CustomForm = "MSG.K3Z";
                    uiRTO.Mode = UserInputMode.Immediate;

                    try
                    {
                        IMsrUserInputOperation ui10 = myDeviceRTO.OpenUserInputOperation(uiRTO);
                        ui10.Begin();
                        System.Threading.Thread.Sleep(5000);
                        ui10.Abort("Timout override complete");
                    }
                    catch (Exception e)
                    {
                        base.Logger.LogMessage(MsrLogLevel.Normal, "Unable to raise timeout form " + e.Message);
                    }
                }


            }
            else
            {
                if (sender.ToString().Equals("System.Threading.AutoResetEvent"))
                    UpdateUIDeviceState(DeviceState.LaneTimeout);
                else
                    UpdateUIDeviceState(DeviceState.ErrorRetry);

                UpdateUIDeviceState(DeviceState.Closed);
                _syncTimer.Change(-1, -1);

                // The approved transaction's identity fields are copied into _transState before
                // aborting.
                _transState.RequestID = _transres.RequestId;
                _transState.StoreId = _transreq.StoreId;
                _transState.TerminalId = _transreq.TerminalId;
                _transState.ProductName = _prodName;
                _transState.ProductVersion = _prodVersion;
                if (sender.ToString().Equals("System.Threading.AutoResetEvent"))
                    op.RequestAbort("Lane Timeout with Reversal");
                else if (sender.ToString().Equals("noToken"))
                    op.RequestAbort("Token Error - Transaction Reversed");
                else if (sender.ToString().Equals("dropped"))
                    op.RequestAbort("Communication Dropped - Transaction Reversed");
                op.Abort("That's all folks!");

                if ((msrType != null) && (msrType.Equals("ingenico")))
                {
                    //Device Lane
                    MsrDeviceLane laneRTO = MsrLibKernel.GetLane(_transres.LaneId, true);
                    MsrLibKernel.FindDevice(_transres.LaneId);
                    IMsrDeviceInstance myDeviceRTO = laneRTO.Device;

                    UserInputOptions uiRTO = new UserInputOptions();
                    if (sender.ToString().Equals("System.Threading.AutoResetEvent"))
                    {
                        uiRTO.CustomFormParameters = new FormTextOverride[] { new FormTextOverride("PROMPTLINE1", "Timeout") };
                    }
                    else
                    {
                        uiRTO.CustomFormParameters = new FormTextOverride[] { new FormTextOverride("PROMPTLINE1", "Communication Error, Try Again") };
                    }
                    uiRTO.CustomForm = "MSG.K3Z";
                    uiRTO.Mode = UserInputMode.Immediate;

                    try
                    {
                        IMsrUserInputOperation ui10 = myDeviceRTO.OpenUserInputOperation(uiRTO);
                        ui10.Begin();
                        System.Threading.Thread.Sleep(5000);
                        ui10.Abort("Timout override complete");
                    }
                    catch (Exception e)
                    {
                        base.Logger.LogMessage(MsrLogLevel.Normal, "Unable to raise timeout form " + e.Message);
                    }
                }

            }


        }



        /// <summary>
        /// Callback of _sigtimer: when the sender is the timer state it reports LaneTimeout then
        /// Closed, stops the timer and requests an abort of the signature operation; any other
        /// sender changes nothing.
        /// </summary>
        public virtual void SignatureTimeout(object sender, IMsrSigCapOperation op) {
            Type t = sender.GetType();

            try
            {
                if (t.FullName.Equals("System.String"))
                {
                    String temp = sender.ToString();
                }
            }
            catch
            { }
            if (sender.ToString().Equals("System.Threading.AutoResetEvent"))
            {
                UpdateUIDeviceState( DeviceState.LaneTimeout );
                _sigtimer.Change(-1, -1);
                UpdateUIDeviceState( DeviceState.Closed );
                
                op.RequestAbort("Timeout");

                UserInputOptions uiRTO = new UserInputOptions();
                uiRTO.CustomFormParameters = new FormTextOverride[] { new FormTextOverride("PROMPTLINE1", "Timeout") };
            }
            

        }

        /// <summary>
        /// Reverses the previous authorization through the processor using the request's RequestId,
        /// or the previous transaction's when the request names none.
        /// _transState, and _e when there was a failure, come from an earlier transaction on this
        /// lane; with no approved transaction before it, the void is refused. The returned
        /// request id is masked by Scrubber.Scrub with its 4 and 4 arguments, and the log line is
        /// masked the same way.
        /// </summary>
        private TransactionResponse DoVoid( TransactionRequest req ) {
            // Needs a processor and an approval code left by an earlier transaction on this lane.
            if( _proc == null || string.IsNullOrEmpty( _transres.ApprovalCode ) )
                return FillErrorResponse( null, "R", "3138", "No transaction to void" );
            TransactionResponse response = new TransactionResponse();
            // The request's own RequestId wins over the previous one.
            _transState.RequestID = req.RequestId ?? _transres.RequestId;
            _transState.StoreId = req.StoreId;
            _transState.TerminalId = req.TerminalId;
            _transState.ProductName = _prodName;
            _transState.ProductVersion = _prodVersion;
            // _e is null unless a failure was handled earlier on this lane.
            _proc.ReverseAuthorization( _transState, _e );
            String requestId = _transState.RequestID;
            base.Logger.LogMessage(MsrLogLevel.Low, "Voided Transaction for requestID" + Logging.Scrubber.Scrub(requestId,4,4));
            response.ApprovalCode = _transState.ApprovalCode;
            response.ApprovedAmount = _transState.ApprovedAmount;
            response.RequestId = Logging.Scrubber.Scrub(_transState.RequestID, 4, 4);
            return response;
        }


        /// <summary>
        /// Used alone for events other than FinalSWCD when returnAllEmvTags is false.
        /// </summary>
        private static readonly HashSet<int> ApprovedEmvTags = MakeHashSet(new int[] {
                    0x45,
                    0x50,
                    0x84,
                    0x8A,
                    0x91,
                    0x95,
                    0x9B,
                    0x9F10
                    });

        /// <summary>
        /// Used alone for FinalSWCD events when returnAllEmvTags is false.
        /// </summary>
        private static readonly HashSet<int> DeclinedEmvTags = MakeHashSet(new int[] {
                    0x45,
                    0x50,
                    0x5A,
                    0x82,
                    0x84,
                    0x8A,
                    0x95,
                    0x9A,
                    0x9B,
                    0x9C,
                    0x5F2A,
                    0x5F34,
                    0x9F03,
                    0x9F07,
                    0x9F0D,
                    0x9F0E,
                    0x9F0F,
                    0x9F10,
                    0x9F12,
                    0x9F1A,
                    0x9F26,
                    0x9F27,
                    0x9F34,
                    0x9F36,
                    0x9F37
                });

        /// <summary>
        /// Builds a set from the array; a repeated value is kept once.
        /// </summary>
        private static HashSet<int> MakeHashSet( int[] a ) {
            HashSet<int> hs = new HashSet<int>();
            foreach( int n in a ) {
                hs.Add( n );
            }
            return hs;
        }

        /// <summary>
        /// Replaces tr.ReceiptChipData with the event's chip elements whose tag is wanted, in their
        /// original order. An event without chip data leaves the response unchanged.
        /// </summary>
        private void MakeTags(TransactionResponse tr, MsrOperationEventArgs e)
        {
            if (e.ChipData == null) return;

            List<ChipDataElement> evec = new List<ChipDataElement>();
            HashSet<int> desired;

            // On by default, so either outcome returns the union of both lists.
            if (cfg.GetBoolSetting("returnAllEmvTags", true))
            {
                // A copy, so the union does not change the shared static set.
                desired = new HashSet<int>(ApprovedEmvTags);
                desired.UnionWith(DeclinedEmvTags);
            }
            else
            {
                // With the setting off only FinalSWCD uses the decline list; every other event,
                // timeouts and chip declines included, uses the approval list.
                if (e.EventType == MsrEventType.FinalSWCD)
                    desired = DeclinedEmvTags;
                else
                    desired = ApprovedEmvTags;
            }

            foreach (ChipDataElement d in e.ChipData)
            {
                if (desired.Contains(d.TagId))
                    evec.Add(d);
            }

            tr.ReceiptChipData = new ChipData(evec);
        }

        /// <summary>
        /// Offline approval needs store-and-forward enabled, no gift card by request, event or
        /// forced type, a type other than Payment, and an amount within the floor limit unless it
        /// is a return or void. Floor 50.00 with a 40.00 purchase passes, a 60.00 purchase fails,
        /// and a 60.00 return passes.
        /// </summary>
        private bool AllowOfflineApproval( MsrOperationEventArgs e) {
            return( !_transreq.DisableSAF &&
                _transreq.CardType != "gc" && e.CardType != "gc" && forcedCardType != "gc" &&
                _transreq.TransactionType != TransactionType.Payment && (( _transreq.FloorLimit >= _transreq.TransactionAmount) || _transreq.TransactionType == TransactionType.Return || _transreq.TransactionType == TransactionType.Void) );
        }

        /// <summary>
        /// Returns always suppress. Otherwise the request's QuickServeFloorLimit decides when
        /// present, else the lane's quickServeFloorLimit setting: with a limit of 25.00, 20.00
        /// suppresses and 30.00 does not.
        /// </summary>
        private bool SupressSignature() {
            if( _transreq.TransactionType == TransactionType.Return )
                return true;

            if( ( _transreq.QuickServeFloorLimit != null ) && ( _transreq.TransactionAmount <= _transreq.QuickServeFloorLimit.GetValueOrDefault() ) )
                return true;

            if ( (_transreq.QuickServeFloorLimit == null) && (_transreq.TransactionAmount <= _quickServeFloorLimit)) {
                return true;
            }

			return false;
        }

        /// <summary>
        /// Encodes the card data as a string and returns it to the 
        /// caller.
        /// </summary>
        /// <returns></returns>
        private string GetCardData( IMsrPaymentOperation op, MsrOperationEventArgs e ) {
			CardDataBlock c = new CardDataBlock();

			// Chip events without a card type report credit; swipes keep the device value, even
			// null.
			c[CardDataField.cardType] = (( e.CardType != null ) || ( !e.ChipMode )) ? e.CardType : "credit";
			c[CardDataField.encMode] = e.GetEncryptionModeString();
			c[CardDataField.msrType] = e.MsrType;
			c[CardDataField.accountType] = e.GetAccountTypeString();
			c[CardDataField.debitSequenceNumber] = e.PosSeqNum;
			c[CardDataField.encMode] = e.GetEncryptionModeString();
			c[CardDataField.entryMode] = e.GetEntryModeString();
			c[CardDataField.fallbackReason] = e.GetFallbackReasonString();
			c[CardDataField.hostControlData] = e.HostControlData;
			c[CardDataField.issuerScriptResults] = e.IssuerScriptResults;
			c[CardDataField.macValue] = e.Mac;
			c[CardDataField.msrControlData] = e.GetMsrDeviceDataString();
			c[CardDataField.track1e] = e.Track1Encrypted;
			c[CardDataField.track1len] = e.GetTrack1PlaintextLengthString();
			c[CardDataField.track2e] = e.Track2Encrypted;
			c[CardDataField.track2len] = e.GetTrack2PlaintextLengthString();
			c[CardDataField.track3] = e.Track3;
			c[CardDataField.tracke] = e.TrackBothEncrypted;
			c[CardDataField.trackKsn] = e.TrackKsn;

			// The language comes from the payment state, not from the event.
			PaymentState ps = op.PaymentState;
			c[CardDataField.languageCode] = ps.Language;
			
			return c.Serialize();
        }

        /// <summary>
        /// Tells the caller whether a card still sits in the reader before a new transaction. Only
        /// rba readers are asked; other drivers and a missing device give false.
        /// </summary>
        public bool UserMustRemoveCardBeforeTransaction(TransactionRequest treq)
        {
            // Signature-only and card-read requests never require card removal.
            if (treq.GetSignature)
                return false;

            if (treq.CardRead)
                return false;

            IMsrDeviceInstance dev = Device;

            if (dev == null)
                return false;

            // If the device is RBA, ask it whether a card is inserted
            
			if( dev.Properties.Driver == "rba" ) {
				// The ioctl result is cast to bool; any exception, a failed cast included, falls
				// through to false.
				try {
					return (bool) dev.Ioctl( IOCTL_RBA_GET_CARD_INSERTED, null );
				} catch( Exception ) {
					// Ignored
				}
			}

            return false;
        }

        /// <summary>
        /// Progress sink for file writes, logging through this lane's logger.
        /// </summary>
        public IRbaFileWriteEvents GetRbaFileWriteProgressObject() {
            return new FileWriteProgress( Logger );
        }

        /// <summary>
        /// Lets code outside the lane mark the device busy in the client UI.
        /// </summary>
        public void SetDeviceBusy() {
            UpdateUIDeviceState(DeviceState.DeviceBusy);
        }

        /// <summary>
        /// Reports the device as Closed to the client UI.
        /// </summary>
        public void SetDeviceFree() {
            UpdateUIDeviceState(DeviceState.Closed);
        }

	}
}
