/*
 * These helpers sit inside a device driver that exchanges short text messages, with dotted numeric
 * prefixes, with a card-handling device. The user-input operation turns options into one request
 * string and maps the device's reply back into an operation event. The wait-for-reply handler and
 * the file-write operation each put their own filter into the owner's single `_msgfilter` slot
 * while holding `_msgfilterSyncRoot`, so only one of them waits on replies at a time. The payment
 * and signature operations bridge device state into the shared event machinery. The event queue
 * runs incoming messages and posted callbacks one at a time on a single thread-pool worker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MsrLib;
using MsrLib.Logging;
using MsrLib.Rba;
using CommBytes = WelsaLor.Utilities.AsciiChar;
using Microsoft.Win32;

namespace ObviRia
{
    internal partial class RbaMsrDevice
        : MsrDeviceDriverBase,
        IRbaDevice
    {
        private partial class RbaUserInputOperation
            : MsrDeviceOperationBase,
            IMsrUserInputOperation
        {
            /// <summary>
            /// Format code used when a prompt defaults to currency, or when the caller asks for
            /// currency explicitly.
            /// </summary>
            private static readonly string FormatSpecifier_Currency = "3";
            /// <summary>
            /// Empty format code. `Append` adds nothing for it, so the request ends up with two
            /// field separators next to each other.
            /// </summary>
            private static readonly string FormatSpecifier_Freeform = "";

            public override MsrOperationType OperationType
            {
                get { return MsrOperationType.UserInput; }
            }

            /// <summary>
            /// Display lines are shown only after the request was sent. Before they are drawn, the
            /// line display is cleared, so text from an earlier prompt is not mixed in.
            /// </summary>
            protected override void DoBegin()
            {
                if (TryBegin())
                {
                    if (_options.DisplayLines != null)
                    {
                        _owner.SoftReset(SoftResetType.ClearLineDisplay);
                        _owner.DisplayLines(_options.DisplayLines);
                    }
                }
            }

            /// <summary>
            /// Sends the request that `Initialize` built, so `Initialize` must run first.
            /// `_isRunning` is raised before the send, and the `finally` lowers it on any path that
            /// did not succeed, including when `ThrowLastError` throws. The trailing `return false`
            /// is reached only if `ThrowLastError` returns normally.
            /// </summary>
            private bool TryBegin()
            {
                bool success = false;
                _isRunning = true;
                try
                {
                    if (_owner.SendMessage(_request))
                    {
                        success = true;
                        return true;
                    }
                    else
                    {
                        _owner.ThrowLastError("SendMessage(request)");
                    }
                }
                finally
                {
                    if (!success)
                        _isRunning = false;
                }

                return false;
            }

            public void Initialize()
            {
                _request = BuildRequest(_options);
            }

            /// <summary>
            /// Rejects a mode that was never set with `ArgumentException`. Any other mode outside
            /// the three handled ones gets `NotSupportedException`.
            /// </summary>
            private static string BuildRequest(UserInputOptions options)
            {
                if (options.Mode == UserInputMode.None)
                    throw new ArgumentException("Mode is not set", "UserInputOptions.Mode");

                switch (options.Mode)
                {
                    case UserInputMode.Numeric:
                    case UserInputMode.Alphanumeric:
                        return BuildNumericOrAlphaRequest(options);

                    case UserInputMode.CustomForm:
                        return BuildFormRequest(options);

                    default:
                        throw new NotSupportedException("Unsupported mode: " + options.Mode);
                }
            }

            /// <summary>
            /// Builds the request as "2", a mode char, ".", a mask char, a two-digit minimum, a
            /// two-digit maximum, the prompt, a field separator with the format, and a field
            /// separator with `CustomForm`. For example, Numeric with mask '*', min 4, max 6, Tip
            /// and default format gives "21.*0406351", then FS "3", then FS followed by the form
            /// name.
            /// </summary>
            private static string BuildNumericOrAlphaRequest(UserInputOptions options)
            {
                if (options.Prompt == UserInputPrompt.None)
                    throw new ArgumentException("Prompt is not set", "UserInputOptions.Prompt");

                StringBuilder sb = new StringBuilder("2");

                if (options.Mode == UserInputMode.Numeric)
                    sb.Append('1');
                else
                    sb.Append('7');

                sb.Append('.');

                // A mask of 0 is sent as '0' (no mask). A control char, a char above 255, or a
                // literal '0' is replaced by '*', so '0' can never be mistaken for "no mask".
                char mask = options.MaskCharacter;
                if (mask == 0)
                    sb.Append('0');
                else
                {
                    if (mask < ' ' || mask > 255 || mask == '0')
                        mask = '*';
                    sb.Append(mask);
                }

                // A zero or negative minimum becomes "00". A minimum above 40 throws instead of
                // being clamped; for example, 41 fails while 7 gives "07".
                int minInputLength;
                if (options.MinInputLength <= 0)
                    minInputLength = 0;
                else if (options.MinInputLength > 40)
                {
                    throw new NotSupportedException("RBA input length is limited to 40 characters");
                }
                else
                    minInputLength = options.MinInputLength;
                sb.Append(minInputLength.ToString("00"));

                // Unlike the minimum, the maximum is clamped silently: 0 or 55 both become "40",
                // and 12 gives "12".
                int maxInputLength;
                if (options.MaxInputLength <= 0)
                    maxInputLength = 40;
                else if (options.MaxInputLength > 40)
                    maxInputLength = 40;
                else
                    maxInputLength = options.MaxInputLength;
                sb.Append(maxInputLength.ToString("00"));

                string prompt;
                string defaultFormatSpecifier;

                // Each prompt chooses its own default format: currency for Cashback and Tip,
                // freeform for Custom. Custom prompts send `CustomPrompt` text as given, in place
                // of a numeric prompt code.
                switch (options.Prompt)
                {
                    case UserInputPrompt.Cashback:
                        defaultFormatSpecifier = FormatSpecifier_Currency;
                        prompt = "16";
                        break;

                    case UserInputPrompt.Tip:
                        defaultFormatSpecifier = FormatSpecifier_Currency;
                        prompt = "351";
                        break;

                    case UserInputPrompt.Custom:
                        defaultFormatSpecifier = FormatSpecifier_Freeform;
                        prompt = options.CustomPrompt;
                        break;

                    default:
                        throw new NotSupportedException("Unsupported prompt: " + options.Prompt);
                }

                sb.Append(prompt);

                string formatSpecifier = GetEffectiveFormat(
                    options.Format,
                    options.CustomFormat,
                    defaultFormatSpecifier);
                sb.Append('\u001C').Append(formatSpecifier);

                sb.Append('\u001C').Append(options.CustomForm);
                return sb.ToString();
            }

            /// <summary>
            /// Parameters may arrive as `FormParameter[]` or `ScriptFormParameter[]`; the latter
            /// are converted first. Any other object type is treated like null, and the form is
            /// requested without parameters.
            /// </summary>
            private static string BuildFormRequest(UserInputOptions options)
            {
                FormParameter[] f = null;
                object o = options.CustomFormParameters;
                if (o == null)
                {
                    f = null;
                }
                else if (o is FormParameter[])
                {
                    f = (FormParameter[])o;
                }
                else if (o is ScriptFormParameter[])
                {
                    f = ConvertScriptFormParameters((ScriptFormParameter[])o);
                }

                return BuildDisplayFormCommand(options.CustomForm, f);
            }

            /// <summary>
            /// Builds "25.", then '0', then `CustomPrompt` (or "1" when it is null), then a field
            /// separator. A second separator and the form name are added only when `CustomForm` is
            /// non-empty. For example, a null prompt and an empty form give "25.01" followed by one
            /// FS.
            /// </summary>
            private static string BuildTCRequest(UserInputOptions options)
            {
                StringBuilder sb = new StringBuilder("25.");
                sb.Append('0'); // number of additional buttons
                sb.Append(options.CustomPrompt ?? "1").Append('\u001C');
                if (!string.IsNullOrEmpty(options.CustomForm))
                    sb.Append('\u001C').Append(options.CustomForm);
                return sb.ToString();
            }

            /// <summary>
            /// Default, or any value not listed, falls back to the prompt's own default. Custom
            /// returns the caller's specifier as is, so a null specifier adds nothing to the
            /// request.
            /// </summary>
            private static string GetEffectiveFormat(UserInputFormat requestedFormat, string customFormatSpecifier, string defaultFormatSpecifier)
            {
                switch (requestedFormat)
                {
                    case UserInputFormat.Currency:
                        return FormatSpecifier_Currency;

                    case UserInputFormat.Freeform:
                        return FormatSpecifier_Freeform;

                    case UserInputFormat.Custom:
                        return customFormatSpecifier;

                    case UserInputFormat.Default:
                    default:
                        return defaultFormatSpecifier;
                }
            }

            /// <summary>
            /// Abort works only while this operation is running and is still the owner's current
            /// user-input operation. If the stop-action reset fails, the operation stays marked as
            /// running and no event is posted. The caller then only sees the logged error.
            /// </summary>
            protected override void RequestAbortImpl(string message)
            {
                if (!_isRunning) return;
                if (!ReferenceEquals(_owner._currentUserInputOperation, this))
                    return; // something like an IsConnected event randomly triggered the operation

                if (!_owner.SoftReset(SoftResetType.StopAction))
                {
                    LogMessage(MsrLogLevel.Error, "Stop action failed! Unable to abort request.");
                    return;
                }

                _isRunning = false;

                MsrOperationEventFields evt = new MsrOperationEventFields();
                evt.EventType = MsrEventType.OperationFailed;
                evt.Result = MsrOperationResult.Aborted;
                evt.ErrorMessage = message;
                evt.OperationComplete = true;
                evt.NotificationType = MsrEventNotificationType.OneWay;

                PostAsyncEvent(evt);
            }

            /// <summary>
            /// The fourth char of the reply is the status and the fifth is the key or button
            /// pressed. A non-'0' status fails the operation; '1' means invalid form and '9' means
            /// busy. The line display is cleared before the event only when the options ask for it.
            /// </summary>
            public void ProcessFormResponse(string message)
            {
                _isRunning = false;
                if (_options.ClearDisplayLinesAfterInput)
                {
                    _owner.SoftReset(SoftResetType.ClearLineDisplay);
                }

                MsrOperationEventFields evt = new MsrOperationEventFields();
                evt.NotificationType = MsrEventNotificationType.OneWay;
                evt.OperationComplete = true;
                char c = message[3];
                if (c != '0')
                {
                    evt.EventType = MsrEventType.OperationFailed;
                    switch (c)
                    {
                        case '1':
                            evt.Result = MsrOperationResult.InvalidForm;
                            break;

                        case '9':
                            evt.Result = MsrOperationResult.DeviceBusy;
                            break;

                        default:
                            evt.Result = MsrOperationResult.UnknownError;
                            evt.ErrorMessage = "Unknown status " + c;
                            break;
                    }
                }
                else
                {
                    // ESC is posted at once as a Cancel keypress with `UserCancel`, and its early
                    // return skips the Success assignment below. CR maps to Enter and BS to Clear.
                    // Any other char is a form button. In every case `InputData` holds that single
                    // char.
                    c = message[4];
                    evt.InputData = c.ToString();
                    if (c == (char)CommBytes.ESC)
                    {
                        evt.Result = MsrOperationResult.UserCancel;
                        evt.EventType = MsrEventType.KeyPressed;
                        evt.Key = MsrDeviceKeys.Cancel;
                        PostAsyncEvent(evt);
                        return;
                    }
                    else if (c == CR)
                    {
                        evt.EventType = MsrEventType.KeyPressed;
                        evt.Key = MsrDeviceKeys.Enter;
                    }
                    else if (c == BS)
                    {
                        evt.EventType = MsrEventType.KeyPressed;
                        evt.Key = MsrDeviceKeys.Clear;
                    }
                    else
                    {
                        evt.EventType = MsrEventType.FormButton;
                    }
                    evt.Result = MsrOperationResult.Success;
                }

                PostAsyncEvent(evt);
            }
            
            /// <summary>
            /// The 25. reply: character 3 is the status, '0' accepted and '1' declined; the
            /// button pressed follows.
            /// </summary>
            public void ProcessTcResponse(string message)
            {
                // Unlike the form and input replies, this path never clears the line display. On
                // status '0', everything after the status char becomes the input data.
                _isRunning = false;

                MsrOperationEventFields evt = new MsrOperationEventFields();
                evt.NotificationType = MsrEventNotificationType.OneWay;
                evt.OperationComplete = true;
                char c = message[3];
                switch (c)
                {
                    case '0':
                        evt.EventType = MsrEventType.UserInput;
                        evt.Result = MsrOperationResult.Success;
                        evt.InputData = message.Substring(4);
                        break;

                    case '1':
                        evt.EventType = MsrEventType.OperationFailed;
                        evt.Result = MsrOperationResult.UserCancel;
                        break;

                    case '9':
                        evt.EventType = MsrEventType.OperationFailed;
                        evt.Result = MsrOperationResult.DeviceBusy;
                        break;

                    default:
                        evt.EventType = MsrEventType.OperationFailed;
                        evt.Result = MsrOperationResult.UnknownError;
                        evt.ErrorMessage = "Unknown status " + c;
                        break;
                }

                PostAsyncEvent(evt);
            }

            /// <summary>
            /// A status other than '0' maps to a failure result: '1' user cancel, '4' invalid form,
            /// '5' invalid format, '6' invalid prompt, '9' busy, and anything else unknown with the
            /// char in the message. On '0', the text from the fifth char on is the entered value;
            /// for example, a reply whose fourth char is '0' followed by "1250" yields `InputData`
            /// "1250".
            /// </summary>
            public void ProcessInputResponse(string message)
            {
                _isRunning = false;
                if (_options.ClearDisplayLinesAfterInput)
                {
                    _owner.SoftReset(SoftResetType.ClearLineDisplay);
                }

                MsrOperationEventFields evt = new MsrOperationEventFields();
                evt.NotificationType = MsrEventNotificationType.OneWay;
                evt.OperationComplete = true;
                char c = message[3];
                if (c != '0')
                {
                    evt.EventType = MsrEventType.OperationFailed;
                    switch (c)
                    {
                        case '1':
                            evt.Result = MsrOperationResult.UserCancel;
                            break;

                        case '4':
                            evt.Result = MsrOperationResult.InvalidForm;
                            break;

                        case '5':
                            evt.Result = MsrOperationResult.InvalidFormat;
                            break;

                        case '6':
                            evt.Result = MsrOperationResult.InvalidPrompt;
                            break;

                        case '9':
                            evt.Result = MsrOperationResult.DeviceBusy;
                            break;

                        default:
                            evt.Result = MsrOperationResult.UnknownError;
                            evt.ErrorMessage = "Unknown status " + c;
                            break;
                    }
                }
                else
                {
                    evt.EventType = MsrEventType.UserInput;
                    evt.Result = MsrOperationResult.Success;
                    evt.InputData = message.Substring(4);
                }
                
                PostAsyncEvent(evt);
            }
        }

        /// <summary>
        /// Connects the base session-key logic to this device: key loading, MAC calculation and
        /// ending a payment all go through the owning driver.
        /// </summary>
        private class RbaSessionKeyManager
            : SessionKeyManager
        {
            private readonly RbaMsrDevice _dev;

            public RbaSessionKeyManager(RbaMsrDevice dev)
            {
                _dev = dev;
            }

            protected override IMsrDeviceDriver Device
            {
                get { return _dev; }
            }

            /// <summary>
            /// Only MAC and PIN keys are loaded; any other key type is ignored without error.
            /// </summary>
            protected override void LoadWorkingKey(SessionKeyType keyType, string keyData)
            {
                switch (keyType)
                {
                    case SessionKeyType.MacKey:
                        _dev.LoadMacKey(keyData);
                        break;

                    case SessionKeyType.PinKey:
                        _dev.LoadPinKey(keyData);
                        break;
                }
            }

            /// <summary>
            /// Returns null for a match and "mismatch" otherwise. The comparison is a
            /// case-insensitive prefix test, so the supplied MAC may be longer than the calculated
            /// one: a hash "A1B2" matches "a1b2c3d4".
            /// </summary>
            protected override string VerifyMac(byte[] data, string mac)
            {
                string hash = _dev.CalculateMac(data);
                if (mac.StartsWith(hash, StringComparison.OrdinalIgnoreCase))
                    return null;
                return "mismatch";
            }

            protected override string CalculateMac(byte[] data)
            {
                return _dev.CalculateMac(data);
            }

            protected override void TerminatePayment(MsrOperationEventFields eventData)
            {
                _dev.AbortRead(eventData);
            }
        }

        /// <summary>
        /// Holds one of two things: a device message text, or a callback to run on the dispatch
        /// thread. A filter sets `Handled` once it has consumed the message.
        /// </summary>
        private class MessageInfo
        {
            public readonly string Message;
            public readonly WaitCallback ApcThunk;

            public bool Handled;

            public MessageInfo(string msg)
            {
                Message = msg;
            }

            public MessageInfo(WaitCallback thunk)
            {
                ApcThunk = thunk;
            }
        }

        /// <summary>
        /// Sends one message and blocks until the owner's filter sees a reply that the predicate
        /// accepts, or until the timeout. `alive` and the event are each swapped out atomically, so
        /// the filter thread and the waiting thread agree on whether a reply was claimed.
        /// </summary>
        private class SendMessageWaitReplyHandler
        {
            private ManualResetEvent evt = new ManualResetEvent(false);
            private int alive = 1;
            private readonly RbaMsrDevice owner;
            private readonly Predicate<string> msghandler;
            private readonly byte[] message;
            private readonly int timeoutMs;

            public SendMessageWaitReplyHandler(RbaMsrDevice owner, string message, int timeoutMs, Predicate<string> msghandler)
            {
                if (owner == null)
                    throw new ArgumentNullException("owner");
                if (message == null)
                    throw new ArgumentNullException("message");
                if (msghandler == null)
                    throw new ArgumentNullException("msghandler");
                this.owner = owner;
                // The string form is encoded to bytes once, here, so both constructors leave the
                // same byte payload for `SendAndWait`.
                this.message = RbaEncoding.GetBytes(message);
                this.timeoutMs = timeoutMs;
                this.msghandler = msghandler;
            }

            public SendMessageWaitReplyHandler(RbaMsrDevice owner, byte[] message, int timeoutMs, Predicate<string> msghandler)
            {
                if (owner == null)
                    throw new ArgumentNullException("owner");
                if (message == null)
                    throw new ArgumentNullException("message");
                if (msghandler == null)
                    throw new ArgumentNullException("msghandler");
                this.owner = owner;
                this.message = message;
                this.timeoutMs = timeoutMs;
                this.msghandler = msghandler;
            }

            /// <summary>
            /// Runs on the thread that receives messages. Only the first accepted reply flips
            /// `alive` from 1 to 0 and signals. A reply accepted after a timeout has already
            /// cleared `alive` is still marked handled, but signals nothing.
            /// </summary>
            private bool MessageFilterProc(MessageInfo mi)
            {
                if (!msghandler(mi.Message))
                    return false;

                ManualResetEvent e = evt;
                int prev_alive = Interlocked.Exchange(ref alive, 0);
                if (prev_alive != 0)
                {
                    e.Set();
                }

                mi.Handled = true;
                return true;
            }

            /// <summary>
            /// The lock keeps other filter users, such as the file writer, out of `_msgfilter`
            /// until this exchange ends. The filter is installed before the send, so a fast reply
            /// is not missed. The `finally` removes it and releases the event on every exit.
            /// </summary>
            public bool SendAndWait()
            {
                lock (owner._msgfilterSyncRoot)
                {
                    try
                    {
                        owner._msgfilter = MessageFilterProc;
                        if (!owner.SendMessage(message))
                        {
                            return false;
                        }

                        // On timeout, a reply may still be mid-way through the filter.
                        // `DestroyEvent` returning true means the filter had already claimed it,
                        // so the call counts as a success rather than a timeout.
                        if (!evt.WaitOne(timeoutMs, false))
                        {
                            // back up against the wall before pulling the trigger
                            if (DestroyEvent()) // event destroyed indicates signal happened
                            {
                                return true;
                            }

                            owner.simobj.SetLastError(258, "SendMessageWaitReply timed out");
                            return false;
                        }

                        return true;
                    }
                    finally
                    {
                        owner._msgfilter = null;
                        DestroyEvent();
                    }
                }
            }

            /// <summary>
            /// Clears `alive` and takes the event in that order. If `alive` was already 0, the
            /// filter has claimed a reply and will set (or has set) the event, so waiting here is
            /// bounded and returns true. A second call finds the event null and returns false.
            /// </summary>
            private bool DestroyEvent()
            {
                if (evt == null)
                    return false;
                bool destroyed = false;
                int prev_alive = Interlocked.Exchange(ref alive, 0);
                ManualResetEvent mre = Interlocked.Exchange(ref evt, null);
                if (mre != null)
                {
                    if (prev_alive == 0)
                        destroyed = mre.WaitOne();
                    mre.Close();
                }
                return destroyed;
            }
        }

        /// <summary>
        /// Group and index pair that names one configuration value. `ToString` joins them with an
        /// underscore; for example, "02" and "0001" give "02_0001".
        /// </summary>
        private struct RbaConfigParam
        {
            public readonly string GroupId;
            public readonly string IndexId;

            public RbaConfigParam(string groupId, string indexId)
            {
                GroupId = groupId;
                IndexId = indexId;
            }

            public override string ToString()
            {
                return GroupId + "_" + IndexId;
            }
        }

        /// <summary>
        /// Uploads `Contents` to the device as a run of "62." records, then returns the device's
        /// single "62." reply (or null on send failure or timeout). Progress can go to the device's
        /// line display, to `Events`, or to both. A cancel from `Events` sends "62.9" and throws
        /// `OperationCanceledException`.
        /// </summary>
        private class FileWriteOperation
        {
            private readonly RbaMsrDevice _owner;

            private const char RecType_NewFile_OneShot = '0';
            private const char RecType_NewFile_Start = '1';
            private const char RecType_Continuation = '2';
            private const char RecType_Finish = '3';

            /// <summary>
            /// First "62." reply captured by the filter. Only the first is kept, so later replies
            /// are not consumed by this operation.
            /// </summary>
            private string _62_response;
            private ManualResetEvent _62_response_rcvd;

            public bool Unpack;
            /// <summary>
            /// Minimum gap, in milliseconds, between throttled progress reports.
            /// </summary>
            public int ProgressDelay = 20; // ms
            public bool DisplayProgress;
            public string ProgressForm;
            public string Filename;
            public byte[] Contents;
            public int Timeout;
            public IRbaFileWriteEvents Events;

            private int _startTime;
            private int _lastProgressTime;
            /// <summary>
            /// Index of the next unsent byte in `Contents`. `Setup62Message` advances it, and the
            /// progress figures read it.
            /// </summary>
            private int _offset;

            public FileWriteOperation(RbaMsrDevice owner)
            {
                _owner = owner;
            }

            /// <summary>
            /// Bytes below `KEY_LENGTH_DOUBLE` become 255 followed by the byte plus that constant.
            /// A literal 255 is doubled. All other bytes pass through unchanged, so 255 always
            /// begins a two-byte pair.
            /// </summary>
            private static byte[] Escape8bit(byte[] data)
            {
                MemoryStream ms = new MemoryStream();
                foreach (byte b in data)
                {
                    if (b < KEY_LENGTH_DOUBLE)
                    {
                        ms.WriteByte(255);
                        ms.WriteByte((byte)(b + KEY_LENGTH_DOUBLE));
                    }
                    else
                    {
                        if (b == 255)
                            ms.WriteByte(255);
                        ms.WriteByte(b);
                    }
                }
                return ms.ToArray();
            }

            /// <summary>
            /// Claims only the first "62." message seen while the upload runs and wakes
            /// `DoSendFile`. All other messages return false and go on to normal handling.
            /// </summary>
            public bool FileWriteMessageFilter(MessageInfo mi)
            {
                if (mi.Message.StartsWith("62.") && _62_response == null)
                {
                    _62_response = mi.Message;
                    _62_response_rcvd.Set();
                    mi.Handled = true;
                    return true;
                }
                return false;
            }

            // true if cancelled
            private bool ReportProgress()
            {
                OSD_Progress();
                IRbaFileWriteEvents events = Events;
                if (events != null)
                {
                    RbaFileWriteStatusEventArgs ea = new RbaFileWriteStatusEventArgs(_offset, Contents.Length);
                    events.FileWriteStatus(null, ea);
                    if (ea.Cancel)
                        return true;
                    // nothing else to do with info
                }
                return false;
            }

            // report progress event if ProgressDelay has elapsed since last event
            private bool ReportProgressThrottled()
            {
                // Skips the work entirely when nothing would show the progress. The timestamp is
                // taken again after reporting, so time spent inside the listener does not count
                // toward the next interval.
                if (!DisplayProgress && Events == null)
                    return false;
                int now = Environment.TickCount;
                if ((now - _lastProgressTime) < ProgressDelay)
                    return false;
                bool cancel = ReportProgress();
                _lastProgressTime = Environment.TickCount;
                return cancel;
            }

            /// <summary>
            /// A zero or negative `Timeout` is replaced and stored: 180000 ms (3 minutes) when
            /// unpacking, otherwise 30000 ms (30 seconds). The filter is installed under the shared
            /// lock for the whole upload and removed in the `finally`, along with the display
            /// cleanup.
            /// </summary>
            public string SendFile()
            {
                if (Timeout <= 0)
                {
                    if (Unpack)
                        Timeout = 180000;
                    else
                        Timeout = 30000;
                }
                lock (_owner._msgfilterSyncRoot)
                {
                    try
                    {
                        OSD_Start();
                        _owner._msgfilter = FileWriteMessageFilter;
                        return DoSendFile();
                    }
                    finally
                    {
                        OSD_Finished();
                        _owner._msgfilter = null;
                    }
                }
            }

            /// <summary>
            /// Display errors are swallowed here and in the other display helpers, so a failing
            /// screen never stops the transfer.
            /// </summary>
            private void OSD_Start()
            {
                try
                {
                    if (!DisplayProgress)
                        return;
                    _owner.DisplayForm(ProgressForm, new FormParameter[] { new FormTextOverride("PROMPTLINE1", Filename) });
                    _owner.SoftReset(SoftResetType.ClearLineDisplay);
                }
                catch
                {
                }
            }

            private void OSD_Progress()
            {
                if (!DisplayProgress)
                    return;
                try
                {
                    // For example, at offset 500 of 2000 after 1000 ms, the lines show "500/2000",
                    // 25 percent, and an average of 2 ms per byte times 1500 remaining bytes,
                    // which gives "ETA 00:00:03". Once all bytes are sent, "Checking..." is shown
                    // instead.
                    if (_offset < Contents.Length)
                    {
                        string[] lines = new string[3];
                        lines[0] = string.Format("{0}/{1}", _offset, Contents.Length);
                        lines[1] = Contents.Length > 0 ? string.Format("{0:P}", ((double)_offset/Contents.Length)) : "----- %";
                        int elapsed_ms = Environment.TickCount - _startTime;
                        if (_offset == 0)
                        {
                            lines[2] = "";
                        }
                        else
                        {
                            double avg_ms_per_byte = (double)elapsed_ms/_offset;
                            int remain = Contents.Length - _offset;
                            TimeSpan estimated_time_left = TimeSpan.FromMilliseconds(avg_ms_per_byte*remain);
                            lines[2] = "ETA " + estimated_time_left;
                        }
                        _owner.DisplayLines(1, lines);
                    }
                    else
                    {
                        _owner.DisplayLines(new string[] { null, "Checking...", "", "" });
                    }
                }
                catch
                {
                }
            }

            private void OSD_Finished()
            {
                try
                {
                    if (!DisplayProgress)
                        return;
                    _owner.SoftReset(SoftResetType.ClearLineDisplay);
                    _owner.EnterAdvertisingMode();
                }
                catch
                {
                }
            }

            /// <summary>
            /// Per-record tracing is off unless the `traceRbaFileWrite` setting is true; a bad
            /// setting is logged and ignored. Only continuation records use these options; the
            /// first record is sent with the default options.
            /// </summary>
            private string DoSendFile()
            {
                SendMessageOptions coms_opts = SendMessageOptions.NoTrace;
                try
                {
                    if (MsrLibConfig.GetBoolSetting(_owner._kernel, "traceRbaFileWrite", false))
                        coms_opts = SendMessageOptions.None;
                }
                catch (Exception x)
                {
                    _owner.LogMessage(MsrLogLevel.Warning, "Error parsing traceRbaFileWrite setting: {0}", x);
                }
                OSD_Start();
                _startTime = _lastProgressTime = Environment.TickCount;
                if (ReportProgress())
                    throw new OperationCanceledException();
                int segnum = 1;
                byte[] req62 = Setup62Message(true, segnum);
                // The reply event is created before the first record goes out, so a reply to that
                // record has an event to set.
                _62_response_rcvd = new ManualResetEvent(false);
                if (!_owner.SendMessage(req62))
                {
                    return null;
                }
                // loop to send remainder of data
                while (_offset < Contents.Length)
                {
                    if (ReportProgressThrottled())
                    {
                        _owner.SendMessage("62.9"); // the "finish" command on escape
                        throw new OperationCanceledException();
                    }
                    // Segment numbers run from 1 to 99 and then wrap back to 1, which keeps them
                    // at two digits.
                    if (++segnum > 99)
                        segnum = 1;
                    req62 = Setup62Message(false, segnum);
                    if (!_owner.SendMessage(req62, coms_opts))
                    {
                        return null;
                    }
                }
                ReportProgress(); // update progress report for "checking..." or 100%
                // wait for 62 response event
                if (_62_response == null && !_62_response_rcvd.WaitOne(Timeout, false))
                {
                    return null;
                }
                _62_response_rcvd.Close();
                return _62_response;
            }

            private static bool Is62Response(string s)
            {
                return s.StartsWith("62.");
            }

            /// <summary>
            /// The header is "62.", a record type, '8', a two-digit segment number, "0000", a zip
            /// flag ('0' when unpacking) and '1', which makes 13 chars. The first record also
            /// carries the file name and a field separator. Data then fills the space up to
            /// `Max62MessageSize`, using the same escaping as `Escape8bit`.
            /// </summary>
            private byte[] Setup62Message(bool first_record, int segnum)
            {
                ByteArrayBuilder req = new ByteArrayBuilder();
                req.EnsureCapacity(Max62MessageSize);
                req.Append("62.");
                req.Append(first_record ? RecType_NewFile_Start : RecType_Continuation);
                req.Append('8'); // flag to indicate 8bit
                req.Append(segnum.ToString("D2"));
                req.Append("0000");
                req.Append(Unpack ? '0' : '1'); // zip flag
                req.Append('1'); // UIB flag
                if (first_record)
                {
                    req.Append(Filename);
                    req.Append('\u001C');
                }
                int remain = Max62MessageSize - req.Length;
                while (remain > 0 && _offset < Contents.Length)
                {
                    byte c = Contents[_offset++];
                    --remain;
                    if (c < KEY_LENGTH_DOUBLE || c == 255)
                    {
                        // escape sequence
                        if (remain < 1)
                        {
                            --_offset;
                            break;
                        }
                        --remain;
                        req.Append((byte)255);
                        if (c == 255)
                            req.Append((byte)255);
                        else
                            req.Append((byte)(c + KEY_LENGTH_DOUBLE));
                    }
                    else
                        req.Append(c);
                }
                byte[] msg = req.ToByteArray();
                // Index 3 is the record-type char just after "62.". When this record carries the
                // last byte, it is rewritten: a file that fits in one record becomes one-shot, and
                // otherwise the record becomes the finish record.
                if (_offset >= Contents.Length)
                {
                    msg[3] = (byte) (first_record ? RecType_NewFile_OneShot : RecType_Finish);
                }
                return msg;
            }
        }

        /// <summary>
        /// Keeps the device's `_waitingForAuthorization` flag in step with the payment flow. It is
        /// set when an Authorize event goes out and cleared when the host response is processed.
        /// </summary>
        protected class RbaMsrDevicePaymentOperation : MsrDevicePaymentOperation
        {
            public readonly RbaMsrDevice device;

            public RbaMsrDevicePaymentOperation(PaymentOptions mpp, RbaMsrDevice device)
                : base(mpp, device)
            {
                this.device = device;
            }

            public override void PostAsyncEvent(MsrOperationEventFields f)
            {
                if (f.EventType == MsrEventType.Authorize)
                {
                    device._waitingForAuthorization = true;
                }
                base.PostAsyncEvent(f);
            }

            public override void ProcessAuthResponse(HostResponseData hrd)
            {
                device._waitingForAuthorization = false;
                base.ProcessAuthResponse(hrd);
            }

            /// <summary>
            /// Device driver calling this to cancel signature.
            /// </summary>
            public override void CancelSignaturePrompt()
            {
                // The cancel is queued as a callback rather than run directly, so it runs on the
                // event-queue thread in order with device messages. Nothing is queued once the
                // operation has completed.
                if (!this.Completed)
                {
                    MessageInfo mi = new MessageInfo(device.CancelTransactionSignature);
                    device._eventQueue.PostEvent(mi);
                }
            }
        }

        /// <summary>
        /// Signature capture: sends "20." followed by the prompt. All events are stamped as SigCap
        /// operations, and abort is handled by returning the device to idle.
        /// </summary>
        private class RbaSigCapOperation : MsrDeviceOperationBase, IMsrSigCapOperation
        {
            private readonly RbaMsrDevice device;
            private readonly SigCapOptions _requestData;

            public RbaSigCapOperation(RbaMsrDevice device, SigCapOptions requestData)
                :base(device) 
            {
                if (requestData == null)
                    throw new ArgumentNullException("requestData");
                this.device = device;
                _requestData = requestData;
            }

            public override MsrOperationType OperationType
            {
                get { return MsrOperationType.SigCap; }
            }

            private void RaiseOperationFailed(bool isComplete, MsrOperationResult result, string message)
            {
                MsrOperationEventFields f = new MsrOperationEventFields();
                f.OperationType = MsrOperationType.SigCap;
                f.NotificationType = MsrEventNotificationType.OneWay;
                f.OperationComplete = isComplete;
                f.EventType = MsrEventType.OperationFailed;
                // An Unspecified result is reported as `UnknownError`, so a failure event never
                // carries an empty result.
                f.Result = result == MsrOperationResult.Unspecified ? MsrOperationResult.UnknownError : result;
                f.ErrorMessage = message;
                PostAsyncEvent(f);
            }

            protected override void DoBegin()
            {
                StringBuilder req = new StringBuilder();
                req.Append("20.").Append(_requestData.Prompt);
                // A send failure is reported at once as a completed failure carrying the driver's
                // last error. In that case the hard-reset action and the display lines are left as
                // they were.
                if (!device.SendMessage(req.ToString()))
                {
                    RaiseOperationFailed(true, MsrOperationResult.DriverError, device.LastErrorMessage);
                    return;
                }

                device._hardResetAction = RbaMsrDevice.HardResetAction.GoToAdvertising;

                if (_requestData.DisplayLines != null)
                {
                    device.SoftReset(SoftResetType.ClearLineDisplay);
                    device.DisplayLines(_requestData.DisplayLines);
                }
            }

            public override void PostAsyncEvent(MsrOperationEventFields f)
            {
                if (f.OperationType == MsrOperationType.None)
                    f.OperationType = MsrOperationType.SigCap;
                base.PostAsyncEvent(f);
            }

            /// <summary>
            /// An abort is ignored unless this is still the device's current operation. When it is,
            /// the Aborted event is posted before the device is sent to idle.
            /// </summary>
            protected override void RequestAbortImpl(string message)
            {
                if (ReferenceEquals(device.CurrentOperation, this))
                {
                    MsrOperationEventFields f = new MsrOperationEventFields();
                    f.OperationType = MsrOperationType.SigCap;
                    f.EventType = MsrEventType.OperationFailed;
                    f.Result = MsrOperationResult.Aborted;
                    f.ErrorMessage = message;
                    f.NotificationType = MsrEventNotificationType.OneWay;
                    PostAsyncEvent(f);

                    device.GotoIdleState();
                }
            }

            /// <summary>
            /// Marked obsolete as an error, so calls made through this type do not compile. A call
            /// through the base type throws at run time.
            /// </summary>
            [Obsolete("This method is not even supported", true)]
            public override void PostInputEvent(MsrInputEventArgs e)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Runs queued device messages and callbacks one after another on at most one thread-pool
        /// worker. `_threadRunning`, checked under the queue lock, decides whether a post has to
        /// start a new worker.
        /// </summary>
        private class RbaEventQueue
        {
            private Queue<MessageInfo> _queue = new Queue<MessageInfo>();
            private bool _threadRunning;

            private readonly RbaMsrDevice _owner;

            public RbaEventQueue(RbaMsrDevice owner)
            {
                _owner = owner;
            }

            /// <summary>
            /// The item is enqueued before the running flag is checked, both under the lock. A
            /// worker that is about to exit therefore either sees the item or has already cleared
            /// the flag, so a new worker gets started.
            /// </summary>
            public void PostEvent(MessageInfo evt)
            {
                lock (_queue)
                {
                    _queue.Enqueue(evt);
                    if (!_threadRunning)
                    {
                        ThreadPool.QueueUserWorkItem(DispatchEvents);
                        _threadRunning = true;
                    }
                }
            }

            /// <summary>
            /// The worker exits when it finds the queue empty. After a failed dispatch it stops
            /// early, and any remaining items wait until the next `PostEvent` starts a new worker.
            /// </summary>
            private void DispatchEvents(object unused)
            {
                while (true)
                {
                    MessageInfo evt;
                    lock (_queue)
                    {
                        if (_queue.Count == 0)
                        {
                            _threadRunning = false;
                            return;
                        }
                        evt = _queue.Dequeue();
                    }
                    try
                    {
                        DispatchEvent(evt);
                    }
                    catch (Exception x)
                    {
                        DispatchFailed(evt, x);
                        break;
                    }
                }
                _threadRunning = false;
            }

            /// <summary>
            /// Builds a short label for logs. Callbacks give "callback". Messages starting "33."
            /// keep five chars, for example "33.02". Other messages longer than two chars keep
            /// their first two.
            /// </summary>
            private static string GetEventDesc(MessageInfo evt)
            {
                string msg_id = evt.Message;
                if (msg_id == null)
                    return "callback";
                if (msg_id.StartsWith("33.") && msg_id.Length >= 5)
                    return msg_id.Substring(0, 5);
                if (msg_id.Length > 2)
                    return msg_id.Substring(0, 2);
                return msg_id;
            }

            /// <summary>
            /// Recovery after an unhandled dispatch error is to reboot the device. If the reboot
            /// throws, the device is treated as removed.
            /// </summary>
            protected void DispatchFailed(MessageInfo evt, Exception ex)
            {
                _owner.LogMessage(MsrLogLevel.Error, "Unhandled exception dispatching {0} message: {1}", GetEventDesc(evt), ex);
                try
                {
                    _owner.LogMessage(MsrLogLevel.Warning, "Attempting to reboot device");
                    _owner.Reboot();
                }
                catch
                {
                    _owner.LogMessage(MsrLogLevel.Warning, "Unable to reboot device; forcing detach");
                    _owner.OnDeviceRemoved();
                }
            }

            /// <summary>
            /// A queued callback takes priority and receives a null message. Otherwise the owner
            /// picks a handler from the message text, and a message with no handler is dropped.
            /// </summary>
            protected void DispatchEvent(MessageInfo evt)
            {
                WaitCallback handler = evt.ApcThunk;
                if (handler == null)
                    handler = _owner.GetDeviceMessageHandler(evt.Message);
                if (handler != null)
                    handler(evt.Message);
            }
        }
    }
}
