using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using MsrLib;
using MsrLib.Logging;
using WelsaLor.Logging;
using WelsaLor.Util;

namespace WelsaLor
{
    /// <summary>
    /// The agent's WCF service for the UI. One instance serves every session; the callback channel of
    /// the last UI that called InitiateConnection is the one the lanes report to. It is its logger's
    /// console, so the log entries go to that UI as well.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class SynolixAgent : ISynolixAgent, IConsoleLogger
    {
        /// <summary>
        /// The card number GetTestTokenFromSynolix sends to CardStor.
        /// </summary>
        private const string TestCardNumber = "4111111111111111";

        private static ISynolixCallBacks _callback;
        private static volatile bool _uiButtonPressed;
        private static volatile bool _useDCC;

        private WelsaLorLogger _logger;
        private ConfigHelper _cfg;

        public SynolixAgent(WelsaLorLogger logger, ConfigHelper cfg)
        {
            _logger = logger;
            _cfg = cfg;
            _logger.ConsoleLogger = this;
        }

        public void LogMessage(string subname, string message)
        {
            ISynolixCallBacks cb = getDispatcher();
            if (cb == null)
                return;
            try
            {
                cb.WriteLogEntry(LogLevel.Information, message);
            }
            catch (CommunicationException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void LogMessage(string format, params object[] args)
        {
            LogMessage(null, string.Format(format, args));
        }

        /// <summary>
        /// The UI's callback channel, or null while no UI is connected.
        /// </summary>
        public static ISynolixCallBacks getDispatcher()
        {
            ISynolixCallBacks cb = _callback;
            if (cb == null || ((ICommunicationObject)cb).State != CommunicationState.Opened)
                return null;
            return cb;
        }

        /// <summary>
        /// Set by the UI's DCC prompting switch: no currency offer is made while it is true.
        /// </summary>
        public static bool IgnoreDCC { get; set; }

        public static bool getUseDCC()
        {
            return _useDCC;
        }

        public static bool getUiButtonPressed()
        {
            return _uiButtonPressed;
        }

        public static void setUiButtonPressed(bool pressed)
        {
            _uiButtonPressed = pressed;
        }

        /// <summary>
        /// Reads a card on the first lane with a device and returns its token ("ERROR" when it
        /// fails or no device is there).
        /// </summary>
        public string GetTokenFromSynolix()
        {
            SynolixLane lane = SynolixDaemon.SynolixLaneCollection.getLanes().FirstOrDefault(l => l.Device != null);
            if (lane == null)
                return "ERROR";
            using (var lockHandle = lane.Lock.TryLock("GetTokenFromSynolix", 500))
            {
                if (!lockHandle.IsOwner)
                    return "ERROR";
                TransactionRequest req = new TransactionRequest();
                req.LaneId = lane.LaneId;
                req.CreateTokenOnly = true;
                TransactionResponse rsp = lane.RunTransaction(req, null);
                return rsp.Token ?? "ERROR";
            }
        }

        public string GetTestTokenFromSynolix()
        {
            return new SynolixAgentTokenRequestor(_logger, _cfg, TestCardNumber).token;
        }

        public void Ping()
        {
        }

        public void InitiateConnection(bool x)
        {
            _callback = OperationContext.Current.GetCallbackChannel<ISynolixCallBacks>();
            _logger.LogMessage(MsrLogLevel.Info, "UI connected");
        }

        /// <summary>
        /// Cancels the operation running on the lane's device.
        /// </summary>
        public void ResetDevice(int laneID)
        {
            SynolixLane lane = MsrLibKernel.GetLane(laneID, false) as SynolixLane;
            IMsrPaymentOperation op = lane == null ? null : lane.GetOperation();
            if (op == null)
                return;
            try
            {
                op.Abort("Reset by the user");
            }
            catch (Exception ex)
            {
                _logger.LogMessage(MsrLogLevel.Warning, "Reset of lane {0} failed: {1}", laneID, ex.Message);
            }
        }

        public KeyValuePair<string, string>[] GetConfig()
        {
            var settings = ConfigurationManager.AppSettings;
            return settings.AllKeys.Select(k => new KeyValuePair<string, string>(k, settings[k])).ToArray();
        }

        public void UseDCC(bool useDCC)
        {
            _useDCC = useDCC;
            _uiButtonPressed = true;
        }

        public void BatchIgnoreDCC()
        {
            IgnoreDCC = true;
        }

        public void HonorDCC()
        {
            IgnoreDCC = false;
        }

        public void ForceRBAFileWrite()
        {
            ThreadPool.QueueUserWorkItem(SynolixLane.TriggerRbaWrite);
        }
    }
}
