/*
 * Drives a payment terminal over a byte-message link. Host requests (payments, card reads,
 * signature capture, custom forms, file writes) become messages built with Begin_v, and device
 * messages become operation events. Outgoing traffic goes through SendMessage to the comm manager.
 * Incoming traffic arrives on ProcessReceivedMessage, which dispatches on the first byte either to
 * the form/event handlers or to the packing-list file writer. A synchronous exchange installs a
 * one-shot predicate on the comm manager and blocks until a matching reply arrives or the wait
 * times out. A payment is a chain of device events and host responses held together by
 * per-transaction fields that ClearTransactionData resets, while _idle holds back new payments and
 * card reads until the device reports idle or is removed.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

using ObviRia;
using MsrLib;
using MsrLib.Fpe;
using MsrLib.Rba;
using MsrLib.Logging;
using OperaServiceLibrary.SyroLix;
using ChipTags = MsrLib.ChipTags;

#pragma warning disable 420 // using volatile with interlocked functions

namespace FpeLib
{

    /// <summary>
    /// Device driver on MsrDeviceDriverBase. The constants below are form, variable, event and EMV
    /// tag names that are sent to the device verbatim or compared against its messages.
    /// </summary>
    internal class FpeMsrDevice : MsrDeviceDriverBase
    {
        private const string FpeForm_CardRead = "cardread";
        private const string FpeVar_prompt = "prompt";
        private const int InitialTimeout = 5000;
        private const int DefaultTimeout = 5000;
        /// <summary>
        /// Separator byte that follows the file name in file-write records and sits between the
        /// command letter and its argument in the message PreInitialize sends. FSc and FSs hold the
        /// same value as a char and as a string.
        /// </summary>
        private const byte FS = 28;
        private const char FSc = '\u001C';
        private const string FSs = "\u001C";
        /// <summary>
        /// Status a get-variable datum must carry for GetVInformation to report its value; data
        /// with any other status are skipped.
        /// </summary>
        private const int GV_STATUS_SUCCESS = 48;
        private const string Var_cardType = "cardType";
        private const string Var_binName = "BIN.Name";
        private const string FpeVar_event = "event";
        private const string Var_serviceCode = "ServiceCode";
        private const string FpeVar_EmvStatus = "Emv.Status";
        private const string FpeVar_message = "message";
        private const string FpeVar_EmvStep = "Emv.Step";
        private const string FpeVar_SmartCardATR = "SmartCardATR";
        private const string FpeVar_sig = "sig";
        private const string FpeVar_Emvprompt1 = "Emv.prompt1";
        private const string FpeVar_debit_aid_list = "debit_aid_list";
        /// <summary>
        /// Values of the Emv.Step variable, which HandleEmvEvent dispatches on. The driver itself
        /// sends ContinueEmv, RemoveCard and CompleteEmv to move the device on; StartEmv, CLMSD and
        /// CLEMV are only compared against incoming messages.
        /// </summary>
        private const string EmvStep_StartEmv = "StartEmv";
        private const string EmvStep_ContinueEmv = "ContinueEmv";
        private const string EmvStep_RemoveCard = "RemoveCard";
        private const string EmvStep_CompleteEmv = "CompleteEmv";
        private const string EmvStep_CLMSD = "CLMSD";
        private const string EmvStep_CLEMV = "CLEMV";
        /// <summary>
        /// Values of the event variable that DoHandlePosPortalMessage switches on for normal-event
        /// messages. The plain and sensitive form-entry data events share one handler.
        /// </summary>
        private const string Event_cancel = "cancel";
        private const string Event_idle = "idle";
        private const string Event_transwipe = "tswipe";
        private const string Event_readswipe = "rswipe";
        private const string Event_authorize = "authorize";
        private const string Event_trans_signature = "tsig";
        private const string Event_FormEntry_data = "fedata";
        private const string Event_FormEntry_sensitiveData = "sfedata";
        private const string Event_FormEntry_cancel = "fecancel";
        /// <summary>
        /// Every payment message sets gc:begintrans to 1. gc:cleartrans is sent with the RemoveCard
        /// step when an EMV card is rejected as invalid.
        /// </summary>
        private const string FpeVar_begintrans = "gc:begintrans";
        private const string FpeVar_cleartrans = "gc:cleartrans";
        private const string CLEAR_TRANS_VALUE = "1";
        private const string FpeVar_e2eEncType = "e2eEncType";
        private const string FpeVar_maskAccountNumber = "maskAccountNumber";
        private const string FpeVar_entryMode = "entryMode";
        private const string FpeVar_next_form = "next_form";
        private const string FpeVar_cancel_form = "cancel_form";
        private const string FpeVar_back_form = "back_form";
        private const string FpeForm_InsertSwipeTap = "EMV_InsertCard";
        private const string FpeForm_Idle = "idle";
        private const string FpeForm_LaneClosed = "laneclosed";
        private const string FpeForm_Busy = "busy";
        private const string FpeForm_CardType = "cardtype";
        private const string FpeVar_busyMode = "busyMode";
        private const string FpeVar_FormEntry_data = "data";
        private const int n2 = 2;
        private const int n12 = 12;
        /// <summary>
        /// Codes handled by Ioctl; any other code falls through to the base implementation.
        /// </summary>
        public const int IOCTL_FPE_WRITE_FILE = 12648458;
        public const int IOCTL_FPE_WRITE_PACKAGE = 12648522;
        public const int IOCTL_FPE_RESTART_OS = 12648526;
        private const string FpeVar_fallback = "fallback";
        private const string FpeVar_fallback_value = "1";
        private const string FpeForm_Authorize = "authorize";
        private const string FpeForm_DebitPinEntry = "CARDPINENTRY";
        private const string FpeForm_PaymentEnd_NoSig = "payendnosig";
        private const string FpeForm_PaymentEnd_WithSig = "payendsig";
        /// <summary>
        /// Prompt ids placed in the message variable of the end-of-payment form. Which one is used
        /// depends on approval and on whether a signature is still expected.
        /// </summary>
        private const string PromptId_Approved = "{0003}";
        private const string PromptId_Declined = "{0007}";
        private const string PromptId_ApprovedPleaseSign = "{001A}";
        /// <summary>
        /// EQ11 values sent in ProcessEmvHostResponse, chosen by the host decision and its Offline
        /// flag. DeclineOnline is also put in EQ15 for returns, and ApproveEmvTransaction compares
        /// the signature-required tag against it.
        /// </summary>
        private const string EQ11_ApproveOnline = "00";
        private const string EQ11_DeclineOnline = "01";
        private const string EQ11_ApproveOffline = "02";
        private const string EQ11_DeclineOffline = "03";
        /// <summary>
        /// EMV tag variables read from device messages. EQ26 decides whether a signature is
        /// required, EQ05 carries three 10-character action codes, bit 0x02 of EQ07 controls
        /// whether ContinueEmv must be sent, and Encrypted.57 is copied as encrypted track 2 for
        /// chip reads.
        /// </summary>
        private const string FpeVar_EmvTag_SignatureRequired = "EMV.Tag.EQ26";
        private const string FpeVar_EmvTag_TerminalActionCodes = "EMV.Tag.EQ05";
        private const string FpeVar_EmvTag_EmvAutomationFlags = "EMV.Tag.EQ07";
        private const string FpeVar_EmvTag_EmvTagEncrypted57 = "EMV.Tag.Encrypted.57";

        /// <summary>
        /// Guards _r_filename and _r_triggered, which the packing-list write loop, the R-message
        /// handler and device removal all share.
        /// </summary>
        private readonly object _packinglist_SyncRoot = new object();
        /// <summary>
        /// Name of the next file the packing-list loop writes. It starts as PACKINGLIST and is
        /// replaced by the text after the first byte of each R message.
        /// </summary>
        private string _r_filename;
        /// <summary>
        /// Non-null only while IoctlWritePackingList runs. Each R message and device removal signal
        /// it to wake the loop.
        /// </summary>
        private AutoResetEvent _r_triggered;

        private static readonly System.Text.Encoding TextEncoding;

        /// <summary>
        /// Comm manager that runs the reading loop, writes messages and runs scheduled work such as
        /// host-response processing; it is disposed in Dispose.
        /// </summary>
        private readonly FpeCommManager dev;
        private readonly string devpath;
        private bool _initialized;
        /// <summary>
        /// Debit AID list fetched with the identity request. While it is null or empty, IsDebitAid
        /// treats no card as debit.
        /// </summary>
        private string _debit_aid_list;
        /// <summary>
        /// Second byte of the reply to the T command in PreInitialize. GetIdentity uses it only
        /// when the device does not report TerminalType.
        /// </summary>
        private char _terminalTypeCode;

        // Used by GetIdentity
        private static readonly byte[] GetIdentity_v_request;

        /// <summary>
        /// Signalled by SyncReplyHandler when a reply matches. It is also the lock object for
        /// SendMessageWaitReply, so only one synchronous exchange runs at a time.
        /// </summary>
        private ManualResetEvent _syncReply_event = new ManualResetEvent(false);

        /// <summary>
        /// Built lazily and shared by all instances. volatile makes a published reference visible
        /// to other threads; if two threads race, both build from the same fixed list and the last
        /// write is kept.
        /// </summary>
        private static volatile byte[] _vInformation_command;
        private static volatile Dictionary<string, MsrDeviceAttributeType> _attributeMap;

        /// <summary>
        /// Predicate and captured reply for the current synchronous exchange. When _oneShot is set,
        /// SyncReplyHandler detaches from the comm manager after the first match.
        /// </summary>
        Predicate<byte[]> _syncReply_match;
        byte[] _syncReply_reply;
        bool _oneShot;

        /// <summary>
        /// True from a message carrying SmartCardATR until an Emv.Step of RemoveCard arrives.
        /// EndEmvPayment uses it to decide between ending now and waiting for the card to be
        /// removed.
        /// </summary>
        bool _cardInserted;

        /// <summary>
        /// Thread running ProcessReceivedMessage; set while each message is handled and null
        /// between messages.
        /// </summary>
        Thread _rxThread;

        /// <summary>
        /// Set by GotoIdleScreen and cleared by HandleIdle. While it is set, an invalid-form notice
        /// is treated as having reached idle.
        /// </summary>
        bool _goingToIdleScreen;

        // Reset while a form that ends in the device's idle (the idle screen, a payment) is shown;
        // a payment or card read begins once it is set (or the device is removed), so that idle
        // does not end the new operation.
        readonly ManualResetEvent _idle = new ManualResetEvent(true);

        /// <summary>
        /// While non-null, receives every fire-event and get-variable value seen in incoming
        /// messages.
        /// </summary>
        NameValueCollection _variables;
        /// <summary>
        /// Chip data parsed from the message being handled, or null. It is cleared after each
        /// message so it never describes an older one.
        /// </summary>
        FpeChipDataParser _curChipData;
        /// <summary>
        /// Message being handled, and null between messages. FailEmvTransaction reads it to fill
        /// its failure event.
        /// </summary>
        PosPortalMessageData _vMessage;
        /// <summary>
        /// Set to NonEmv or Emv when an authorize event is raised. DoProcessHostResponse consumes
        /// it to choose how the host's answer is delivered.
        /// </summary>
        HostResponseMode _hostResponseMode;
        /// <summary>
        /// Created by BeginPayment and filled during the transaction with action codes and the
        /// payment-complete or failed details.
        /// </summary>
        PaymentState _paymentState;
        PaymentOptions _paymentOptions;
        /// <summary>
        /// Action HandleEmvRemoveCard takes when the device reports the card removed.
        /// </summary>
        RemoveCardAction _removeCardAction;
        /// <summary>
        /// Set by DoBeginPayment and cleared by CancelPayment or ClearTransactionData. Card-read
        /// callbacks continue the payment only while it is true.
        /// </summary>
        bool _inPayment;
        /// <summary>
        /// Records whether the last card-read event came from StartEmv (true) or from a swipe
        /// (false), so cb_EventComplete resumes the matching path.
        /// </summary>
        bool _emvCardRead;
        /// <summary>
        /// Prompt EndPayment shows when a deferred EMV ending runs after card removal.
        /// </summary>
        string _endPaymentPrompt;

        // Per-transaction info
        bool _signatureSuppressed;
        /// <summary>
        /// Card type and BIN name from the latest message that carried them; a blank BIN name is
        /// stored as null.
        /// </summary>
        string _cardType;
        string _binCardType;
        /// <summary>
        /// Fallback reason reported with non-EMV authorize events. EMV status codes set it, and a
        /// non-chip swipe resets it to NoFallback.
        /// </summary>
        FallbackMode _fallback;
        /// <summary>
        /// Set when host-updated options change the amount, so the next non-EMV message resends the
        /// amount once.
        /// </summary>
        bool _updated_amount;

        // Operations

        public override IMsrUserInputOperation OpenUserInputOperation(UserInputOptions options)
        {
            // Initialize builds the request before the operation becomes current, so an
            // unsupported mode or form parameter throws here rather than at begin.
            var op = new FpeUserInputOperation(this, options);
            op.Initialize();
            SetCurrentOperation(op);
            return op;
        }
        
        /// <summary>
        /// A form-entry event goes to a signature operation if one is current, otherwise to a
        /// user-input operation. With any other current operation it is dropped.
        /// </summary>
        void HandleFormEntryData(PosPortalMessageData data)
        {
            LogMessage(MsrLogLevel.Verbose, "EVENT: Form Entry");
            if (CurrentOperation is IMsrSigCapOperation)
            {
                LogMessage(MsrLogLevel.Verbose, "No, wait...");
                HandleSigCapData(data);
                return;
            }

            if (CurrentOperation is FpeUserInputOperation uiOp)
            {
                uiOp.ProcessFormResponse(data);
            }
        }

        private void HandleFormEntryCancel(PosPortalMessageData data)
        {
            LogMessage(MsrLogLevel.Verbose, "EVENT: Form Entry Cancel");

            // Reported as a UserCancel failure of whatever operation is current.
            var fields = new MsrOperationEventFields
            {
                EventType = MsrEventType.OperationFailed,
                NotificationType = MsrEventNotificationType.OneWay,
                Result = MsrOperationResult.UserCancel,
            };

            OnOperationEvent(fields);
        }

        public override MsrLib.IMsrSigCapOperation OpenSigCapOperation(SigCapOptions scrd)
        {
            var rval = new FpeSigCapOperation(this, scrd);
            SetCurrentOperation(rval);
            return rval;
        }

        /// <summary>
        /// Waits for the device to go idle first: a decline's end form shows its message for a
        /// moment, and the idle screen asked for at attach may not have answered yet.
        /// </summary>
        protected override MsrDevicePaymentOperation CreatePaymentOperation(PaymentOptions options)
        {
            _idle.WaitOne();
            return base.CreatePaymentOperation(options);
        }

        public override IMsrCardReadOperation OpenCardReadOperation(CardReadOptions options)
        {
            // Same wait as for payments: a card read cannot start until the device has reported
            // idle or been removed.
            _idle.WaitOne();
            return base.OpenCardReadOperation(options);
        }

        void HandleSigCapData(PosPortalMessageData data)
        {
            LogMessage(MsrLogLevel.Verbose, "EVENT: Sigcap data");

            // Reached only from HandleFormEntryData, after it has checked that the current
            // operation is a signature operation.
            FpeSigCapOperation op = (FpeSigCapOperation)CurrentOperation;

            MsrOperationEventFields fields = new MsrOperationEventFields();
            fields.NotificationType = MsrEventNotificationType.OneWay;

            string sigdata = data.Items[FpeVar_sig];
            // A null parse result is reported as a DeviceError failure with the message NoSigData.
            ISigCapData scd = FpeSigDataParser.ParseSigCapData(sigdata);
            if (scd == null)
            {
                fields.EventType = MsrEventType.OperationFailed;
                fields.Result = MsrOperationResult.DeviceError;
                fields.ErrorMessage = "NoSigData";
                LogMessage(MsrLogLevel.Error, "No sigcap data in response");
            }
            else
            {
                fields.EventType = MsrEventType.SignatureData;
                fields.Result = MsrOperationResult.Success;
                fields.SigCapData = scd;
            }

            OnOperationEvent(fields);
        }

        void HandleRMessage(byte[] message)
        {
            lock (_packinglist_SyncRoot)
            {
                if (_r_triggered != null)
                {
                    // The file name is every byte after the leading command byte, decoded with the
                    // shared text encoding.
                    _r_filename = TextEncoding.GetString(message, 1, message.Length - 1);
                    _r_triggered.Set();
                }
            }
        }

        protected override void OnDeviceRemoved()
        {
            base.OnDeviceRemoved();
            // Releases anyone waiting for idle and wakes the packing-list loop, whose while
            // condition then sees the removal and ends.
            _idle.Set();
            lock (_packinglist_SyncRoot)
            {
                if (_r_triggered != null)
                {
                    _r_triggered.Set();
                }
            }
        }
        
        /// <summary>
        /// Writes PACKINGLIST first, then writes whichever file each R message names. It stops only
        /// when the device is removed, and throws if 60 seconds pass without a new R message.
        /// </summary>
        object IoctlWritePackingList(object arg)
        {
            if (arg == null)
                throw new ArgumentNullException(nameof(arg));

            IFpePackingListWriter fpl = (IFpePackingListWriter) arg;

            lock (_packinglist_SyncRoot)
            {
                // Checked under the lock, so removal either comes first and throws here, or comes
                // after _r_triggered exists, in which case OnDeviceRemoved signals it.
                if (WasDeviceRemoved)
                    throw new MsrDeviceDisconnectedException();

                _r_filename = "PACKINGLIST";
                _r_triggered = new AutoResetEvent(false);
            }

            try
            {
                while (!WasDeviceRemoved)
                {
                    // The writer turns the requested name into the argument dictionary that
                    // DoFileWrite reads.
                    var arg2 = fpl.CreateFileWriteRequest(_r_filename);
                    DoFileWrite(arg2);

                    if (!_r_triggered.WaitOne(60000))
                    {
                        throw new Exception("Timed out waiting for next R command");
                    }
                }

                return null;
            }
            finally
            {
                // Cleared under the lock, so HandleRMessage and OnDeviceRemoved never signal an
                // event that has been closed.
                lock (_packinglist_SyncRoot)
                {
                    _r_triggered.Close();
                    _r_triggered = null;
                }
            }
        }

        /// <summary>
        /// Used by the IOCTL_FPE_WRITE_FILE method.
        /// </summary>
        private object IoctlWriteFile(object _arg)
        {
            var arg = (IDictionary) _arg;
            string filename = (string) arg["filename"];
            // A packing list needs the R-message loop, so its name is refused here; the match
            // ignores case.
            if ("PACKINGLIST".Equals(filename, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("You must use IOCTL_FPE_WRITE_PACKAGE to write a packing list file");
            }

            return DoFileWrite(arg);
        }

        /// <summary>
        /// Reads filename, contents, the optional timeout and progressdelay integers, and events
        /// from the dictionary. Null integers keep FileWriteOperation's defaults: a timeout chosen
        /// in SendFile and a 20 ms progress delay.
        /// </summary>
        private object DoFileWrite(IDictionary arg)
        {
            var fw = new FileWriteOperation(this);

            fw.Filename = (string)arg["filename"];
            fw.Contents = (byte[])arg["contents"];

            int? nullable = (int?)arg["timeout"];
            if (nullable != null)
            {
                fw.Timeout = nullable.Value;
            }

            nullable = (int?)arg["progressdelay"];
            if (nullable != null)
            {
                fw.ProgressDelay = nullable.Value;
            }

            var ev = (IRbaFileWriteEvents) arg["events"];
            fw.Events = ev;

            return fw.SendFile();
        }

        public override void RequestRead(CardReadOptions options)
        {
            RequestReadImpl(options);
        }

        public override void CancelRequestRead()
        {
            // Cancelling a read only returns the device to the idle screen; the idle event that
            // follows ends the busy state.
            GotoIdleScreen();
        }

        private void RequestReadImpl(CardReadOptions options)
        {
            // Missing options, or an empty prompt, fall back to the {swipe} prompt.
            if (options == null)
            {
                options = NullCardReadOptions;
            }

            string prompt = options.Prompt;
            if (string.IsNullOrEmpty(prompt))
            {
                prompt = "{swipe}";
            }

            var b = Begin_v();
            // Shows the card-read form with the prompt. The swipe result comes back as an rswipe
            // event, which HandleReadSwipe handles.
            b.GotoScreen(FpeForm_CardRead);
            b.SetVariable(FpeVar_prompt, prompt);
            SendMessage(b);
            SetStateBusy();
        }

        void HandleReadSwipe(PosPortalMessageData data)
        {
            RaiseCardReadEvent(data, false);
        }
        
        public FpeMsrDevice(FpeMsrDeviceCreateParams fpecp, MsrDeviceCreateParams cp)
            : base(cp)
        {
            // Disconnection of the underlying device is routed to OnDeviceRemoved.
            var dev = fpecp.Device;
            dev.Disconnected += devobj_Disconnected;

            devpath = fpecp.Device.DevicePath;

            this.dev = new FpeCommManager(fpecp.Device, fpecp.Pump, logShim);
        }

        private void devobj_Disconnected(object sender, EventArgs e)
        {
            OnDeviceRemoved();
        }

        static bool IsTReply(byte[] b)
        {
            return b.Length > 0 && b[0] == 'T';
        }

        static bool IsFReply(byte[] b)
        {
            return b.Length > 0 && b[0] == 'F';
        }

        /// <summary>
        /// Accepts a message only if it starts with v, parses as a VReply and every datum in it is
        /// a get-variable. A reply with no data passes.
        /// </summary>
        static bool IsGetVariableReply(byte[] b)
        {
            if (b.Length == 0 || b[0] != 'v')
                return false;

            PosPortalMessageData data = PosPortalMessageData.Parse(b);
            if (data.EventClass != PosPortalEventClass.VReply)
                return false;

            foreach (var datum in data.RawData)
            {
                if (datum.Type != FormDataType.GetVariable)
                    return false;
            }

            return true;
        }

        // -------------------------------------------------------------------------
        // Device methods
        // -------------------------------------------------------------------------


        public override void PreInitialize()
        {
            // Reading starts before the first command so the T reply can reach the synchronous
            // handler.
            dev.StartReading(ProcessReceivedMessage);

            LogMessage(MsrLogLevel.Verbose, "Trying to attach to FPE device: {0}", DevicePath);
            byte[] msg = SendMessageWaitReply("T", IsTReply, 5 * 1000);

            // A valid T reply is exactly two bytes, and its second byte is the terminal type code;
            // anything else counts as no device.
            if (msg == null || (msg.Length != 2))
            {
                LogMessage(MsrLogLevel.Error, "PreInitialize(): Device did not respond to 'T' command");
                throw new MsrFailureException("Device not responding to commands");
            }

            _terminalTypeCode = (char)msg[1];

            SendMessage("G" + (char)FS + "PS975");
        }

        private static string GetTerminalTypeName(char ch)
        {
            // Unknown codes give unknown_ followed by the code, so 'Z' gives unknown_Z.
            switch (ch)
            {
                case '5':
                    return "ICE_5K";
                case '6':
                    return "ICE_6K";
                case '7':
                    return "L4100";
                case 'C':
                    return "L4100g";
                case 'A':
                    return "L4200";
                case 'B':
                    return "L4250";
                case 'D':
                    return "M4100";
                case 'F':
                    return "L4150";
                case 'G':
                    return "L4150_PCI2";
                case 'H':
                    return "L5300";
                case 'I':
                    return "L5400";
                case 'J':
                    return "L5200";
                case 'K':
                    return "L5300_PCI3";
                case 'L':
                    return "L5200_PCI3";
                default:
                    return "unknown_" + ch;
            }
        }

        public override void GetIdentity(MsrDeviceProperties id)
        {
            id.Driver = "fpe";

            // Uses the request built once in the static constructor and waits up to 5 seconds for
            // a matching reply.
            byte[] reply = SendMessageWaitReply(GetIdentity_v_request, IsGetVariableReply, 5 * 1000);

            if (reply == null)
            {
                throw new MsrFailureException("No response to 'v' command");
            }

            PosPortalMessageData ppmd = PosPortalMessageData.Parse(reply);

            // The device's TerminalType variable takes priority; the mapping of the T-reply code
            // is used only when that variable is absent.
            string instrumentCode =
                ppmd.Items["TerminalType"] ??
                GetTerminalTypeName(_terminalTypeCode);

            id.AppProduct = instrumentCode;
            id.FirmwareTypeCode = "fpe-" + instrumentCode;
            id.AppSerialNumber = ppmd.Items["SerialNumber"];

            // Take advantage of the existing GetIdentity "v" request to get the supported AID list too.
            _debit_aid_list = ppmd.Items[FpeVar_debit_aid_list];
        }

        public override void Initialize(bool laneOpen)
        {
            // Start shows the lane-closed form first; the idle screen follows only when the lane
            // is open.
            Start();
            if (laneOpen)
                LaneOpen();
            _initialized = true;
        }

        void GetVInformation(List<MsrDeviceAttribute> lst, IFormatProvider prov)
        {
            // On a timeout the reply is null and the list is left unchanged.
            byte[] reply = SendMessageWaitReply(GetVInformationCommand(), IsGetVariableReply, 10 * 1000);

            if (reply == null)
            {
                return;
            }

            var lookup = GetAttributeMap();

            PosPortalMessageData ppmd = PosPortalMessageData.Parse(reply);

            foreach (var d in ppmd.RawData)
            {
                // NOTE: deliberately ignoring New* values in response
                if (d.Type != FormDataType.GetVariable)
                    continue;
                if (d.Status != GV_STATUS_SUCCESS)
                    continue;

                MsrDeviceAttributeType ty;
                // Unknown names are logged and skipped rather than failing the whole fetch.
                if (lookup.TryGetValue(d.Name, out ty))
                {
                    lst.Add(new MsrDeviceAttribute(prov, ty, d.Value));
                }
                else
                {
                    LogMessage(MsrLogLevel.Warning, "Ignoring unexpected variable in response: '{0}'", d.Name);
                }
            }
        }

        static byte[] GetVInformationCommand()
        {
            var cmd = _vInformation_command;
            if (cmd == null)
            {
                // Names requested from the device. Each one has an entry in CreateAttributeMap, so
                // every successful value in the reply maps to an attribute.
                var attribs = new string[]
                {
                    "ApplicationVersion",    // ApplicationVersion
                    "AppName",               // AppName
                    "CTLS_Status",
                    "CurrentForm",
                    "EMV.LegacyMSD",
                    "EMVL2LibVersion",
                    "FirmwareID",
                    "IntelliHeadMSR.SN",
                    "IsStylusAttached",
                    "LCDBrightnessLevel",
                    "MCUVersion",
                    "Memory.microSD.Available",
                    "Memory.microSD.Total",
                    "Memory.NAND.Available",
                    "Memory.NAND.Total",
                    "Memory.SDRAM.Total",
                    "OSVersion",             // OsVersion
                    "PLVersion",
                    "RB2Version",
                    "SerialNumber",          // AppSerialNumber
                    "SREDMode",
                    "system.encMaxPacketSize",
                    "system.maxpacketsize",
                    "TerminalType",
                    "VolumeLevel",
                };

                var b = Begin_v();

                foreach (string item in attribs)
                {
                    b.GetVariable(item);
                }

                cmd = b.ToByteArray();

                _vInformation_command = cmd;
            }

            return cmd;
        }

        static Dictionary<string, MsrDeviceAttributeType> GetAttributeMap()
        {
            // Same lazy caching as GetVInformationCommand.
            var rval = _attributeMap;
            if (rval == null)
            {
                rval = CreateAttributeMap();
                _attributeMap = rval;
            }

            return rval;
        }

        static Dictionary<string, MsrDeviceAttributeType> CreateAttributeMap()
        {
            // Maps each of the 25 requested names to an attribute type. Four use the library's
            // predefined types; the rest get a class chosen here.
            return new Dictionary<string, MsrDeviceAttributeType>(25)
            {
                { "ApplicationVersion", MsrDeviceAttribute.AppVersion },
                { "AppName", MsrDeviceAttribute.AppName },

                { "CTLS_Status", new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "CTLS_Status") }, // MsrAttributes::eCTLS_Status
                { "CurrentForm", new MsrDeviceAttributeType(MsrDeviceAttributeClass.Status, "CurrentForm") },
                { "EMV.LegacyMSD", new MsrDeviceAttributeType(MsrDeviceAttributeClass.Status, "EMV.LegacyMSD") }, // MsrAttributes::eEMV_LegacyMSD
                { "EMVL2LibVersion", new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "EMVL2LibVersion") }, // MsrAttributes::eLibEmvVersion
                { "FirmwareID", new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "FirmwareID") },  // MsrAttributes::eFirmwareTypeCode
                { "IntelliHeadMSR.SN", new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "IntelliHeadMSR.SN") },
                { "IsStylusAttached", new MsrDeviceAttributeType(MsrDeviceAttributeClass.Status, "IsStylusAttached") }, // MsrAttributes::eIsStylusAttached
                { "LCDBrightnessLevel", new MsrDeviceAttributeType(MsrDeviceAttributeClass.Status, "LCDBrightnessLevel") }, // MsrAttributes::eLCDBrightnessLevel
                { "MCUVersion", new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "MCUVersion") },

                { "Memory.microSD.Available", new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "Memory.microSD.Available") },
                { "Memory.microSD.Total", new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "Memory.microSD.Total") },
                { "Memory.NAND.Available", new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "Memory.NAND.Available") },
                { "Memory.NAND.Total", new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "Memory.NAND.Total") },
                { "Memory.SDRAM.Total", new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "Memory.SDRAM.Total") },
                { "OSVersion", MsrDeviceAttribute.OsVersion },
                { "PLVersion", new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "PLVersion") }, // MsrAttributes::ePlLibVersion
                { "RB2Version", new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "RB2Version") },
                { "SerialNumber", MsrDeviceAttribute.SerialNumber },

                // Configuration
                { "SREDMode", new MsrDeviceAttributeType(MsrDeviceAttributeClass.Configuration, "SREDMode") }, // MsrAttributes::eSREDMode
                { "system.encMaxPacketSize", new MsrDeviceAttributeType(MsrDeviceAttributeClass.Configuration, "system.encMaxPacketSize") }, // MsrAttributes::esystem_encMaxPacketSize
                { "system.maxpacketsize", new MsrDeviceAttributeType(MsrDeviceAttributeClass.Configuration, "system.maxpacketsize") }, // MsrAttributes::esystem_maxpacketsize
                { "TerminalType", new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "TerminalType") },
                { "VolumeLevel", new MsrDeviceAttributeType(MsrDeviceAttributeClass.Status, "VolumeLevel") }, // MsrAttributes::eVolumeLevel
            };
        }

        public override MsrDeviceAttribute[] GetDeviceAttributes(IFormatProvider formatProvider)
        {
            List<MsrDeviceAttribute> lst = new List<MsrDeviceAttribute>();

            // Any failure during the fetch is logged, and whatever was collected before it is
            // returned instead of an exception.
            try
            {
                GetVInformation(lst, formatProvider);
            }
            catch (Exception e)
            {
                LogMessage(MsrLogLevel.Warning, "Ignoring exception while fetching v data: {0}", e);
            }

            return lst.ToArray();
        }

        // ======================================================================

        public override void Reboot()
        {
            var b = Begin_v();
            // Sets gc:shutdown to 1 and waits for no reply.
            b.SetVariable("gc:shutdown", "1");
            SendMessage(b.ToByteArray());
        }

        public override MsrDeviceFeatureStatus IsFeatureSupported(MsrDeviceFeature feature)
        {
            // Only numeric input and signature capture are reported as supported.
            switch (feature)
            {
                case MsrDeviceFeature.AlphaInput:
                    return MsrDeviceFeatureStatus.NotSupported;
                case MsrDeviceFeature.CardRead:
                    return MsrDeviceFeatureStatus.NotSupported;
                case MsrDeviceFeature.NumericInput:
                    return MsrDeviceFeatureStatus.Supported;
                case MsrDeviceFeature.SigCap:
                    return MsrDeviceFeatureStatus.Supported;
                case MsrDeviceFeature.UnsolicitedReads:
                    return MsrDeviceFeatureStatus.NotSupported;
                default:
                    return MsrDeviceFeatureStatus.Unknown;
            }
        }

        public override string DevicePath
        {
            get
            {
                return devpath;
            }
        }

        public override bool KeysNeeded
        {
            get { return false; }
        }

        public override bool LoadKeys(HostResponseData result)
        {
            throw new NotSupportedException();
        }

        public override bool BeginKeyExchange(bool force)
        {
            throw new NotSupportedException();
        }

        protected override void OnLaneOpenChanged(bool isOpen)
        {
            if (isOpen)
                LaneOpen();
            else
                LaneClosed();
        }

        public override void Dispose()
        {
            _syncReply_event.Close();

            dev.Dispose();
            base.Dispose();
        }

        // ----------------------------------------------------------------------
        // Virtual comm port handling
        // ----------------------------------------------------------------------

        private object _syncReply_syncRoot
        {
            // The reply event also serves as the lock object for synchronous exchanges.
            get { return _syncReply_event; }
        }

        void SetSyncReplyPredicate(Predicate<byte[]> pred, SyncReplyRepeat repeat)
        {
            // Reset before the handler is installed, so a signal left from an earlier exchange
            // cannot satisfy this one.
            _syncReply_event.Reset();
            _syncReply_match = pred;
            _oneShot = (repeat == SyncReplyRepeat.OneShot);
            dev.SynchronousHandler = SyncReplyHandler;
        }

        bool SyncReplyHandler(byte[] message)
        {
            // The predicate is read once into a local, so a concurrent change is never seen
            // halfway through.
            Predicate<byte[]> pred = _syncReply_match;
            if (pred != null && pred(message))
            {
                _syncReply_reply = message;
                _syncReply_event.Set();

                if (_oneShot)
                {
                    dev.SynchronousHandler = null;
                }
            }

            // Returns false for matched and unmatched messages alike.
            return false;
        }

        byte[] SendMessageWaitReply(string message, Predicate<byte[]> replyFilter)
        {
            return SendMessageWaitReply(message, replyFilter, 5 * 1000);
        }

        byte[] SendMessageWaitReply(string message, Predicate<byte[]> replyFilter, int timeoutMs)
        {
            var msgbytes = TextEncoding.GetBytes(message);

            return SendMessageWaitReply(msgbytes, replyFilter, timeoutMs);
        }

        /// <summary>
        /// Holds the lock for the whole exchange: clears the old reply, installs a one-shot
        /// predicate, sends, waits up to timeoutMs, then detaches the handler. It returns the
        /// matched reply, or null when the send fails or nothing matched in time; PreInitialize and
        /// GetIdentity treat null as an unresponsive device.
        /// </summary>
        byte[] SendMessageWaitReply(byte[] message, Predicate<byte[]> replyFilter, int timeoutMs)
        {
            lock (_syncReply_syncRoot)
            {
                _syncReply_reply = null;

                SetSyncReplyPredicate(replyFilter, SyncReplyRepeat.OneShot);
                if (!SendMessage(message))
                    return null;

                _syncReply_event.WaitOne(timeoutMs);

                // Detaching here also covers a timeout, when no match has removed the handler.
                dev.SynchronousHandler = null;

                return _syncReply_reply;
            }
        }

        private bool SendMessage(PosPortalMessageBuilder b)
        {
            return SendMessage(b.ToByteArray());
        }

        private bool SendMessage(string msg)
        {
            return SendMessage(msg, SendMessageOptions.None);
        }

        private bool SendMessage(byte[] msgbytes)
        {
            return SendMessage(msgbytes, SendMessageOptions.None);
        }
        
        private bool SendMessage(string msg, SendMessageOptions opts)
        {
            byte[] msgbytes = TextEncoding.GetBytes(msg);
            return dev.WriteMessage(msgbytes, 0, msgbytes.Length, opts);
        }

        private bool SendMessage(byte[] msgbytes, SendMessageOptions opts)
        {
            return dev.WriteMessage(msgbytes, 0, msgbytes.Length, opts);
        }

        private void ProcessReceivedMessage(byte[] message)
        {
            _rxThread = Thread.CurrentThread;
            // Dispatches on the first byte: one value goes to the form/event parser, the other to
            // the packing-list R handler, and any other message is ignored.
            switch (message[0])
            {
                case 118:
                    HandlePosPortalMessage(message);
                    break;
                case 82:
                    HandleRMessage(message);
                    break;
            }
            // Per-message state is cleared after every message so the next message's handlers
            // never read stale data.
            _vMessage = null;
            _curChipData = null;
            _rxThread = null;
        }

        private void SetCardInserted()
        {
            LogMessage(MsrLogLevel.Debug1, "Setting _cardInserted to true");
            _cardInserted = true;
        }

        private void SetCardRemoved()
        {
            LogMessage(MsrLogLevel.Debug1, "Setting _cardInserted to false");
            _cardInserted = false;
        }

        [Conditional("DEBUG")]
        void CheckMessageContext()
        {
        }

        private void HandlePosPortalMessage(byte[] msg)
        {
            // The parsed message is disposed as soon as handling returns.
            using (PosPortalMessageData ppmd = PosPortalMessageData.Parse(msg))
            {
                DoHandlePosPortalMessage(ppmd);
            }
        }

        private void DoHandlePosPortalMessage(PosPortalMessageData ppmd)
        {
            // Stored first so that the handlers called below, and FailEmvTransaction, can reach
            // this message.
            this._vMessage = ppmd;

            string launch_event = ppmd.Items[FpeVar_event];

            // Only fire-event and get-variable data are mirrored, and only when a collection has
            // been set.
            if (this._variables != null)
            {
                foreach (var d in ppmd.RawData)
                {
                    if (d.Type == FormDataType.FireEvent || d.Type == FormDataType.GetVariable)
                    {
                        _variables[d.Name] = d.Value;
                    }
                }
            }

            // Keep track of whether the lane is busy as well
            if (ppmd.Items[FpeVar_SmartCardATR] != null)
            {
                SetCardInserted();
            }
            else
            {
                // This visal.inf EMV step is only triggered when the card is physically removed.
                if (ppmd.Items[FpeVar_EmvStep] == EmvStep_RemoveCard)
                {
                    SetCardRemoved();
                }
            }

            // Invalid-form handling runs first; the event dispatch below still runs for the same
            // message.
            if (ppmd.InvalidForm)
            {
                HandleInvalidFormNotification(ppmd);
            }

            {
                string temp;

                // The BIN name and card type are updated only when the message carries them.
                if (ppmd.TryGetValue(Var_binName, out temp))
                {
                    this._binCardType = temp.NullIfBlank();
                }

                if (ppmd.TryGetValue(Var_cardType, out temp))
                {
                    this._cardType = temp;
                }

                // Chip data is parsed before dispatch so that PopulateCardDataFields can read it.
                if (ppmd.HasEmvData)
                {
                    _curChipData = FpeChipDataParser.ParseChipData(logShim, ppmd);
                }

                // Only normal events and EMV events are dispatched; unknown event names are
                // ignored.
                if (ppmd.EventClass == PosPortalEventClass.NormalEvent)
                {
                    switch (launch_event)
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
                        case Event_trans_signature:
                            HandleTransSig(ppmd);
                            break;
                        case Event_readswipe:
                            HandleReadSwipe(ppmd);
                            break;
                        case Event_FormEntry_sensitiveData:
                        case Event_FormEntry_data:
                            HandleFormEntryData(ppmd);
                            break;
                        case Event_FormEntry_cancel:
                            HandleFormEntryCancel(ppmd);
                            break;
                    }
                }
                else if (ppmd.EventClass == PosPortalEventClass.EmvEvent)
                {
                    HandleEmvEvent(ppmd);
                }
            }
        }

        private void HandleCancel(PosPortalMessageData unused)
        {
            LogMessage(MsrLogLevel.Verbose, "RAISE EVENT: OperationFailed: UserCancel");

            var fields = new MsrOperationEventFields
            {
                NotificationType = MsrEventNotificationType.OneWay,
                EventType = MsrEventType.OperationFailed,
                Result = MsrOperationResult.UserCancel
            };

            OnOperationEvent(fields);
        }

        private void HandleIdle(PosPortalMessageData unused)
        {
            // Reaching idle ends any transaction: state is cleared, the busy state ends, and
            // anyone waiting on _idle is released.
            ClearTransactionData();
            LogMessage(MsrLogLevel.Verbose, "Device is now idle");
            _goingToIdleScreen = false;
            SetStateIdle();
            _idle.Set();
        }

        // ======================================================================

        /// <summary>
        /// Begin building a "v" command.
        /// </summary>
        /// <returns></returns>
        private static PosPortalMessageBuilder Begin_v()
        {
            return PosPortalMessageBuilder.Create();
        }

        private void GotoIdleScreen()
        {
            // _idle is reset before the form change is sent, so a payment started right after this
            // waits for the idle event.
            _goingToIdleScreen = true;
            _idle.Reset();
            GotoScreen(FpeForm_Idle);
        }

        private void GotoScreen(string name)
        {
            PosPortalMessageBuilder b = PosPortalMessageBuilder.Create();

            b.GotoScreen(name);

            SendMessage(b.ToByteArray());
        }

        private void Start()
        {
            LogMessage(MsrLogLevel.Verbose, "FPE Starting");
            LaneClosed();
        }

        private void LaneClosed()
        {
            LogMessage(MsrLogLevel.Debug1, "FPE Lane Closed");
            GotoScreen(FpeForm_LaneClosed);
        }

        private void LaneOpen()
        {
            LogMessage(MsrLogLevel.Debug1, "FPE Lane Open");
            GotoIdleScreen();
        }

        private void SendPosPortalMessage(PosPortalMessageBuilder mb)
        {
            SendMessage(mb.ToByteArray(), SendMessageOptions.None);
        }

        private void HandleInvalidFormNotification(PosPortalMessageData ppmd)
        {
            // While going to idle, an invalid-form notice counts as reaching idle. Otherwise it
            // fails the current operation with InvalidForm and heads to idle; with no current
            // operation it is only logged.
            if (_goingToIdleScreen)
            {
                LogMessage(MsrLogLevel.Critical, "*** CRITICAL *** Got 'invalid form' notification from device while trying to go to the idle screen!");
                HandleIdle(ppmd);
            }
            else if (CurrentOperation != null)
            {
                var fields = new MsrOperationEventFields
                {
                    NotificationType = MsrEventNotificationType.OneWay,
                    EventType = MsrEventType.OperationFailed,
                    Result = MsrOperationResult.InvalidForm,
                };

                OnOperationEvent(fields);
                GotoIdleScreen();
            }
            else
            {
                LogMessage(MsrLogLevel.Warning, "*** WARNING *** Got 'invalid form' notification from device, but I'm not currently running an operation!");
            }
        }

        public override object Ioctl(int code, object arg)
        {
            switch (code)
            {
                case IOCTL_FPE_WRITE_FILE:
                    return IoctlWriteFile(arg);

                case IOCTL_FPE_WRITE_PACKAGE:
                    return IoctlWritePackingList(arg);

                case IOCTL_FPE_RESTART_OS:
                    // Sent without waiting for any reply; returns null.
                    SendMessage("@");
                    return null;
            }

            return base.Ioctl(code, arg);
        }

        /// <summary>
        /// Resets every per-transaction field; called when a payment begins and on every idle
        /// event.
        /// </summary>
        private void ClearTransactionData()
        {
            _hostResponseMode = HostResponseMode.None;
            _removeCardAction = RemoveCardAction.None;
            _inPayment = false;
            _paymentOptions = null;
            _cardType = null;
            _binCardType = null;
            _fallback = FallbackMode.NoFallback;
            _signatureSuppressed = false;
            _updated_amount = false;
            _emvCardRead = false;
        }

        // ----------------------------------------------------------------------
        // Payment commands
        // ----------------------------------------------------------------------

        public override PaymentState BeginPayment(PaymentOptions p)
        {
            // FIRST, clear all transaction state
            ClearTransactionData();

            // Now build the payment structure
            _paymentState = new PaymentState();
            // PaymentState records the original amount and mode. It is returned before the device
            // answers and filled in as events arrive.
            _paymentState.OriginalPaymentAmount = p.TenderAmount;
            _paymentState.PaymentMode = p.PaymentMode;

            // Now do it
            _paymentOptions = p;
            // Runs synchronously; an exception from building or sending is logged and rethrown to
            // the caller.
            ExecuteDoBeginPayment(null);

            // Done - return 
            return _paymentState;
        }

        public override void CancelPayment()
        {
            LogMessage(MsrLogLevel.Verbose, "CancelPayment() called, _inPayment = {0}", _inPayment);
            // Acts only during a payment. Clearing _inPayment first stops card-read callbacks from
            // continuing the payment.
            if (_inPayment)
            {
                _inPayment = false;
                GotoIdleScreen();
            }
        }

        /// <summary>
        /// Task wrapper that calls DoBeginPayment; reports errors
        /// </summary>
        private void ExecuteDoBeginPayment(object unused)
        {
            try
            {
                DoBeginPayment(_paymentOptions, null);
            }
            catch (Exception e)
            {
                LogMessage(MsrLogLevel.Error, "Error starting payment operation: {0}", e);
                throw;
            }
        }

        private void SetTenderAmount(PosPortalMessageBuilder b, decimal tenderAmount)
        {
            // Converts to minor units by multiplying by 100 and truncating toward zero: 12.34
            // gives 1234, and 12.345 also gives 1234.
            long amount = (long)(tenderAmount * 100);

            // Send the value as "implied decimal" (essentially, the value is in pennies).
            b.SetEmvTag(ChipTags.AmountAuthorisedNumeric, amount, n12);
        }

        /// <summary>
        /// Builds one message that opens a transaction, sets the transaction type and amounts, lets
        /// setup add variables, and shows the insert/swipe/tap form. Afterwards the driver is in a
        /// payment, not idle, and busy.
        /// </summary>
        private void DoBeginPayment(PaymentOptions p, Action<PosPortalMessageBuilder> setup)
        {
            PosPortalMessageBuilder b = Begin_v();

            // Every payment message starts with gc:begintrans set to 1.
            b.SetVariable(FpeVar_begintrans, "1");

            // Either an approve or a decline.
            // Approve online is the default EQ11 value, so we only have to explicitly set 
            // it for a decline.

            if (p.PaymentMode == PaymentMode.Return)
            {
                // 0x20 = "Authorization operation has ended in a refund"
                b.SetEmvEQTag("9C", "20");

                // Explicit decline online, pending possible downgrade to decline offline for non-EMV
                b.SetEmvEQTag("EQ15", EQ11_DeclineOnline);
            }
            else
            {
                // 0x00 = Purchase operation
                b.SetEmvEQTag("9C", "00");
            }

            // The tender amount goes in as the authorised amount; the other amount is always zero
            // here.
            SetTenderAmount(b, p.TenderAmount);

            b.SetEmvTag(ChipTags.AmountOtherNumeric, 0, n12);

            // ProcessInvalidSwipeCard uses setup to add its prompt to the restarted payment.
            if (setup != null)
            {
                setup(b);
            }

            b.GotoScreen(FpeForm_InsertSwipeTap);
            SendMessage(b.ToByteArray());

            _inPayment = true;
            _idle.Reset();
            SetStateBusy();
        }

        static bool IsChipCard(PosPortalMessageData data)
        {
            // A service code starting with 2 or 6 marks a chip card; a missing or empty service
            // code counts as not chip.
            string sc = data.Items[Var_serviceCode];
            if (string.IsNullOrEmpty(sc))
            {
                return false;
            }

            return sc[0] == '2' || sc[0] == '6';
        }

        void HandleTransSwipe(PosPortalMessageData data)
        {
            // A swipe flagged as fallback while no fallback reason is known is treated as
            // technical fallback.
            if (_fallback == FallbackMode.NoFallback && data.Items[FpeVar_fallback] == FpeVar_fallback_value)
            {
                // This should not happen
                LogMessage(MsrLogLevel.Critical, "Got fallback trans swipe, but no fallback mode is set! Defaulting to technical fallback.");
                _fallback = FallbackMode.Technical;
            }

            // A chip card swiped without fallback is ignored, so the user has to insert it. A
            // non-chip swipe clears any fallback.
            if (IsChipCard(data))
            {
                // It is a chip card
                if (_fallback == FallbackMode.NoFallback)
                {
                    LogMessage(MsrLogLevel.Debug1, "Ignoring swiped chip card during non-fallback");
                    return;
                }

                LogMessage(MsrLogLevel.Debug1, "Fallback swipe for chip card");
            }
            else
            {
                // Not a chip card - so there is no fallback 
                LogMessage(MsrLogLevel.Debug1, "Non-chip-card swiped");
                _fallback = FallbackMode.NoFallback;
            }

            // An invalid BIN restarts the payment with the invalid-card prompt.
            if (data.Items[Var_binName] == "invalid")
            {
                ProcessInvalidCard(false);
                return;
            }

            // With card-read events enabled, the host sees the card first and the payment
            // continues from cb_EventComplete.
            if (_paymentOptions.EnableCardReadEvent)
            {
                RaiseCardReadEvent(data, false);
            }
            else
            {
                ContinueAfterTransSwipe(data);
            }
        }

        void RaiseCardReadEvent(PosPortalMessageData data, bool emvMode)
        {
            // Card type precedence: the forced type (payment operations only), then the type from
            // the message or a debit AID, then the BIN name.
            var paymentOp = CurrentOperation is IMsrPaymentOperation;
            _emvCardRead = emvMode;

            var fields = new MsrOperationEventFields
            {
                EventType = MsrEventType.CardRead,
                NotificationType = MsrEventNotificationType.Informational
            };

            PopulateCardReadEventFields(fields, data);

            fields.CardType = (paymentOp ? _paymentOptions.ForceCardType : null) ?? fields.CardType ?? data.Items[Var_binName];
            // Only payment operations get callbacks, which let the host change options before the
            // payment continues.
            if (paymentOp)
            {
                // Enable new payment options
                var cb = new CardReadEventCallbacks(CurrentOperation, logShim);
                cb.UserData = data;
                cb.EventComplete += cb_EventComplete;
                fields.EventCallbacks = cb;
            }

            OnOperationEvent(fields);
        }

        /// <summary>
        /// Copies only the options the host actually set. A TenderAmount of 0, or one equal to the
        /// current amount, leaves the amount alone and does not set _updated_amount.
        /// </summary>
        void UpdatePaymentOptions(PaymentOptions po)
        {
            // This is only legal for V2 libs, when BeginPayment was called

            LogMessage(MsrLogLevel.Verbose, "Applying new payment options...");

            if (po.DccCurrencyScale != null)
                _paymentOptions.DccCurrencyScale = po.DccCurrencyScale;
            if (po.DccExchangeRate != null)
                _paymentOptions.DccExchangeRate = po.DccExchangeRate;
            if (po.DccCurrencyCode != null)
                _paymentOptions.DccCurrencyCode = po.DccCurrencyCode;

            // Display lines
            if (po.DisplayLines != null)
                _paymentOptions.DisplayLines = po.DisplayLines;

            // Card type
            if (po.ForceCardType != null && _paymentOptions.ForceCardType != po.ForceCardType)
            {
                _paymentOptions.ForceCardType = po.ForceCardType;
            }

            // Amount
            // May be EQUAL to zero if base values didn't change...
            if (po.TenderAmount != 0 && po.TenderAmount != _paymentOptions.TenderAmount)
            {
                _paymentOptions.TenderAmount = po.TenderAmount;
                _updated_amount = true;
            }

            if (po.ChipData != null)
                _paymentOptions.ChipData = po.ChipData;

            if (po.DeviceSpecificData != null)
                _paymentOptions.DeviceSpecificData = po.DeviceSpecificData;
        }

        void cb_EventComplete(MsrEventInternalCallbacks obj)
        {
            var cb = (CardReadEventCallbacks)obj;
            // Ignored unless the event completed and the payment is still running. It then resumes
            // the EMV or swipe path recorded by RaiseCardReadEvent, using the message saved in
            // UserData.
            if (cb.EventState == MsrEventState.Complete && _inPayment)
            {
                if (cb.NewPaymentOptions != null)
                    UpdatePaymentOptions(cb.NewPaymentOptions);

                if (_emvCardRead)
                {
                    ContinueAfterStartEmv((PosPortalMessageData)cb.UserData);
                }
                else
                {
                    ContinueAfterTransSwipe((PosPortalMessageData)cb.UserData);
                }
            }
        }

        void ContinueAfterTransSwipe(PosPortalMessageData data)
        {
            // A forced type takes priority over the BIN name; with neither, the user is asked for
            // the type.
            string useCardType = _paymentOptions.ForceCardType ?? data.Items[Var_binName];
            PosPortalMessageBuilder b = Begin_v();
            if (BeginNonEmvTransaction(b, useCardType))
            {
                SendMessage(b.ToByteArray());
            }
        }

        /// <summary>
        /// Adds to authmsg the steps for the card type and returns whether authmsg should be sent.
        /// Debit goes to PIN entry and then authorize, credit goes straight to authorize, and no
        /// type shows the card-type form. Invalid restarts the payment and returns false; any other
        /// type throws.
        /// </summary>
        bool BeginNonEmvTransaction(PosPortalMessageBuilder authmsg, string useCardType)
        {
            // An amount the host changed since the payment began is resent once, here.
            if (_updated_amount)
            {
                SetTenderAmount(authmsg, _paymentOptions.TenderAmount);
                _updated_amount = false;
            }

            // What's the plan here? Was there a user-submitted card type?
            if (useCardType != null)
            {
                // Yes, there's a user-submitted card type. Use it verbatim.
                LogMessage(MsrLogLevel.Debug1, "Need to run authorization request (forced or detected card type '{0}')", useCardType);
                authmsg.SetVariable(Var_cardType, useCardType);

                switch(useCardType)
                {
                    case "invalid":
                        ProcessInvalidCard(false);
                        return false;

                    case "debit":
                        {
                            authmsg.SetVariable(FpeVar_next_form, FpeForm_Authorize);
                            authmsg.SetVariable(FpeVar_cancel_form, FpeForm_Idle);
                            authmsg.GotoScreen(FpeForm_DebitPinEntry);
                            break;
                        }

                    case "credit":
                        {
                            authmsg.GotoScreen(FpeForm_Authorize);
                            // Submit authorize event now. The signature prompt will happen when the device tells us
                            // that the authorization was successful.
                            break;
                        }

                    default:
                        throw new MsrFailureException("Invalid card type", MsrOperationResult.DriverError);
                }
            }
            else
            {
                LogMessage(MsrLogLevel.Debug1, "Need to prompt user for card type");
                authmsg.SetVariable(FpeVar_cancel_form, FpeForm_Idle);
                authmsg.GotoScreen(FpeForm_CardType);
            }

            return true;
        }

        void ProcessInvalidCard(bool emvMode)
        {
            // Sends b2 twice, 300 ms apart. ForceCardType is cleared so the restarted transaction
            // does not take the invalid branch again.
            SendMessage("b2");
            Thread.Sleep(300);
            SendMessage("b2");
            _paymentOptions.ForceCardType = null;

            if (emvMode)
            {
                ProcessInvalidEmvCard();
            }
            else
            {
                ProcessInvalidSwipeCard();
            }
        }

        void ProcessInvalidSwipeCard()
        {
            // Make that a "invalid card type" and prompt again
            DoBeginPayment(_paymentOptions, delegate(PosPortalMessageBuilder b)
            {
                // The device-specific invalidCardTypeMessage overrides the default prompt id.
                var msg = (string)_paymentOptions.DeviceSpecificData["invalidCardTypeMessage"] ?? "{2017}";
                b.SetVariable(FpeVar_Emvprompt1, msg);
            });
        }

        /// <summary>
        /// Clears the transaction and asks for card removal, then sets the prompt in a second
        /// message. The restart happens in HandleEmvRemoveCard once the card is out.
        /// </summary>
        void ProcessInvalidEmvCard()
        {
            var msg = (string)_paymentOptions.DeviceSpecificData["invalidCardTypeMessage"] ?? "{2017}";
            PosPortalMessageBuilder b = Begin_v();

            b.SetVariable(FpeVar_cleartrans, "1");

            // Remove card soon
            b.SetVariable(FpeVar_EmvStep, EmvStep_RemoveCard);

            SendMessage(b.ToByteArray());

            b = Begin_v();
            b.SetVariable(FpeVar_Emvprompt1, msg);
            SendMessage(b.ToByteArray());

            _removeCardAction = RemoveCardAction.RestartTransaction;
        }

        void SetFallbackMode(FallbackMode fallbackMode)
        {
            _fallback = fallbackMode;
            LogMessage(MsrLogLevel.Verbose, "Setting fallback mode to {0}", fallbackMode);
        }

        /// <summary>
        /// Compares the card's DF name against the debit list; with no list, every card is
        /// non-debit.
        /// </summary>
        bool IsDebitAid(ChipData cd)
        {
            if (string.IsNullOrEmpty(_debit_aid_list))
                return false;
            return MsrLib.AidListCheck.IsAidOnList(cd.GetRawValue(ChipTags.DedicatedFileDFName), _debit_aid_list);
        }

        void PopulateCardDataFields(MsrOperationEventFields f, PosPortalMessageData data)
        {
            // The type from the message is overridden to debit when the chip's AID is on the debit
            // list.
            f.CardType = data.Items[Var_cardType];
            if (_curChipData != null)
            {
                f.ChipData = _curChipData.GetChipData();
                if (IsDebitAid(f.ChipData))
                {
                    f.CardType = "debit";
                }
            }

            // NOTE: "maskAccountNumber" is a PAN-formatted PAN -- but not always! It may have the 
            // characters "pad" added. PosPortalMessageData takes care of turning "pad" into underscores.
            f.PanMasked = data.Items[FpeVar_maskAccountNumber] ?? f.PanMasked;
            // Values missing from the message leave what the fields already held.
            f.EntryMode = data.Items[FpeVar_entryMode] ?? f.EntryMode;
        }

        void PopulateCardReadEventFields(MsrOperationEventFields f, PosPortalMessageData data)
        {
            PopulateCardDataFields(f, data);

            // Card-read events include protected data only when the message names an encryption
            // type, whereas payment events require one.
            string encType = data.Items[FpeVar_e2eEncType];
            if (encType != null)
            {
                // P2PE enabled
                PopulateP2PEData(f, data, encType);
            }
        }

        void PopulatePaymentEventFields(MsrOperationEventFields f, PosPortalMessageData data)
        {
            PopulateCardDataFields(f, data);

            string encType = data.Items[FpeVar_e2eEncType];
            // Payment events fail without an encryption type.
            if (encType == null)
            {
                // P2PE *must* be enabled at this point
                throw new MsrFailureException("e2eEncType missing", MsrOperationResult.DriverError);
            }

            PopulateP2PEData(f, data, encType);
        }

        void PopulateP2PEData(MsrOperationEventFields f, PosPortalMessageData data, string encMode)
        {
            // Only mode 4 is accepted: it marks the fields encrypted and fills masked and
            // encrypted tracks, KSNs and the PIN block. Mode 0 and any unknown mode throw.
            if (encMode == "0")
            {
                // "e2eDisable" -> P2PE should be mandatory
                throw new MsrFailureException("non-P2PE", MsrOperationResult.DeviceError);
            }
            else if (encMode == "4")
            {
                f.Encrypted = true;

                f.EncryptionMode = EncryptionMode.TripleDES;

                f.MsrType = "equinox";

                // Chip reads take masked track 2 and the masked PAN from chip tags; swipes take
                // their tracks from message variables.
                if (f.ChipData != null)
                {
                    // emv
                    f.Track2Masked = f.ChipData.GetStringValue(FpeChipDataParser.ChipTag_MaskedTrack2, ChipTags.Track2EquivalentFormatter.Instance);
                    f.PanMasked = f.ChipData.GetStringValue(FpeChipDataParser.ChipTag_MaskedPan, ChipTags.Track2EquivalentFormatter.Instance);
                    f.Track2Encrypted = data.Items[FpeVar_EmvTag_EmvTagEncrypted57];
                }
                else
                {
                    // swipe
                    f.Track1Masked = data.Items["Track1Data"];
                    f.Track2Masked = data.Items["Track2Data"];
                    f.Track1Encrypted = data.Items["encTrack1Data"];
                    f.Track2Encrypted = data.Items["encTrack2Data"];
                }

                f.TrackKsn = data.Items["DUKPTP2P.KSN"];
                f.PinBlock = data.Items["EncryptedPIN"];
                f.PinKsn = data.Items["ksn"];
            }
            else
            {
                LogMessage(MsrLogLevel.Error, "Invalid/unsupported e2eEncType: '{0}'", encMode);
                throw new MsrFailureException("unsupported P2PE encryption mode", MsrOperationResult.DriverError);
            }
        }

        private void HandleAuthorize(PosPortalMessageData data)
        {
            LogMessage(MsrLogLevel.Verbose, "EVENT: Swiped/CLMSD authorize");

            var fields = new MsrOperationEventFields
            {
                EventType = MsrEventType.Authorize,
                NotificationType = MsrEventNotificationType.ResponseRequired
            };

            // PopulatePaymentEventFields may overwrite this from the same variable, and it throws
            // when the message lacks an encryption type.
            fields.EntryMode = data.Items[FpeVar_entryMode];

            PopulatePaymentEventFields(fields, data);
            fields.TransactionAmount = _paymentOptions.TenderAmount;

            fields.FallbackReason = _fallback;

            // Any card type other than credit, including null, suppresses the signature.
            if (fields.CardType != "credit")
            {
                // signature is not required for non-credit-cards
                _signatureSuppressed = true;
            }

            // Marks the next host response as non-EMV before raising the event that asks for it.
            _hostResponseMode = HostResponseMode.NonEmv;
            OnOperationEvent(fields);
        }

        public override HostResponseStatus ProcessHostResponse(HostResponseData result)
        {
            // Asynchronously The Next Thing To Do after receiving a card
            dev.ScheduleApc(DoProcessHostResponse, result);
            // The response is processed later through the comm manager's scheduled work, so every
            // caller receives Pending.
            return HostResponseStatus.Pending;
        }

        void DoProcessHostResponse(object _result)
        {
            var result = (HostResponseData) _result;

            // The mode is read and cleared in one place, so a second response to the same
            // authorization finds None and throws.
            HostResponseMode mode = _hostResponseMode;
            _hostResponseMode = HostResponseMode.None;

            switch (mode)
            {
                case HostResponseMode.NonEmv:
                    ProcessNonEmvHostResponse(result);
                    break;
                case HostResponseMode.Emv:
                    ProcessEmvHostResponse(result);
                    break;
                default:
                    LogMessage(MsrLogLevel.Error, "ProcessHostResponse: Unknown mode {0}", mode);
                    throw new MsrFailureException("Invalid host response mode", MsrOperationResult.DriverError);
            }
        }

        void ProcessNonEmvHostResponse(HostResponseData result)
        {
            if (result.SuppressSignaturePrompt)
            {
                _signatureSuppressed = true;
            }

            // An accepted credit payment with no suppression shows approved-please-sign with the
            // signature form. An accepted debit payment shows approved with no signature. Any
            // decision other than ACCEPT shows declined, with no signature.
            bool sigExpected = !_signatureSuppressed;

            string prompt;
            if (result.Decision == "ACCEPT")
            {
                prompt = sigExpected ?
                    PromptId_ApprovedPleaseSign :
                    PromptId_Approved;
            }
            else
            {
                sigExpected = false;
                prompt = PromptId_Declined;
            }

            var fields = new MsrOperationEventFields();
            MsrEventUtil.FillPaymentCompleteEventFields(logShim, _paymentState, fields);
            // The completion event is raised before the end form is sent. The host's message, when
            // present, replaces the prompt id.
            OnOperationEvent(fields);

            EndPayment(result.Message ?? prompt, sigExpected);
        }

        void ProcessEmvHostResponse(HostResponseData result)
        {
            // Clears the pending CompleteEmv removal action, since the host answer now drives
            // completion.
            _removeCardAction = RemoveCardAction.None;

            if (result.SuppressSignaturePrompt)
            {
                _signatureSuppressed = true;
            }

            PosPortalMessageBuilder b = Begin_v();

            // An ACCEPT decision gives 00 online or 02 offline; any other decision gives 01 online
            // or 03 offline.
            if (result.Decision == "ACCEPT")
            {
                b.SetEmvEQTag("EQ11", result.Offline ? EQ11_ApproveOffline : EQ11_ApproveOnline);
            }
            else
            {
                b.SetEmvEQTag("EQ11", result.Offline ? EQ11_DeclineOffline : EQ11_DeclineOnline);
            }

            // Send batch of EMV tags; go online to complete the EMV txn
            if (result.ChipData != null)
            {
                // Chip tags from the host are forwarded unchanged.
                foreach (var tag in result.ChipData)
                {
                    b.WriteEmvTag(tag);
                }
            }

            // The device then finishes the chip transaction and reports a status, which
            // HandleEmvCompleteEmv handles.
            b.SetVariable(FpeVar_EmvStep, EmvStep_CompleteEmv);
            SendMessage(b.ToByteArray());
        }

        void EndPayment(string message, bool displaySig)
        {
            PosPortalMessageBuilder b = Begin_v();
            // A null message sets no message variable. next_form sends the device to idle after
            // the end form, which in turn produces the idle event.
            if (message != null)
                b.SetVariable(FpeVar_message, message);
            b.SetVariable(FpeVar_next_form, FpeForm_Idle);
            b.GotoScreen(displaySig ? FpeForm_PaymentEnd_WithSig : FpeForm_PaymentEnd_NoSig);
            SendMessage(b.ToByteArray());
        }

        void HandleTransSig(PosPortalMessageData data)
        {
            // Debit with cashback may prompt for signature here

            LogMessage(MsrLogLevel.Verbose, "EVENT: Trans Sig");

            // Signature data that fails to parse is ignored without raising any event.
            string sigdata = data.Items[FpeVar_sig];
            ISigCapData scd = FpeSigDataParser.ParseSigCapData(sigdata);

            if (scd == null)
            {
                return;
            }

            var fields = new MsrOperationEventFields
            {
                EventType = MsrEventType.SignatureData,
                NotificationType = MsrEventNotificationType.OneWay,
                SigCapData = scd,
            };

            OnOperationEvent(fields);
        }

        void HandleEmvEvent(PosPortalMessageData data)
        {
            string step = data.Items[FpeVar_EmvStep];

            // NOTE: the TAC sequence is specific to *Equinox* - it ignores ATR values from the chip
            string tacs = data.Items[FpeVar_EmvTag_TerminalActionCodes];
            // Only a 30-character value is used: characters 0–9 are the denial codes, 10–19 the
            // online codes and 20–29 the default codes. Any other length is ignored.
            if (tacs != null && tacs.Length == 30)
            {
                _paymentState.TACDenial = tacs.Substring(0, 10);
                _paymentState.TACOnline = tacs.Substring(10, 10);
                _paymentState.TACDefault = tacs.Substring(20, 10);
            }

            // Unknown steps are ignored; CLEMV and ContinueEmv share one handler.
            switch (step)
            {
                case EmvStep_RemoveCard:
                {
                    HandleEmvRemoveCard(data);
                    break;
                }
                case EmvStep_CLMSD:
                {
                    HandleRfid(data);
                    break;
                }
                case EmvStep_CompleteEmv:
                {
                    HandleEmvCompleteEmv(data);
                    break;
                }
                case EmvStep_StartEmv:
                {
                    HandleEmvStartEmv(data);
                    break;
                }
                case EmvStep_CLEMV:
                case EmvStep_ContinueEmv:
                {
                    HandlEmvContinueEmv(data);
                    break;
                }
            }
        }

        void HandleRfid(PosPortalMessageData data)
        {
            LogMessage(MsrLogLevel.Verbose, "Non-EMV contactless read");

            PosPortalMessageBuilder b = Begin_v();

            // Contactless magstripe reads always take the credit path, with entry mode Rfid.
            b.SetVariable(FpeVar_entryMode, EntryMode.Rfid);

            // At this point, the entry mode is Rfid, so this will try to submit an authorize event.

            if (BeginNonEmvTransaction(b, "credit"))
            {
                SendMessage(b.ToByteArray());
            }
        }

        void HandleEmvRemoveCard(PosPortalMessageData data)
        {
            LogMessage(MsrLogLevel.Debug1, "RemoveCardAction = {0}", _removeCardAction);

            // With None, the removal needs no action.
            switch (_removeCardAction)
            {
                case RemoveCardAction.CompleteEmv:
                    // We expect to receive this transaction as a result of us sending the CompleteEmv
                    // command. This means that the transaction is complete.
                    _removeCardAction = RemoveCardAction.None;

                    PosPortalMessageBuilder b = Begin_v();
                    b.SetVariable(FpeVar_EmvStep, EmvStep_CompleteEmv);
                    SendMessage(b.ToByteArray());
                    return;

                case RemoveCardAction.EndPayment:
                    // The card has been removed, so we should end the payment session.
                    EndPayment(_endPaymentPrompt, !_signatureSuppressed);
                    return;

                case RemoveCardAction.RestartTransaction:
                    // The card has been removed, and we should start over. This is used primarily
                    // when the card type is invalid.
                    ExecuteDoBeginPayment(null);
                    return;
            }
        }

        bool IsExplicitContinueEmvRequired(PosPortalMessageData data)
        {
            // A clear 0x02 bit in the first flag byte means the driver must send ContinueEmv: 00
            // requires it and 02 does not. A missing or one-character value means no.
            string hexflags = data.Items[FpeVar_EmvTag_EmvAutomationFlags];
            if (hexflags != null && hexflags.Length >= 2)
            {
                byte[] flags = HexUtil.HexToBytes(hexflags);
                return ((flags[0] & 2) == 0);
            }
            else
            {
                return false;
            }
        }

        void HandleEmvStartEmv(PosPortalMessageData data)
        {
            // When the device continues on its own, StartEmv needs no reply.
            if (!IsExplicitContinueEmvRequired(data))
            {
                return;
            }

            if (_paymentOptions.EnableCardReadEvent)
            {
                RaiseCardReadEvent(data, true);
            }
            else
            {
                SendContinueEmvMessage();
            }
        }

        void ContinueAfterStartEmv(PosPortalMessageData data)
        {
            // The host can mark an EMV card invalid by setting ForceCardType in the card-read
            // callback.
            if (_paymentOptions.ForceCardType == "invalid")
            {
                ProcessInvalidCard(true);
                return;
            }

            SendContinueEmvMessage();
        }

        /// <summary>
        /// Always sends the current amount, so a host-updated amount reaches the chip transaction;
        /// it is truncated to cents the same way as in SetTenderAmount.
        /// </summary>
        void SendContinueEmvMessage()
        {
            PosPortalMessageBuilder b = Begin_v();
            long amount = (long)(_paymentOptions.TenderAmount * 100);
            b.SetEmvTag(ChipTags.AmountAuthorisedNumeric, amount, n12);
            b.SetEmvTag(ChipTags.AmountOtherNumeric, 0, n12);
            b.SetVariable(FpeVar_EmvStep, EmvStep_ContinueEmv);
            SendMessage(b.ToByteArray());
        }

        /// <summary>
        /// Handles the device's final status after CompleteEmv. 129 approves, each listed code
        /// fails with its matching result, and any other number fails as DeviceError with the
        /// status text. A message without a status is ignored, and unparseable text fails as
        /// DriverError.
        /// </summary>
        void HandleEmvCompleteEmv(PosPortalMessageData data)
        {
            string emvstr = data.Items[FpeVar_EmvStatus];
            if (emvstr == null)
            {
                return;
            }

            int emv; // EMV status value from device
            if (!MsrLibUtil.TryParseDigits(emvstr, out emv))
            {
                LogMessage(MsrLogLevel.Warning, "Unable to parse Emv.Status field! Abort transaction");
                FailEmvTransaction(MsrOperationResult.DriverError);
                return;
            }

            switch (emv)
            {
                case 10:
                    FailEmvTransaction(MsrOperationResult.CardBlocked);
                    break;

                case 31:
                    FailEmvTransaction(MsrOperationResult.AppBlocked);
                    break;

                case 84:
                    FailEmvTransaction(MsrOperationResult.UserTimeout);
                    break;

                case 85:
                    FailEmvTransaction(MsrOperationResult.UserCancel);
                    break;

                case 81:
                    FailEmvTransaction(MsrOperationResult.CardRemoved);
                    break;

                case 88:
                    FailEmvTransaction(MsrOperationResult.SredEncryptionError);
                    break;

                case 128:
                    FailEmvTransaction(MsrOperationResult.ChipDecline);
                    break;

                case 129:
                    ApproveEmvTransaction(data);
                    break;

                default:
                    // Online error of some type
                    FailEmvTransaction(MsrOperationResult.DeviceError, "EMV status " + emvstr);
                    break;
            }
        }

        /// <summary>
        /// Status 0 waits for more. 24, 25 and 82 only record a fallback reason for a later swipe,
        /// and 130 asks the host to authorize. 128 declines, except for returns, which complete as
        /// a refund, and 129 approves.
        /// </summary>
        void HandlEmvContinueEmv(PosPortalMessageData data)
        {
            string emvstr = data.Items[FpeVar_EmvStatus];
            if (emvstr == null)
            {
                return;
            }

            int emv; // EMV status value from device
            if (!MsrLibUtil.TryParseDigits(emvstr, out emv))
            {
                LogMessage(MsrLogLevel.Warning, "Unable to parse Emv.Status field! Abort transaction");
                FailEmvTransaction(MsrOperationResult.DriverError);
                return;
            }

            switch(emv)
            {
                case 0:
                    break;

                case 10:
                    FailEmvTransaction(MsrOperationResult.CardBlocked);
                    break;

                case 24:
                    SetFallbackMode(FallbackMode.BrandNotPresent);
                    break;

                case 25:
                    SetFallbackMode(FallbackMode.Technical);
                    break;

                case 31:
                    FailEmvTransaction(MsrOperationResult.AppBlocked);
                    break;

                case 84:
                    FailEmvTransaction(MsrOperationResult.UserTimeout);
                    break;

                case 85:
                    FailEmvTransaction(MsrOperationResult.UserCancel);
                    break;

                case 81:
                    FailEmvTransaction(MsrOperationResult.CardRemoved);
                    break;

                case 82:
                    SetFallbackMode(FallbackMode.Technical);
                    break;

                case 88:
                    FailEmvTransaction(MsrOperationResult.SredEncryptionError);
                    break;

                case 128:
                    if (_paymentOptions.PaymentMode == PaymentMode.Return)
                    {
                        // Magically convert offline approvals into online approvals for refund
                        CompleteEmvRefundTransaction(data);
                    }
                    else
                    {
                        FailEmvTransaction(MsrOperationResult.ChipDecline);
                    }
                    break;

                case 129:
                    ApproveEmvTransaction(data);
                    break;

                case 130:
                    EmvGoOnline(data);
                    break;

                default:
                    // Online error of some type
                    FailEmvTransaction(MsrOperationResult.DeviceError, "EMV status " + emvstr);
                    break;
            }
        }

        void EmvGoOnline(PosPortalMessageData data)
        {
            // We expect that we will receive another fire event when the EMV transaction is complete.
            _removeCardAction = RemoveCardAction.CompleteEmv;

            LogMessage(MsrLogLevel.Verbose, "EVENT: EMV authorize");

            {
                // If the card is removed before the host answers, HandleEmvRemoveCard sends
                // CompleteEmv itself because of the action set above.
                var f = new MsrOperationEventFields
                {
                    EventType = MsrEventType.Authorize,
                    NotificationType = MsrEventNotificationType.ResponseRequired,
                    ChipMode = true,
                };

                PopulatePaymentEventFields(f, data);
                ChipData cd = f.ChipData;

                // Other fields
                f.EntryMode = (data.Items[FpeVar_EmvStep] == EmvStep_CLEMV ? EntryMode.RfidICC : EntryMode.ICC);

                // Amounts are read from the chip tags using the card's currency exponent,
                // defaulting to 2 when the card gives none.
                int exp = (int?)cd.GetNumericValue(ChipTags.ApplicationCurrencyExponent) ?? 2;

                f.TransactionAmount = cd.GetNumericValue(ChipTags.AmountAuthorisedNumeric, exp);
                f.CashBackAmount = cd.GetNumericValue(ChipTags.AmountOtherNumeric, exp);

                _hostResponseMode = HostResponseMode.Emv;
                OnOperationEvent(f);
            }
        }

        void CompleteEmvRefundTransaction(PosPortalMessageData data)
        {
            // Signature is not required for MSD/rfid refunds
            _signatureSuppressed = true;

            // The device is expecting to see back an offline approval (EQ11=02), which
            // the client can't set. So we'll cheat and complete the transaction entirely
            // within this layer, just returning the result when we get it
            _removeCardAction = RemoveCardAction.EndPayment;

            LogMessage(MsrLogLevel.Verbose, "EVENT: EMV Refund offline approval");

            {
                var f = new MsrOperationEventFields
                {
                    EventType = MsrEventType.PaymentComplete,
                    NotificationType = MsrEventNotificationType.OneWay,
                    ChipMode = true,
                };

                PopulatePaymentEventFields(f, data);
                ChipData cd = f.ChipData;

                // Other fields
                f.EntryMode = (data.Items[FpeVar_EmvStep] == EmvStep_CLEMV ? EntryMode.RfidICC : EntryMode.ICC);

                // Refunds report the tender amount with no cash back, whatever the chip amounts
                // say.
                f.CashBackAmount = 0;
                f.TransactionAmount = _paymentOptions.TenderAmount;

                OnOperationEvent(f);
            }
        }

        void ApproveEmvTransaction(PosPortalMessageData data)
        {
            LogMessage(MsrLogLevel.Verbose, "EMV transaction approved");

            var fields = new MsrOperationEventFields
            {
                EventType = MsrEventType.PaymentComplete,
                NotificationType = MsrEventNotificationType.OneWay,
                ChipMode = true,
            };

            // SignatureRequired is ONLY reported if it's TRUE (required).
            if (data.Items[FpeVar_EmvTag_SignatureRequired] == EQ11_DeclineOnline)
            {
                // The signature tag must equal 01 to require a signature; any other value, or no
                // value, suppresses it.
                fields.SignatureRequired = true;
            }
            else
            {
                _signatureSuppressed = true;
            }

            PopulatePaymentEventFields(fields, data);

            MsrEventUtil.FillPaymentCompleteEventFields(logShim, _paymentState, fields);
            ChipData cd = fields.ChipData;

            OnOperationEvent(fields);

            // The payment end is deferred to card removal while the card is still inserted.
            bool sigExpected = !_signatureSuppressed;
            EndEmvPayment(
                sigExpected ? PromptId_ApprovedPleaseSign : PromptId_Approved,
                sigExpected);
        }

        void FailEmvTransaction(MsrOperationResult result)
        {
            FailEmvTransaction(result, null);
        }

        /// <summary>
        /// Builds the failure from the message being handled; populating the payment fields throws
        /// if that message has no encryption type. The signature is suppressed, and the declined
        /// prompt ends the payment now or after card removal.
        /// </summary>
        void FailEmvTransaction(MsrOperationResult result, string message)
        {
            var data = _vMessage;

            // Signatures are only required for credit cards
            _signatureSuppressed = true;

            LogMessage(MsrLogLevel.Verbose, "EMV transaction failed (card inserted? {0}) {1} [{2}]", _cardInserted, result, message);
            var f = new MsrOperationEventFields();
            MsrEventUtil.FillPaymentFailedEventFields(logShim, _paymentState, f, result);
            f.ErrorMessage = message;
            PopulatePaymentEventFields(f, data);
            OnOperationEvent(f);

            EndEmvPayment(PromptId_Declined, false);
        }

        void EndEmvPayment(string promptId, bool signature)
        {
            // EndPayment runs either here or later in HandleEmvRemoveCard, with the saved prompt
            // and signature flag.
            if (_cardInserted)
            {
                LogMessage(MsrLogLevel.Verbose, "Will end transaction when card is removed");
                _removeCardAction = RemoveCardAction.EndPayment;
                _endPaymentPrompt = promptId;
                _signatureSuppressed = !signature;
            }
            else
            {
                LogMessage(MsrLogLevel.Verbose, "Card already removed, ending transaction now");
                EndPayment(promptId, signature);
            }
        }

        static FpeMsrDevice()
        {
            // The shared encoding and the identity request are set up once for all instances.
            TextEncoding = FpeData.TextEncoding;

            var b = Begin_v();
            b.GetVariable("TerminalType");
            b.GetVariable("SerialNumber");

            // Take advantage of these already-existing request to cache the full AID list
            b.GetVariable(FpeVar_debit_aid_list);

            GetIdentity_v_request = b.ToByteArray();
        }

        // --------------------------------------------------------------------------

        private class FpeUserInputOperation : MsrDeviceOperationBase, IMsrUserInputOperation
        {
            private readonly FpeMsrDevice _owner;
            private readonly UserInputOptions _options;
            /// <summary>
            /// True from begin until a response, a failed send or an abort; RequestAbortImpl does
            /// nothing while it is false.
            /// </summary>
            private bool _isRunning;
            private byte[] _request;
            private FormControl _fc;

            public FpeUserInputOperation(FpeMsrDevice owner, UserInputOptions options)
                : base(owner)
            {
                _owner = owner;
                _options = options;
            }

            [Obsolete("This method is not even supported", true)]
            public override void PostInputEvent(MsrInputEventArgs e)
            {
                throw new NotSupportedException();
            }

            public override MsrOperationType OperationType => MsrOperationType.UserInput;

            protected override void DoBegin()
            {
                TryBegin();
            }

            /// <summary>
            /// A failed send throws and leaves _isRunning false. On success the driver is busy
            /// until a form response or an idle event.
            /// </summary>
            private bool TryBegin()
            {
                bool success = false;
                _isRunning = true;
                try
                {
                    if (_owner.SendMessage(_request))
                    {
                        _owner.SetStateBusy();
                        success = true;
                        return true;
                    }
                    else
                    {
                        throw new MsrFailureException("SendMessage(request)");
                    }
                }
                finally
                {
                    if (!success)
                    {
                        _isRunning = false;
                    }
                }
            }

            public void Initialize()
            {
                _fc = GetFormControl(_options.CustomFormParameters);
                _request = BuildRequest(_options, _fc);
            }

            private static byte[] BuildRequest(UserInputOptions options, FormControl fc)
            {
                // None is rejected on its own, so its error names the missing setting rather than
                // an unsupported mode.
                if (options.Mode == UserInputMode.None) // We're trusting that this enum will never be changed
                {
                    throw new ArgumentException("Mode is not set", "UserInputOptions.Mode");
                }

                switch (options.Mode)
                {
                    case UserInputMode.CustomForm:
                        return BuildFormRequest(options, fc);
                    default:
                        throw new NotSupportedException("Unsupported mode: " + options.Mode);
                }
            }

            /// <summary>
            /// Accepts a FormControl as it is, null as an empty control, or one or many placeholder
            /// values; any other type throws.
            /// </summary>
            private static FormControl GetFormControl(object obj)
            {
                if (obj is FormControl fc)
                {
                    return fc;
                }

                fc = new FormControl();

                if (obj == null)
                {
                    return fc;
                }

                if (obj is PlaceholderValue pv)
                {
                    fc.PlaceholderValues = new[] {pv};
                }
                else if (obj is IEnumerable<PlaceholderValue> pvs)
                {
                    fc.PlaceholderValues = pvs;
                }
                else
                {
                    throw new NotSupportedException("Custom form form parameter object is not of a supported type");
                }

                return fc;
            }

            private static byte[] BuildFormRequest(UserInputOptions options, FormControl fc)
            {
                if (string.IsNullOrEmpty(options.CustomForm))
                {
                    throw new InvalidOperationException("CustomForm is not set!");
                }

                PosPortalMessageBuilder b = Begin_v();
                
                b.GotoScreen(options.CustomForm);

                // Each placeholder becomes a form variable, set in the same message as the screen
                // change.
                if (fc.PlaceholderValues != null)
                {
                    foreach (var pv in fc.PlaceholderValues)
                    {
                        b.SetVariable(pv.Placeholder, pv.Value);
                    }
                }

                return b.ToByteArray();
            }

            protected override void RequestAbortImpl(string message)
            {
                if (!_isRunning)
                {
                    // Odd but not an error
                    return;
                }

                // An operation that is no longer current must not move the screen away from a
                // newer one.
                if (_owner.CurrentOperation != this)
                {
                    return;
                }

                // Fails the operation, then returns the device to idle.
                FailOperation(MsrOperationResult.Aborted, false, message);
                _owner.GotoIdleScreen();
                _isRunning = false;
            }

            public void ProcessFormResponse(PosPortalMessageData ppmd)
            {
                _isRunning = false;

                // Is this a normal response or a sensitive form entry response?
                string input;
                // With an encoder, every fire-event datum that has a secret value is passed to it
                // as a name and secret; otherwise the plain data variable is used.
                if (_fc.SfeEncoder != null)
                {
                    var sfeData = new List<KeyValuePair<string, SecretString>>();
                    foreach (var datum in ppmd.RawData)
                    {
                        if (datum.Type == FormDataType.FireEvent && datum.SecretValue != null)
                        {
                            sfeData.Add(new KeyValuePair<string, SecretString>(datum.Name, datum.SecretValue));
                        }
                    }

                    input = _fc.SfeEncoder(sfeData);
                }
                else
                {
                    input = ppmd.Items[FpeVar_FormEntry_data];
                }

                {
                    MsrOperationEventFields fields = new MsrOperationEventFields();
                    fields.NotificationType = MsrEventNotificationType.OneWay;
                    fields.EventType = MsrEventType.UserInput;
                    fields.InputData = input;
                    fields.Result = MsrOperationResult.Success;

                    // A form can also return a signature, which is attached when present.
                    if (ppmd.Items[FpeVar_sig] != null)
                    {
                        fields.SigCapData = FpeSigDataParser.ParseSigCapData(ppmd.Items[FpeVar_sig]);
                    }

                    PostAsyncEvent(fields);
                }
            }
        }

        private class FpeSigCapOperation : MsrDeviceOperationBase, IMsrSigCapOperation
        {
            readonly FpeMsrDevice device;
            readonly SigCapOptions _requestData;

            public FpeSigCapOperation(FpeMsrDevice device, SigCapOptions requestData)
                : base(device)
            {
                if (requestData == null)
                    throw new ArgumentNullException(nameof(requestData));
                
                this.device = device;
                _requestData = requestData;
            }

            public override MsrOperationType OperationType => MsrOperationType.SigCap;

            private void RaiseOperationFailed(bool isComplete, MsrOperationResult result, string message)
            {
                // Unspecified is reported as UnknownError.
                FailOperation(result == MsrOperationResult.Unspecified ? MsrOperationResult.UnknownError : result, isComplete, message);
            }

            protected override void DoBegin()
            {
                // Shows the tcsig form with the prompt, defaulting to Please sign here. The
                // signature comes back as form-entry data, routed to HandleSigCapData.
                PosPortalMessageBuilder b = Begin_v();
                b.GotoScreen("tcsig");
                b.SetVariable("terms", _requestData.Prompt ?? "Please sign here.");

                device.SendMessage(b.ToByteArray());
                device.SetStateBusy();
            }

            protected override void RequestAbortImpl(string message)
            {
                // Only the current operation may fail itself and send the device to idle.
                if (device.CurrentOperation == this)
                {
                    FailOperation(MsrOperationResult.Aborted, false, message);
                    device.GotoIdleScreen();
                }
            }

            [Obsolete("This method is not even supported", true)]
            public override void PostInputEvent(MsrInputEventArgs e)
            {
                throw new NotSupportedException();
            }
        }

        // -------------------------------------------------------------------
        // Support classes / enums
        // -------------------------------------------------------------------

        private class FileWriteOperation
        {
            // Although not documented, it appears file write blocks get automatically decrypted..
            // if they start with one of these values. So we need to ensure we never send
            // continuation blocks beginning with 'N'.

            // Additional observations:
            // It also appears file write blocks also get "unseparated" based on the first byte
            // being a 'Y' value - so that the next file write block will be concatenated directly
            // on the end of this block.

            private const char RecType_NewFile_OneShot = 'N';
            private const char RecType_NewFile_Start = 'Y';
            private const char RecType_Continuation = 'Y';
            private const char RecType_Finish = 'N';

            /// <summary>
            /// Most file bytes in one record; the record header and file name take the rest of the
            /// space.
            /// </summary>
            private const int MaxPDataSize = 950;
            private readonly FpeMsrDevice _owner;

            // support for unpacking
            public bool Unpack;
            public bool DisplayProgress;
            public string ProgressForm;

            // support for file writing
            public string Filename;
            public byte[] Contents;
            public int Timeout;
            /// <summary>
            /// Minimum number of milliseconds between throttled progress reports.
            /// </summary>
            public int ProgressDelay = 20;

            // support for progress events
            public IRbaFileWriteEvents Events;

            /// <summary>
            /// _offset counts the file bytes already placed in records; it drives both the send
            /// loop and the progress reports.
            /// </summary>
            private int _startTime;
            private int _lastProgressTime;
            private int _offset;

            public bool TraceFileWrite;

            public FileWriteOperation(FpeMsrDevice owner)
            {
                _owner = owner;
            }

            /// <summary>
            /// Reports the offset and total to the events object, and returns true when the handler
            /// sets Cancel.
            /// </summary>
            private bool ReportProgress()
            {
                IRbaFileWriteEvents events = Events;

                if (events != null)
                {
                    var ev = new RbaFileWriteStatusEventArgs(_offset, Contents.Length);
                    events.FileWriteStatus(null, ev);
                    if (ev.Cancel)
                    {
                        return true;
                    }
                }

                return false;
            }

            private bool ReportProgressThrottled()
            {
                // Skipped entirely when nobody listens; otherwise at most one report per
                // ProgressDelay. With 20 ms, a call 15 ms after the last report returns false
                // without reporting.
                if (!DisplayProgress && Events == null)
                    return false;

                int now = Environment.TickCount;
                if ((now - _lastProgressTime) < ProgressDelay)
                {
                    return false;
                }

                bool rval = ReportProgress();
                _lastProgressTime = Environment.TickCount; // so we take the time *after* reporting the progress
                return rval;
            }

            public string SendFile()
            {
                // A non-positive timeout is replaced by 180 seconds when unpacking and by 30
                // seconds otherwise.
                if (Timeout <= 0)
                {
                    // 350 KB file unpacks in just over 1 minute
                    // 700 KB file unpacks in just over 3 minutes    -    651,809 bytes
                    // 3 MB UI file unpacks in an hour+

                    if (Unpack)
                    {
                        Timeout = 180000;
                    }
                    else
                    {
                        Timeout = 30000;
                    }
                }

                return DoSendFile();
            }

            private bool SendMessage(string s)
            {
                return _owner.SendMessage(s, SendMessageOptions.None);
            }

            private bool SendMessage(byte[] b, SendMessageOptions opts)
            {
                return _owner.SendMessage(b, opts);
            }

            private void CancelFileWrite()
            {
            }

            private string DoSendFile()
            {
                // Continuation records are sent without tracing unless TraceFileWrite is set; the
                // first record is always sent with tracing.
                SendMessageOptions msgopts = SendMessageOptions.NoTrace;
                try
                {
                    if (TraceFileWrite)
                    {
                        msgopts = SendMessageOptions.None;
                    }
                }
                catch (Exception)
                {
                }

                _startTime = _lastProgressTime = Environment.TickCount;

                // A cancel before the first record means nothing is sent.
                if (ReportProgress())
                {
                    throw new OperationCanceledException();
                }

                /* 
                 * struct RbaPDataRecord
                 * {
                 *      char Record_type;  
                 *      char Reserved[6]; --LLL000
                 *      char Data[956 - Length of the remaining string parameters]; 
                 * }
                 */

                int segnum = 1;
                // The first record is always sent, even for empty contents, so the file is always
                // started.
                byte[] b = Setup62Message(true, segnum);

                if (!SendMessage(b, SendMessageOptions.None))
                {
                    return null;
                }

                while (_offset < Contents.Length)
                {
                    if (ReportProgressThrottled())
                    {
                        CancelFileWrite();
                        throw new OperationCanceledException();
                    }

                    // The segment counter cycles from 1 to 99.
                    if (++segnum > 99)
                    {
                        segnum = 1;
                    }

                    b = Setup62Message(false, segnum);

                    if (!SendMessage(b, msgopts))
                    {
                        return null;
                    }
                }

                // The final report shows the offset equal to the total; any cancel it returns is
                // ignored.
                ReportProgress();
                return null;
            }

            /// <summary>
            /// Builds P, a record type, a three-digit length, the file name and FS, followed by up
            /// to 950 file bytes. For 2000 bytes the records carry 950, 950 and 100 bytes; the
            /// first two are typed Y and the last N. Contents of 950 bytes or fewer fit one record
            /// typed N, and empty contents give one N record with length 000.
            /// </summary>
            private byte[] Setup62Message(bool first_record, int segnum)
            {
                ByteArrayBuilder ba = new ByteArrayBuilder();
                ba.EnsureCapacity(956 + Filename.Length);

                {
                    // Write filename
                    ba.Append('P');
                    int nFilenameStart = ba.Length;

                    ba.Append(first_record ? RecType_NewFile_Start : RecType_Continuation);
                    int nSegmentNumberStart = ba.Length;

                    // Placeholder digits for the data length, overwritten once the length is
                    // known.
                    ba.Append("000");
                    ba.Append(Filename);
                    ba.Append(FS);

                    int bytesToSend = MaxPDataSize;
                    if (bytesToSend > (Contents.Length - _offset))
                    {
                        bytesToSend = (Contents.Length - _offset);
                    }

                    // Remember where the file data begins
                    int dataFileStart = ba.Length;

                    // Now append the file data
                    ba.Append(Contents, _offset, bytesToSend);
                    _offset += bytesToSend;

                    // Remember where the file data ends (so that we can determine how many bytes need to be reported in the length)
                    int dataFileEnd = ba.Length;
                    // The length counts only file bytes, so a record with 100 data bytes writes
                    // 100 into the three placeholder digits.
                    byte[] rval = ba.ToByteArray();

                    // Set the ending flag now that we know if this is the last record we'll be sending
                    if (_offset >= Contents.Length)
                    {
                        // The record type is rewritten only now, because only now is it known
                        // whether this record ends the file.
                        rval[nFilenameStart] = (byte)(first_record ? RecType_NewFile_OneShot : RecType_Finish);
                    }

                    // Value begins *after* the reserved byte
                    MsrLibUtil.WriteUnpackedBcd(rval, nSegmentNumberStart, dataFileEnd - dataFileStart, 3);
                    return rval;
                }
            }
        }

        /// <summary>
        /// Selects how DoProcessHostResponse delivers the host answer; None means no authorization
        /// is awaiting a response.
        /// </summary>
        enum HostResponseMode
        {
            None,
            NonEmv,
            Emv,
        }

        /// <summary>
        /// Actions taken when the device reports an EMV card removal: send CompleteEmv, show the
        /// end-of-payment form, or restart the payment.
        /// </summary>
        enum RemoveCardAction
        {
            None,
            CompleteEmv,
            EndPayment,
            RestartTransaction,
        }

        /// <summary>
        /// Repeat would keep the handler installed after a match; SendMessageWaitReply uses
        /// OneShot.
        /// </summary>
        enum SyncReplyRepeat
        {
            OneShot,
            Repeat
        }
    }
}
#pragma warning restore 420
