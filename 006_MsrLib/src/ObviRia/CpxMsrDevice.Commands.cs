/*
 * Drives a card payment terminal by sending it short ASCII command messages and reading its
 * replies. Each protocol command has a static builder that formats the request and, where needed,
 * a parser that reads the status character at index 3 of the reply. The instance methods send
 * these with a blocking wait-for-reply helper, or only write them and leave the reply to
 * ReadCardStateMessageHandler. Key loading and reboot first take the device with GrabDevice and
 * cancel any running command, and release it in a finally block. Shared fields such as
 * _keysNeeded, _curKeyData, _paymentState and _cancelPayment carry state between these steps and
 * the payment flow.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ZalroNo;
using static ZalroNo.Message;
using MsrLib;
using MsrLib.Logging;

namespace ObviRia
{
    internal partial class CpxMsrDevice : MsrDeviceDriverBase, IArgvBuilderVariableProvider
    {
        /// <summary>
        /// Loads a new MAC, PIN and field key set and returns false if the device rejects the MAC
        /// over the key-load response. PaymentState is filled before the optional key corruption,
        /// so the MAC block is computed from the keys as received. The finally block releases the
        /// device and runs the idle script on every exit path, including exceptions.
        /// </summary>
        private bool LoadKeysInternal(HostResponseData keyData, bool isKeyExchange)
        {
            GrabDevice(DeviceOwner.MainObject);
            try
            {
            // send cancel command to cancel any command in progress
            if (!CancelCurrentCommand())
                throw new MsrFailureException("Cancel command failed!");
            // calculate MAC block
            PaymentState psTemp = new PaymentState();
            psTemp.TerminalId = TerminalId;
            psTemp.MacKey = keyData.MacKey;
            psTemp.PinKey = keyData.PinKey;
            psTemp.FieldKey = keyData.FieldKey;

            // Both desync flags are read before any key is loaded, so a corrupted key is always
            // sent in place of the real one.
            bool corruptMac = ForceMacKeyDesync();
            bool corruptPin = ForcePinKeyDesync();

            // CorruptKey writes back into keyData, so _curKeyData later holds the corrupted values
            // too.
            if (corruptMac)
            {
                LogMessage(MsrLogLevel.Warning, "LoadKeysInternal(): Corrupting MAC key");
                keyData.MacKey = CorruptKey(keyData.MacKey);
            }
            if (corruptPin)
            {
                LogMessage(MsrLogLevel.Warning, "LoadKeysInternal(): Corrupting PIN key");
                keyData.PinKey = CorruptKey(keyData.PinKey);
            }

            // load MAC key
            LoadWorkingKey(SessionKeyType.MacKey, keyData.MacKey);
            // verify MAC
            char result = VerifyMac(_macCalculator.GetKeyLoadResponseMacBlock(psTemp), keyData.Mac);
            // When the MAC key was deliberately corrupted, a failed verification is ignored and
            // loading carries on.
            if (!corruptMac && result != '0')
            {
                string resultString = result.ToString();
                log.LogMessage(MsrLogLevel.Error, "LoadKeys(): MAC Verification failed! " + resultString);
                // Marking keys as needed and restoring the last good MAC key keeps the device
                // usable with the previous key set. A failed restore is only logged so that the
                // failure event is still posted.
                _keysNeeded = true;
                if (_curKeyData != null)
                {
                    try
                    {
                        LoadWorkingKey(SessionKeyType.MacKey, _curKeyData.MacKey);
                    }
                    catch
                    {
                        log.LogMessage(MsrLogLevel.Warning, "Unable to restore old MAC key");
                    }
                }
                MsrDeviceOperationBase mb = CurrentOperation;
                // The failure is reported to the running operation, if there is one, as an
                // informational event rather than as an exception.
                if(mb != null)
                {
                    MsrOperationEventFields args = new MsrOperationEventFields();
                    args.EventType = MsrEventType.KeyExchangeFailed;
                    args.ErrorMessage = "MAC result " + resultString;
                    args.NotificationType = MsrEventNotificationType.Informational;
                    mb.PostAsyncEvent(args);
                }
                return false;
            }
            // load PIN key
            LoadWorkingKey(SessionKeyType.PinKey, keyData.PinKey);
            // load field key
            LoadWorkingKey(SessionKeyType.FieldKey, keyData.FieldKey);
            _keysNeeded = false;
            _curKeyData = keyData;
            // Only a real key exchange notifies host support and persists the keys; a plain reload
            // of stored keys skips both.
            if (isKeyExchange)
            {
                _hostSupport?.AfterKeyLoad(psTemp, keyData, true);
                PersistSessionKeys(keyData);
            }
            return true;
            }
            finally
            {
                ReleaseDevice();
                RunIdleScript();
            }
        }

        /// <summary>
        /// Cancels any command in progress, then sends the ER command. Either step failing throws
        /// MsrFailureException, and the device is released in every case.
        /// </summary>
        public override void Reboot()
        {
            GrabDevice(DeviceOwner.MainObject);
            try
            {
            if (!CancelCurrentCommand())
                throw new MsrFailureException("Cancel command failed!");
            if (!SendMessage("ER."))
                throw new MsrFailureException("ER command failed!");
            }
            finally
            {
                ReleaseDevice();
            }
        }

        /// <summary>
        /// A missing or non-string argument falls back to a 16-character filler key, because
        /// LoadWorkingKey requires exactly 16 characters.
        /// </summary>
        private object DoCorruptKey(SessionKeyType keyType, object arg)
        {
            string key = arg as string;
            if (key == null)
                key = new string('0', 16);
            LoadWorkingKey(keyType, key);
            return true;
        }

        public override object Ioctl(int code, object arg)
        {
            // Each handled case accepts two codes. Unknown codes go to the base driver.
            switch (code)
            {
                case 65546:
                case 98312:
                    // keys NAK event needs to be sent here so that it is sent when keys mgmt logic is ready to process it
                    _keysNeeded = true;
                    RaiseKeysRequired();
                    return true;

                // The argument, when it is a string, becomes the key loaded into the device.
                case 65550:
                case 98316:
                    return DoCorruptKey(SessionKeyType.MacKey, arg);

                case 65554:
                case 98320:
                return DoCorruptKey(SessionKeyType.MacKey, arg);

                default:
                    return base.Ioctl(code, arg);
            }
        }

        /// <summary>
        /// Joins the six CA key fields with commas in the same order that ParseGlobalCAKeyLine
        /// reads them back.
        /// </summary>
        private static string FormatGlobalCAKeyLine(ConfigObject.CAKey key)
        {
            return string.Join(",", new string[] {key.RID, key.Index, key.ExpiryDate, key.Modulus, key.Exponent, key.Hash});
        }

        /// <summary>
        /// Returns null with no error for a blank line, and null with an error message when fewer
        /// than six comma-separated fields are present. Extra fields beyond the sixth are ignored.
        /// Only the whole line is trimmed, so spaces around individual fields are kept.
        /// </summary>
        private static ConfigObject.CAKey ParseGlobalCAKeyLine(string line, out string error)
        {
            error = null;
            line = line.Trim();
            if(line.Length == 0)
                return null;
            string[] fields = line.Split(new char[] {','});
            if(fields.Length < 6)
            {
                error = string.Format("Record contains only {0} fields instead of the expected 6", fields.Length);
                return null;
            }
            return new ConfigObject.CAKey {RID = fields[0], Index = fields[1], ExpiryDate = fields[2], Modulus = fields[3], Exponent = fields[4], Hash = fields[5]};
        }

        /// <summary>
        /// Iterator: records are parsed lazily while the caller enumerates, so a bad record throws
        /// only when enumeration reaches it. Blank lines are skipped but still counted, so the
        /// record number in the message matches the line number in the file, formatted with group
        /// separators (e.g. 1,234).
        /// </summary>
        private static IEnumerable<ConfigObject.CAKey> ParseCAKeyFile(TextReader r)
        {
            int recNum = 0;
            string line;
            while((line = r.ReadLine()) != null)
            {
                ++recNum;
                string error;
                ConfigObject.CAKey key = ParseGlobalCAKeyLine(line, out error);
                if(error != null)
                    throw new MsrFailureException("Error parsing CA key file record #" + recNum.ToString("N0") + ": " + error);
                if(key != null)
                    yield return key;
            }
        }

        /// <summary>
        /// Builds a default configuration with EMV, host, terminal and contactless sections plus
        /// init, idle, read and completion scripts. Fields in the script strings are separated by
        /// the \x1C character, and {…} placeholders are filled in when the scripts run.
        /// </summary>
        private static DeviceConfiguration GetBlankConfiguration()
        {
            DeviceConfiguration config = new DeviceConfiguration();
            config.B2ConfigObject = new ConfigObject();
            config.B2ConfigObject.EMV = new ConfigObject.EMVProperties();
            config.B2ConfigObject.Host = new ConfigObject.HostProperties();
            config.B2ConfigObject.Terminal = new ConfigObject.TerminalProperties();
            config.B2ConfigObject.Contactless = new ConfigObject.ContactlessProperties();
            config.Init = new CpxMsrDevice.InitConfiguration();
            config.Init.InitScript = new CpxScriptCommand[] {
                new CpxScriptCommand(0, "DISP.C\x001C\x001CInitializing\x001C\x001C"),
                new CpxScriptCommand(0, "EMV.INIT"),
                new CpxScriptCommand(0, "6S.AE"),
            };
            // This NOP command object is reused at the end of several scripts rather than being
            // created for each one.
            var nop = new CpxScriptCommand("NOP", -1);
            config.Idle = new CpxMsrDevice.IdleConfiguration();
            config.Idle.IdleScript = new CpxScriptCommand[] {
                new CpxScriptCommand(-1, "DISP.C\x001C\x001CHave a\x001Cnice day\x001C"),
            };
            config.Read = new CpxMsrDevice.ReadConfiguration();
            // Read mode is try, retry, then fail, with three retries allowed.
            config.Read.Mode = ReadOperationMode.TryRetryFail;
            config.Read.RetryLimit = 3;
            config.Read.TryScript = new CpxScriptCommand[] {
                new CpxScriptCommand(0, "SC.07"),
                new CpxScriptCommand(0, "READ.IS"),
                nop,
            };
            config.Read.RequireInsertScript = new CpxScriptCommand[] {
                new CpxScriptCommand(0, "5B.20"),
                new CpxScriptCommand(0, "SC.07"),
                new CpxScriptCommand(0, "READ.I"),
                nop,
            };
            config.Read.RetryScript = new CpxScriptCommand[] {
                new CpxScriptCommand(750, "5B.51"),
                new CpxScriptCommand(0, "READ.S"),
                nop,
            };
            config.Read.FailScript = new CpxScriptCommand[] {
                new CpxScriptCommand(0, "SC.12"),
                new CpxScriptCommand(500, "5B.20"),
                new CpxScriptCommand(375, "5B.20"),
                new CpxScriptCommand(0, "6K.6CARD NO  & OK                   0CEXPIRY MMYY & OK                0E"),
                nop,
            };
            config.Read.SuccessScript = new CpxScriptCommand[] {
                new CpxScriptCommand(-1, "DISP.C\x001C\x001C{PP.PLEASE_WAIT}\x001C\x001C"),
            };
            config.Read.ClessFallbackScript = new CpxScriptCommand[] {
                new CpxScriptCommand(0, "EMV.CLOSE_SESSION"),
                new CpxScriptCommand(0, "59.0"),
                new CpxScriptCommand(0, "READ.IS"),
                nop,
            };
            // FallbackScript refers to the same array as TryScript, so a change to one array's
            // elements is seen by both.
            config.Read.FallbackScript = config.Read.TryScript;
            config.Read.EmvStartScript = new CpxScriptCommand[] {
                new CpxScriptCommand(0, "EMV.CLOSE_SESSION"),
                new CpxScriptCommand(0, "59.0"),
                new CpxScriptCommand(0, "EMV.OPEN_SESSION"),
                new CpxScriptCommand(-1, "EMV.START"),
                nop,
            };
            config.Completion = new CpxMsrDevice.CompletionConfiguration();
            config.Completion.ApprovalScript = new CpxScriptCommand[] {
                new CpxScriptCommand(3000, "DISP.C\x001C\x001C{PP.APPROVED}\x001C\x001C{appamount:C}"),
                new CpxScriptCommand(0, "ENDTRANS."),
            };
            config.Completion.PartialScript = new CpxScriptCommand[] {
                new CpxScriptCommand(3000, "DISP.C\x001C{PP.APPROVED}\x001C{appamount:C}\x001CAMOUNT DUE\x001C{remamount:C}"),
                new CpxScriptCommand(0, "ENDTRANS."),
            };
            config.Completion.DeclineScript = new CpxScriptCommand[] {
                new CpxScriptCommand(3000, "DISP.C\x001C\x001C{PP.DECLINED}\x001C\x001C"),
                new CpxScriptCommand(0, "ENDTRANS."),
            };
            return config;
        }

        /// <summary>
        /// The parser writes settings straight into the configuration as each INI entry is read.
        /// Problems are collected and returned as strings instead of thrown, so a partly bad file
        /// still applies its valid entries.
        /// </summary>
        private string[] ParseV2ConfigFile(TextReader r, DeviceConfiguration configuration)
        {
            var parser = new V2ConfigFileParser(configuration);
            IniFileParser.Parse(r, parser.ProcessIniEntry);
            return parser.GetErrors();
        }

        /// <summary>
        /// Handles device messages while a card read is in progress. A script error ends the
        /// payment with an internal-error result. Standard messages are routed by their
        /// three-character prefix. Unrecognised prefixes and other message types return without
        /// setting result, so the caller's value stands.
        /// </summary>
        private void ReadCardStateMessageHandler(IMessageHandlerApi engine, CpxMessage message, ref CpxMessageResult result)
        {
            switch (message.MessageType)
            {
                case CpxMessageType.ScriptError:
                    this.TerminatePayment(this.CreateFailureResult(OldMsrEventType.InternalError));
                    result = CpxMessageResult.Handled;
                    break;
                case CpxMessageType.StandardMessage:
                    var data = message.Data;
                    if (StartsWith(data, "6I."))
                        Handle6IReply(data);
                    else if(StartsWith(data, "6K."))
                        Handle6KReply(data);
                    else if(StartsWith(data, "F0."))
                        HandleF0Reply(data);
                    else if(StartsWith(data, "58."))
                        Handle58Reply(data);
                    else if(StartsWith(data, "69."))
                        Handle69Reply(data);
                    else if(StartsWith(data, "6L."))
                        Handle69Reply(data); // same format as 69.x for purposes of handling digit key entry from Konnex screen
                    else if(StartsWith(data, "64."))
                        Handle64Reply(data);
                    else
                        return;
                    result = CpxMessageResult.Handled;
                    break;
            }
        }

        /// <summary>
        /// Reply matcher passed to the wait-for-reply helpers so that only a 58 reply ends the
        /// wait.
        /// </summary>
        private static bool Is58Response(byte[] x)
        {
            return StartsWith(x, "58.");
        }

        /// <summary>
        /// Formats a four-line display message. The digit after the prefix selects whether the
        /// device waits for a key. The capacity of 71 is 3 prefix, 1 flag and 3 fixed characters
        /// plus 4 lines of 16.
        /// </summary>
        private static string BuildCpx58Mode01(string line1, string line2, string line3, string line4, bool waitForKeypress)
        {
            var sb = new StringBuilder(71);
            sb.Append("58.");
            sb.Append(waitForKeypress ? '1' : '0');
            sb.Append("041");
            sb.Append(PadTo(line1, 16, 'C'));
            sb.Append(PadTo(line2, 16, 'C'));
            sb.Append(PadTo(line3, 16, 'C'));
            sb.Append(PadTo(line4, 16, 'C'));
            return sb.ToString();
        }

        /// <summary>
        /// Shows four lines without waiting for a key, with no timeout (-1). A successful send
        /// returns None and the reply content is not parsed. A cancel or any other non-timeout,
        /// non-send failure maps to UnknownError.
        /// </summary>
        private CpxInputType Cpx58Mode0(string line1, string line2, string line3, string line4)
        {
            var msg = BuildCpx58Mode01(line1, line2, line3, line4, false);
            var sender = new SendMessageWaitReplyHandler(this, msg, -1, Is58Response);
            if(!sender.SendAndWait(_cancelPayment))
            {
                switch(sender.Status)
                {
                    case SendMessageWaitReplyStatus.TimedOut:
                        return CpxInputType.Timeout;
                    case SendMessageWaitReplyStatus.SendFailed:
                        return CpxInputType.SendFailure;
                    case SendMessageWaitReplyStatus.Canceled:
                    default:
                        return CpxInputType.UnknownError;
                }
            }
            return CpxInputType.None;
        }

        /// <summary>
        /// A status other than '0' at index 3 means the command failed. The key byte at index 4 in
        /// A–F is mapped to enum values 10–15, e.g. 'C' gives 12. Any other byte is
        /// UnknownResponse.
        /// </summary>
        private static CpxInputType ParseCpx58Mode1Response(byte[] rsp)
        {
            // no need to verify message type since that was already done 
            // by the SendMessageWaitReply call that called this method
            if (rsp[3] != '0')
                return CpxInputType.CommandFailed;
            byte b = rsp[4];
            if (b >= 'A' && b <= 'F')
                return (CpxInputType)(b - 'A' + 10);
            return CpxInputType.UnknownResponse;
        }

        /// <summary>
        /// Shows four lines and waits up to the given timeout for a key press. On any failure the
        /// device command is cancelled first, so the terminal does not keep waiting for input.
        /// </summary>
        private CpxInputType Cpx58Mode1(string line1, string line2, string line3, string line4, int timeout)
        {
            var msg = BuildCpx58Mode01(line1, line2, line3, line4, true);
            var sender = new SendMessageWaitReplyHandler(this, msg, timeout, Is58Response);
            if (!sender.SendAndWait(_cancelPayment))
            {
                CancelCurrentCommand();
                switch (sender.Status)
                {
                    case SendMessageWaitReplyStatus.TimedOut:
                        return CpxInputType.Timeout;
                    case SendMessageWaitReplyStatus.SendFailed:
                        return CpxInputType.SendFailure;
                    case SendMessageWaitReplyStatus.Canceled:
                    default:
                        return CpxInputType.UnknownError;
                }
            }
            var rsp = sender.Response;
            return ParseCpx58Mode1Response(rsp);
        }

        /// <summary>
        /// Formats a secure prompt input request: the mode digit, fixed characters, the prompt text
        /// padded to 32, then the prompt index and the maximum input length, each as two uppercase
        /// hex digits (e.g. length 12 gives "0C").
        /// </summary>
        private static string BuildCpx58PromptInput(CpxSecurePrompt prompt, int timeout, Cpx58PromptInputMode mode, int maxInputLength)
        {
            if (maxInputLength < 1 && maxInputLength > 0x1F)
                throw new ArgumentOutOfRangeException("maxInputLength", maxInputLength, "maxInputLength must be between 1 and 31");
            var sb = new StringBuilder(80);
            sb.Append("58.");
            sb.Append((char)('0' + mode));
            sb.Append('6');
            sb.Append('0');
            sb.Append(PadTo(prompt.Text, 32, 'L'));
            sb.Append(prompt.Index.ToString("X2"));
            sb.Append(maxInputLength.ToString("X2"));
            return sb.ToString();
        }

        /// <summary>
        /// The digit at index 3 is converted to its numeric value and cast to CpxInputType.
        /// Anything other than None returns without data. Otherwise the two hex digits at index 4
        /// give the input length, e.g. "0A" followed by ten characters yields those ten characters.
        /// A reply shorter than that length throws.
        /// </summary>
        private static CpxInputType ParseCpx58xPromptInputResponse(byte[] rsp, out string result)
        {
            result = null;
            // no need to verify message type since that was already done 
            // by the SendMessageWaitReply call that called this method
            var type = (CpxInputType)(rsp[3] - '0');
            if (type != CpxInputType.None)
                return type;
            string resp = Encoding.ASCII.GetString(rsp, 4, rsp.Length - 4);
            int inputLength = Int32.Parse(resp.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            result = resp.Substring(2, inputLength);
            return type;
        }

        /// <summary>
        /// Sends the prompt and waits for the reply. On failure it cancels the device command and
        /// maps the wait status the same way as Cpx58Mode1; result stays null in that case.
        /// </summary>
        private CpxInputType Cpx58xPromptInput(CpxSecurePrompt prompt, int timeout, Cpx58PromptInputMode mode, int maxInputLength, out string result)
        {
            result = null;
            var msg = BuildCpx58PromptInput(prompt, timeout, mode, maxInputLength);
            var sender = new SendMessageWaitReplyHandler(this, msg, timeout, Is58Response);
            if (!sender.SendAndWait(_cancelPayment))
            {
                CancelCurrentCommand();
                switch (sender.Status)
                {
                    case SendMessageWaitReplyStatus.TimedOut:
                        return CpxInputType.Timeout;
                    case SendMessageWaitReplyStatus.SendFailed:
                        return CpxInputType.SendFailure;
                    case SendMessageWaitReplyStatus.Canceled:
                    default:
                        return CpxInputType.UnknownError;
                }
            }
            var rsp = sender.Response;
            return ParseCpx58xPromptInputResponse(rsp, out result);
        }

        /// <summary>
        /// Picks the French prompt when the language is French and the English prompt for any other
        /// language. Message IDs without a secure prompt throw.
        /// </summary>
        private CpxSecurePrompt GetSecurePrompt(PINPadMessageID messageId)
        {
            switch (messageId)
            {
                case PINPadMessageID.CASHBACK_AMOUNT:
                    return _language == TxnObject.Language.French ? CashbackAmountPromptFrench : CashbackAmountPromptEnglish;
                case PINPadMessageID.TIP_AMOUNT:
                    return _language == TxnObject.Language.French ? TipAmountPromptFrench : TipAmountPromptEnglish;
                case PINPadMessageID.ENTER_PIN:
                    return _language == TxnObject.Language.French ? EnterPinPromptFrench : EnterPinPromptEnglish;
            }
            throw new ArgumentException("messageId", "No secure prompt definition for message ID " + messageId.ToString());
        }

        /// <summary>
        /// Overlays the localized words onto a copy of the blank line: yes at column 0, correct at
        /// column 6 (only when enabled) and no at column 13. A text too long for its slot makes
        /// CopyTo throw.
        /// </summary>
        private string GetYesNoLine(bool enable_correct)
        {
            var blank = CpxBlankLine.ToCharArray();

            var yes = GetCpxText(PINPadMessageID.YES);
            var no = GetCpxText(PINPadMessageID.NO);
            var corr = GetCpxText(PINPadMessageID.CORR);

            yes.CopyTo(0, blank, 0, yes.Length);
            no.CopyTo(0, blank, 13, no.Length);
            if (enable_correct)
                corr.CopyTo(0, blank, 6, corr.Length);
            return new string(blank);
        }

        private CpxInputType DoSelectAccount()
        {
            // The body always returns on its first pass, so this works as a check: if the payment
            // is already cancelled, no prompt is shown and None is returned.
            while (!_cancelPayment.WaitOne(0, false))
            {
                var blank = CpxBlankLine.ToCharArray();

                var chq = GetCpxText(PINPadMessageID.CHEQ);
                var sav = GetCpxText(PINPadMessageID.SAV);

                chq.CopyTo(0, blank, 0, chq.Length);
                sav.CopyTo(0, blank, 13, sav.Length);

                string line2 = GetCpxText(PINPadMessageID.SELECT_ACCOUNT);
                string line3 = CpxBlankLine;
                string line4 = CpxBlankLine;
                string line5 = new string(blank);

                CpxInputType i;
                // Re-prompts while the result ranks above None, except that F1 and F4 are returned
                // at once. A result at or below None, such as a timeout or failure code if those
                // sort there, ends the loop and is returned as is.
                while ((i = Cpx58Mode1(line2, line3, line4, line5, _configuration.B2ConfigObject.Terminal.StandardEntryTimeout)) > CpxInputType.None)
                {
                    switch (i)
                    {
                        case CpxInputType.F1Key:
                        case CpxInputType.F4Key:
                            return i;
                    }
                }
                return i;
            }
            return CpxInputType.None;
        }

        /// <summary>
        /// Reply matcher so that only a 6C reply ends the wait for a scroll selection.
        /// </summary>
        private static bool Is6CResponse(byte[] message)
        {
            return StartsWith(message, "6C.");
        }

        /// <summary>
        /// Builds a scrolling selection list. The timeout is sent as one hex digit counting whole
        /// 5-second units, rounded down and capped at 15, e.g. 12000 ms gives 2 and 90000 ms gives
        /// 15. Each option is followed by \x1C and its zero-based index as four hex digits, then
        /// \x1E.
        /// </summary>
        private static string BuildCpx6CScrollSelect(string title, string[] options, int timeoutMs)
        {
            if (options == null)
                throw new ArgumentNullException("options");
            var sb = new StringBuilder(200);
            sb.Append("6C.0131");
            int to = timeoutMs / 5000;
            if (to > 15)
                to = 15;
            sb.Append(HexUtil.ToHexDigit(to));
            sb.Append("001");
            sb.Append(PadTo(title, 16, 'C')).Append('\x1E');
            sb.Append("Next        Prev").Append('\x1E');
            sb.Append("            Prev").Append('\x1E');
            sb.Append("Next            ").Append('\x1E');
            for(int i = 0; i < options.Length; ++i)
                sb.Append(options[i]).Append('\x1C').Append(i.ToString("X4")).Append('\x1E');
            return sb.ToString();    
        }

        /// <summary>
        /// A '0' status reads the selected entry as two decimal digits at index 4. The 1-based
        /// number is mapped to enum values from 100 upward, e.g. "03" gives 102. Status digits 1–5
        /// map to failure, cancel, correct or timeout.
        /// </summary>
        private static CpxInputType ParseCpx6CScrollSelectResponse(byte[] message)
        {
            string resp = Encoding.ASCII.GetString(message, 0, message.Length);
            switch(resp[3])
            {
                case '1':
                    return CpxInputType.CommandFailed;
                case '2':
                    return CpxInputType.CommandFailed;
                case '3':
                    return CpxInputType.CancelKey;
                case '4':
                    return CpxInputType.CorrectKey;
                case '5':
                    return CpxInputType.Timeout;
                default:
                    return CpxInputType.UnknownResponse;
                case '0':
                    int selected = Int32.Parse(resp.Substring(4, 2), NumberStyles.Integer, CultureInfo.InvariantCulture);
                    return (CpxInputType)(100 + selected - 1);
            }
        }

        /// <summary>
        /// Builds a key-load message of exactly 39 characters. The key type value is ORed into '0'
        /// (48) to form its digit, e.g. type 2 gives '2'. The key is followed by 16 '0' characters
        /// and "00". Keys that are not exactly 16 characters throw before anything is sent.
        /// </summary>
        private static string BuildCpx40KeyLoad(SessionKeyType keyType, string key)
        {
            if (key == null)
                throw new ArgumentNullException("key");
            if (key.Length != 16)
                throw new ArgumentException(string.Format("Key has invalid length {0}, expected length is 16", key.Length), "key");
            var sb = new StringBuilder(39);
            sb.Append("40.");
            sb.Append((char)(48 | (int)keyType));
            sb.Append('4');
            sb.Append(key);
            sb.Append('0', 16);
            sb.Append("00");
            return sb.ToString();
        }

        /// <summary>
        /// Data must be 1–200 bytes. The buffer size of 21 covers the 4-character prefix, one flag
        /// character and 16 '0' characters ahead of the data.
        /// </summary>
        private static byte[] BuildCpx64MacCalc(byte[] data)
        {
            if (data.Length < 1 || data.Length > 200)
                throw new ArgumentException(string.Format("Data to be MACed has invalid length {0}, valid range is 1-200", data.Length), "data");
            var bab = new ByteArrayBuilder(21 + data.Length);
            bab.Append("64.1");
            bab.Append('1');
            bab.Append('0', 16);
            bab.Append(data);
            return bab.ToByteArray();
        }

        /// <summary>
        /// The MAC must have at least 8 characters. Only the first 8 are sent, uppercased, so the
        /// buffer size of 29 is 21 header characters plus those 8.
        /// </summary>
        private static byte[] BuildCpx66MacVerify(byte[] data, string mac)
        {
            if (data.Length < 1 || data.Length > 200)
                throw new ArgumentException(string.Format("Data to be MACed has invalid length {0}, valid range is 1-200", data.Length), "data");
            if (mac.Length < 8)
                throw new ArgumentException(string.Format("MAC has invalid length {0}, expected length is 8", mac.Length), "mac");
            var bab = new ByteArrayBuilder(29 + data.Length);
            bab.Append("66.1");
            bab.Append('1');
            bab.Append('0', 16);
            bab.Append(mac.ToUpperInvariant(), 0, 8);
            bab.Append(data);
            return bab.ToByteArray();
        }
        
        /// <summary>
        /// Waits up to 1500 ms for the 40 reply. No reply and a non-'0' status at index 3 both
        /// throw, so callers can treat a normal return as a loaded key.
        /// </summary>
        private void LoadWorkingKey(SessionKeyType keyType, string key)
        {
            string cmd = BuildCpx40KeyLoad(keyType, key);
            var result = SendMessageWaitReply(cmd, 1500, Is40Response);
            if (result == null)
                throw new MsrFailureException("Device did not reply to 40.x command!");
            char status = (char)result[3];
            if (status != '0')
                throw new MsrFailureException("40.x command failed with status " + status);
        }

        /// <summary>
        /// On success the MAC is the 8 ASCII characters starting at index 4 of the reply.
        /// </summary>
        private string CalculateMac(byte[] data)
        {
            var cmd = BuildCpx64MacCalc(data);
            var result = SendMessageWaitReply(cmd, 1500, Is64Response);
            if (result == null)
                throw new MsrFailureException("Device did not reply to 64.x command!");
            char status = (char)result[3];
            if (status != '0')
                throw new MsrFailureException("64.x command failed with status code " + status);
            return Encoding.ASCII.GetString(result, 4, 8);
        }

        /// <summary>
        /// A '0' at index 3 only means the command ran. The character at index 4 is the
        /// verification result, which LoadKeysInternal treats as a match only when it is '0'.
        /// </summary>
        private char VerifyMac(byte[] data, string mac)
        {
            var cmd = BuildCpx66MacVerify(data, mac);
            var result = SendMessageWaitReply(cmd, 1500, Is66Response);
            if (result == null)
                throw new MsrFailureException("Device did not reply to 66.x command!");
            char status = (char)result[3];
            if (status != '0')
                throw new MsrFailureException("66.x command failed with status code " + status);
            return (char)result[4];
        }

        /// <summary>
        /// Only writes the MAC calculation command and returns whether the write succeeded. The 64
        /// reply is not waited for here; the read-state message handler routes 64 replies to
        /// Handle64Reply.
        /// </summary>
        private bool SendInteracMacCalculateCommand(IScriptCommandApi api)
        {
            if (_macCalculator == null)
            {
                log.LogMessage(MsrLogLevel.Error, "CalculateInteracMac(): _macCalclator is null!");
                return false;
            }
            if (_hostSupport == null)
            {
                log.LogMessage(MsrLogLevel.Error, "CalculateInteracMac(): _hostSupport is null!");
                return false;
            }
            // The current Interac sequence number is copied into the payment state first, so the
            // MAC block is built with it.
            _paymentState.InteracSequenceNumber = _hostSupport.InteracSequenceNumber;
            var txnRequestMacBlock = _macCalculator.GetTransactionRequestMacBlock(_paymentState);
            var cmd = BuildCpx64MacCalc(txnRequestMacBlock);
            return dev.WriteMessage(cmd);
        }

        /// <summary>
        /// Blocking form of the calculation: it waits for the device reply and stores the MAC in
        /// _paymentState.MacValue. Failures reported by the device throw from CalculateMac rather
        /// than returning false.
        /// </summary>
        private bool CalculateInteracMac()
        {
            if (_macCalculator == null)
            {
                log.LogMessage(MsrLogLevel.Error, "CalculateInteracMac(): _macCalclator is null!");
                return false;
            }
            if (_hostSupport == null)
            {
                log.LogMessage(MsrLogLevel.Error, "CalculateInteracMac(): _hostSupport is null!");
                return false;
            }
            _paymentState.InteracSequenceNumber = _hostSupport.InteracSequenceNumber;
            var txnRequestMacBlock = _macCalculator.GetTransactionRequestMacBlock(_paymentState);
            _paymentState.MacValue = CalculateMac(txnRequestMacBlock);
            return true;
        }

        /// <summary>
        /// Builds a PIN entry request using a clear PAN. The timeout is sent as one hex digit of
        /// 5-second units rounded up: -1 gives 0, 12000 gives (12000+4999)/5000 = 3, 0 is raised to
        /// 1, and anything above 75000 is capped at 15.
        /// </summary>
        private static string BuildCpx69PinEntry(int timeoutMs, int pinEntryLineNum, byte[] pan, int mainPromptLineNum, CpxSecurePrompt mainPrompt, string prompt2, string prompt3)
        {
            StringBuilder sb = new StringBuilder();

            int timeoutDigit;
            if (timeoutMs == -1)
                timeoutDigit = 0;
            else
            {
                int to = (timeoutMs + 4999) / 5000;
                if (to < 1)
                    timeoutDigit = 1;
                else if (to > 15)
                    timeoutDigit = 15;
                else
                    timeoutDigit = to;
            }

            sb.Append("69.").Append(HexUtil.ToHexDigitUpper(timeoutDigit));
            sb.Append(HexUtil.ToHexDigitUpper(pinEntryLineNum));
            sb.Append('0');
            // Takes the 12 PAN characters just before the last one (positions length-13 to
            // length-2), as in the ISO 9564 PIN block layout. A PAN shorter than 13 bytes throws.
            sb.Append(' ', 4).Append(Encoding.ASCII.GetString(pan, pan.Length - 13, 12));
            sb.Append('S');
            sb.Append(' ', 16);
            sb.Append("PIN=");
            int lineCount;
            // The line count follows the last non-empty extra prompt. A third prompt alone counts
            // as three lines.
            if (!String.IsNullOrEmpty(prompt3))
                lineCount = 3;
            else if (!String.IsNullOrEmpty(prompt2))
                lineCount = 2;
            else
                lineCount = 1;
            sb.Append(HexUtil.ToHexDigitUpper(lineCount));
            sb.Append(HexUtil.ToHexDigitUpper(mainPromptLineNum));
            sb.Append(mainPrompt.Index.ToString("X2"));
            // The main prompt text is sent without padding and ends with \x1C; the extra prompts
            // are padded to 16.
            sb.Append(mainPrompt.Text).Append('\x1C');
            if (lineCount >= 2)
            {
                sb.Append(PadTo(prompt2, 16, 'C')).Append('\x1C');
                if (lineCount >= 3)
                    sb.Append(PadTo(prompt3, 16, 'C')).Append('\x1C');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Same layout as the 69 message, with a key-management letter ('D' or 'S', other modes
        /// throw) and a PAN block that is either encrypted or clear. The timeout digit is computed
        /// exactly as in BuildCpx69PinEntry.
        /// </summary>
        private static string BuildCpx6LPinEntry(int timeoutMs, int pinEntryLineNum, KeyManagementMode keyType, TeliumSredData sredData, int mainPromptLineNum, CpxSecurePrompt mainPrompt, string prompt2, string prompt3)
        {
            StringBuilder sb = new StringBuilder();

            int timeoutDigit;
            if (timeoutMs == -1)
                timeoutDigit = 0;
            else
            {
                int to = (timeoutMs + 4999) / 5000;
                if (to < 1)
                    timeoutDigit = 1;
                else if (to > 15)
                    timeoutDigit = 15;
                else
                    timeoutDigit = to;
            }

            sb.Append("6L.").Append(HexUtil.ToHexDigitUpper(timeoutDigit));
            sb.Append(HexUtil.ToHexDigitUpper(pinEntryLineNum));
            switch (keyType)
            {
                case KeyManagementMode.DUKPT:
                    sb.Append('D');
                    break;
                case KeyManagementMode.Session:
                    sb.Append('S');
                    break;
                default:
                    throw new NotSupportedException("Cannot build 6L message for key type " + keyType.ToString());
            }
            sb.Append('0');
            // With encryption on, flag '1' is followed by the masked PAN length as two digits
            // (e.g. 16 gives "16") and the encrypted PAN.
            if (sredData.cryptflag)
            {
                sb.Append('1');
                sb.Append(sredData.maskedpan.Length.ToString("00"));
                sb.Append(sredData.aespan);
            }
            else
            {
                sb.Append('0');
                // The clear PAN is disposed when the using block ends, after its length and 12
                // digits (excluding the last) have been copied into the message after 20 spaces.
                using (var clearPan = sredData.GetClearPan())
                {
                    sb.Append(clearPan.Length.ToString("00"));
                    sb.Append(' ', 20).Append(clearPan.Substring(clearPan.Length - 13, 12));
                }
            }
            int lineCount;
            if (!String.IsNullOrEmpty(prompt3))
                lineCount = 3;
            else if (!String.IsNullOrEmpty(prompt2))
                lineCount = 2;
            else
                lineCount = 1;
            sb.Append(HexUtil.ToHexDigitUpper(lineCount));
            sb.Append(HexUtil.ToHexDigitUpper(mainPromptLineNum));
            sb.Append(mainPrompt.Index.ToString("X2"));
            sb.Append(mainPrompt.Text).Append('\x1C');
            if (lineCount >= 2)
            {
                sb.Append(PadTo(prompt2, 16, 'C')).Append('\x1C');
                if (lineCount >= 3)
                    sb.Append(PadTo(prompt3, 16, 'C')).Append('\x1C');
            }
            return sb.ToString();
        }

        private bool PromptForPin(IScriptCommandApi api)
        {
            string cmd;
            if (_e2eeMode)
                cmd = CpxMsrDevice.BuildCpx6LPinEntry(_configuration.B2ConfigObject.Terminal.PINEntryTimeout, 3, KeyManagementMode.Session, _sredData, 1, GetSecurePrompt(PINPadMessageID.ENTER_PIN), null, null);
            else
                using (var mclearPan = _sredData.GetClearPan())
                    cmd = CpxMsrDevice.BuildCpx69PinEntry(_configuration.B2ConfigObject.Terminal.PINEntryTimeout, 3, (byte[])mclearPan, 1, GetSecurePrompt(PINPadMessageID.ENTER_PIN), null, null);
            if (!dev.WriteMessage(cmd))
                return false;
            return true;
        }

    }
}
