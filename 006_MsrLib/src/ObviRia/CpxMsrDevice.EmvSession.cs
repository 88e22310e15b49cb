using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using MsrLib;
using MsrLib.Logging;
using OperaServiceLibrary.SyroLix;
using static ZalroNo.Message;

namespace ObviRia
{
    /// <summary>
    /// Big-endian (network order) byte conversion for the EMV data elements.
    /// </summary>
    internal static class NetworkBitConverter
    {
        public static byte[] GetBytes(int value)
        {
            return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }
    }

    internal partial class CpxMsrDevice
    {
        #region EMV session

        private bool OpenEmvSession()
        {
            return RunEmvSessionCommand(CpxEmvSyncFunction.OpenSession);
        }

        private bool CloseEmvSession()
        {
            return RunEmvSessionCommand(CpxEmvSyncFunction.CloseSession);
        }

        /// <summary>
        /// Sends the F1 open or close session command and waits for the terminal's sync reply to
        /// it. The engine's sync listener is swapped out for the wait, as EmvInit does with the
        /// async one, because the engine thread itself may be the caller.
        /// </summary>
        private bool RunEmvSessionCommand(CpxEmvSyncFunction function)
        {
            CpxEmvSyncMessage reply = null;
            var replied = new ManualResetEvent(false);
            CpxEmvSyncResponseCallback previous = dev.EmvSyncResponseReceived;
            CpxEmvSyncResponseCallback listener = delegate(CpxEmvCommManager sender, CpxEmvSyncMessage msg)
            {
                if (msg.Function == function)
                {
                    reply = msg;
                    replied.Set();
                }
                else if (previous != null)
                {
                    previous(sender, msg);
                }
            };
            dev.EmvSyncResponseReceived = listener;
            try
            {
                bool sent = function == CpxEmvSyncFunction.OpenSession ? dev.StartEmvSession() : dev.StopEmvSession();
                if (!sent || !replied.WaitOne(CpxCommManager.EmvCommandTimeout, false))
                {
                    log.LogMessage(MsrLogLevel.Error, "No reply to EMV {0}", function);
                    return false;
                }
            }
            finally
            {
                dev.EmvSyncResponseReceived = previous;
            }

            CpxEmvCommandStatus status = CpxEmvCommManager.GetEmvSyncCommandStatus(reply);
            if (function == CpxEmvSyncFunction.OpenSession)
            {
                _emvSessionOpen = status == CpxEmvCommandStatus.Success || status == CpxEmvCommandStatus.SessionAlreadyOpen;
                if (_emvSessionOpen)
                    _emvClosedSignal.Reset();
                return _emvSessionOpen;
            }
            _emvSessionOpen = false;
            _emvClosedSignal.Set();
            return status == CpxEmvCommandStatus.Success;
        }

        #endregion

        #region EMV state messages

        /// <summary>
        /// Handles what the Vega EMV application sends while a chip transaction runs: application
        /// selection, confirmations, going online, call-backs and the end of the transaction.
        /// Standard messages are read as in the card-read state.
        /// </summary>
        private void EmvStateMessageHandler(IMessageHandlerApi engine, CpxMessage message, ref CpxMessageResult result)
        {
            if (message.MessageType != CpxMessageType.EmvAsyncMessage)
            {
                if (message.MessageType != CpxMessageType.EmvSyncMessage)
                    ReadCardStateMessageHandler(engine, message, ref result);
                return;
            }

            CpxEmvAsyncMessage msg = message.AsyncMessage;
            if (msg.Status == CpxEmvAsyncMessageStatus.EmvClosedSession)
            {
                _emvSessionOpen = false;
                _emvClosedSignal.Set();
                result = CpxMessageResult.Handled;
                return;
            }

            switch (msg.Service)
            {
                case VegaEmvService.EMV_SELECT_APPLICATION:
                    {
                        var applist = new List<ApplicationListEntry>();
                        foreach (string entry in Encoding.GetString(msg.Data, msg.DataOffset, msg.DataCount).Split(new char[] { '\x1C' }, StringSplitOptions.RemoveEmptyEntries))
                            applist.Add(new ApplicationListEntry(entry));
                        if (applist.Count == 1)
                            result = CpxMessageResult.CallSubroutine(EmvAppSelectionManager.CreateReplyScript(applist[0]));
                        else
                            result = CpxMessageResult.CallSubroutine(new EmvAppSelectionManager(this, applist).CreateEngineScript());
                        break;
                    }
                case VegaEmvService.EMV_CONFIRM:
                    HandleEmvConfirm(engine, msg, ref result);
                    break;
                case VegaEmvService.EMV_GO_ONLINE:
                    HandleEmvGoOnline(engine, msg, ref result);
                    break;
                case VegaEmvService.EMV_CALL_BACK:
                    HandleEmvCallback(engine, msg, ref result);
                    break;
                case VegaEmvService.EMV_STOP_TRANSACTION:
                    HandleEmvTransactionEnd(msg);
                    result = CpxMessageResult.Handled;
                    break;
                default:
                    log.LogMessage(MsrLogLevel.Verbose, "Unhandled EMV message {0} / {1}", msg.Service, msg.Reason);
                    break;
            }
        }

        /// <summary>
        /// The card's final decision: the approval or the decline script, then payment complete.
        /// </summary>
        private void HandleEmvTransactionEnd(CpxEmvAsyncMessage msg)
        {
            MsrInputEventFields f = new MsrInputEventFields();
            f.EventType = OldMsrEventType.PaymentComplete;
            f.ChipMode = true;
            if (msg.DataCount > 0)
                f.ChipData = new ChipData(CpxTlvParser.ParseTlvData(msg.Data, msg.DataOffset, msg.DataCount));

            if (msg.Reason == VegaEmvReason.EMV_APPROVED)
            {
                RunBackgroundScript("ApprovalScript", _configuration.Completion.ApprovalScript);
            }
            else
            {
                RunBackgroundScript("DeclineScript", _configuration.Completion.DeclineScript);
            }
            RaisePaymentInput(f);
        }

        private CpxEngineScript GetEmvConfirmYesNoScript(string tone, PINPadMessageID prompt, string text)
        {
            var commands = new List<CpxScriptCommand>();
            if (tone != null)
                commands.Add(new CpxScriptCommand("5B." + tone));
            commands.Add(new CpxScriptCommand("TIMEOUT." + _configuration.B2ConfigObject.Terminal.StandardEntryTimeout));
            commands.Add(new CpxScriptCommand(BuildCpx58Mode01(GetCpxText(prompt), text ?? CpxBlankLine, CpxBlankLine, GetYesNoLine(false), true), -1));
            return new CpxEngineScript("EmvConfirmYesNo", EmvConfirmMessageHandler, commands.ToArray());
        }

        /// <summary>
        /// Replies to the EMV application. A failed send falls back to the stripe when asked to,
        /// else ends the payment.
        /// </summary>
        private bool SendEmvAsyncReply(VegaEmvService service, VegaEmvReason reason, byte[] data, bool fallbackIfFailed)
        {
            CpxEmvCommandStatus status;
            if (dev.SendEmvAsyncCommand(service, reason, data, out status))
                return true;

            log.LogMessage(MsrLogLevel.Error, "Error sending {0} / {1}: {2}", service, reason, status);
            if (!fallbackIfFailed || !DoMsrFallback(MsrFallbackReasonCode.EmvCodeMalfunction, FallbackMode.Technical, "EMV reply failed"))
                TerminatePayment(CreateFailureResult(OldMsrEventType.InternalError, "EMV reply failed: " + status));
            return false;
        }

        /// <summary>
        /// EMVCMD.&lt;service&gt;(&lt;reason&gt;[, 0x&lt;hex data&gt;]), the form in which
        /// GenericEmvReplyScriptCommand writes its replies to the log.
        /// </summary>
        private bool RunEmvSubcommand(IScriptCommandApi api, CpxScriptCommand cmd)
        {
            Match m = Regex.Match(cmd.Command, @"^EMVCMD\.(\w+)\((\w+)(?:,\s*0x([0-9A-Fa-f]*))?\)$");
            if (!m.Success)
            {
                log.LogMessage(MsrLogLevel.Error, "Script contains invalid EMVCMD: {0}", cmd.Command);
                return false;
            }
            var service = (VegaEmvService)Enum.Parse(typeof(VegaEmvService), m.Groups[1].Value);
            var reason = (VegaEmvReason)Enum.Parse(typeof(VegaEmvReason), m.Groups[2].Value);
            byte[] data = m.Groups[3].Success ? HexUtil.HexToBytes(m.Groups[3].Value) : null;
            return SendEmvAsyncReply(service, reason, data, false);
        }

        /// <summary>
        /// The card data of the E2EE chip tag FF1D is laid out as the tracks of a 6I reply.
        /// </summary>
        private Parse6IResult Parse_ChipTag_VegaE2EEData(byte[] data)
        {
            return ParseSredSwipeOutput(new StringScanner(Encoding.GetString(data), 0));
        }

        #endregion

        #region Authorization

        private bool IsFollowupRequired(MsrInputEventFields f)
        {
            return _hostSupport.IsFollowupRequired(_paymentState, ToOperationEventFields(f));
        }

        /// <summary>
        /// The host support sees the request as operation event fields; what it sets is copied back.
        /// </summary>
        private void BeforeAuthorize(MsrInputEventFields f)
        {
            MsrOperationEventFields of = ToOperationEventFields(f);
            _hostSupport.BeforeAuthorize(_paymentState, of);
            f.HostControlData = of.HostControlData;
            f.CardType = of.CardType;
            f.FallbackReason = of.FallbackReason;
            f.Mac = of.Mac;
            f.PosSeqNum = of.PosSeqNum;
        }

        private MsrOperationEventFields ToOperationEventFields(MsrInputEventFields f)
        {
            MsrOperationEventFields of = new MsrOperationEventFields();
            of.MerchantId = MerchantId;
            of.TerminalId = TerminalId;
            of.EntryMode = f.EntryMode;
            of.TransactionAmount = f.TransactionAmount;
            of.CashBackAmount = f.CashBackAmount;
            of.TipAmount = f.TipAmount;
            of.ChipData = f.ChipData;
            of.ChipMode = f.ChipMode;
            of.CardType = f.CardType;
            of.FallbackReason = f.FallbackReason;
            of.Mac = f.Mac;
            of.PosSeqNum = f.PosSeqNum;
            of.AccountType = f.AccountType;
            of.IssuerScriptResults = f.IssuerScriptResults;
            of.HostControlData = f.HostControlData;
            return of;
        }

        #endregion
    }
}
