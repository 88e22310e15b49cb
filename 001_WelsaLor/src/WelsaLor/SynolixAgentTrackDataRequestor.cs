/*
 * Copies the track, mode and KSN fields of a card-read event into public properties for the
 * caller, and sets _errorcode to "100". No request is submitted. Construction and the dispatcher
 * handling match the token requestor: treq supplies store and terminal, and the UI dispatcher
 * comes from SynolixAgent. A read pushes only the Processing state to the UI; nothing afterwards
 * moves it to Closed or to a result state.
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
    internal class SynolixAgentTrackDataRequestor
    {
        private IMsrLogger _logger = null;

        private WelsaLor.Util.ConfigHelper _cfg;
        private WelsaLor.Util.SynolixClientConfigHelper scCfg;
        private ISynolixCallBacks _dispatcher = null;
        private string _fakeCard;
        public TransactionRequest _transreq = null;

        private string _tokentype = null;
        private string _storeID = null;
        private string _terminalId = null;

        public string token { get; set; }
        public string _errorcode { get; set; }

        public string _nameOnCard { get; set;}
        
        public string _EncMode { get; set; }
        public string _EntryMode { get; set; }
        public string _MsrType { get; set; }
        public string _Track1 { get; set; }
        public string _Track1e { get; set; }
        public string _Track1m { get; set; }
        public string _Track1len { get; set; }
        public string _Track2 { get; set; }
        public string _Track2e { get; set; }
        public string _Track2m { get; set; }
        public string _Track2len { get; set; }
        public string _Tracke { get; set; }
        public string _TrackKsn { get; set; }
        public MsrOperationResult? Result { get; set; }


        /// <summary>
        /// treq must not be null, because its store, terminal and the request itself are read here.
        /// </summary>
        public SynolixAgentTrackDataRequestor(MsrLib.Logging.IMsrLogger logger, WelsaLor.Util.ConfigHelper cfg, string tokenType, TransactionRequest treq)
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
        /// A disposed dispatcher is replaced but the state is not resent, and an aborted channel is
        /// logged as a warning.
        /// </summary>
        public void UpdateUIDeviceState(DeviceState state)
        {
            if (_dispatcher != null)
            {
                try
                {
                    _dispatcher.UpdateDeviceState(state);
                }
                catch (ObjectDisposedException e)
                {
                    _dispatcher = SynolixAgent.getDispatcher();
                }
                catch (CommunicationObjectAbortedException e)
                {
                    _logger.LogMessage(MsrLogLevel.Warning, "3102" + e.Message);
                }
            }
        }

        /// <summary>
        /// Result is recorded for every event, but the fields are filled only for CardRead events;
        /// a cancelled read sends no UI state.
        /// </summary>
        public void CardRead_Event(object sender, MsrOperationEventArgs e)
        {
            this.Result = e.Result;
            if (e.EventType == MsrEventType.CardRead)
            {
                UpdateUIDeviceState(DeviceState.Processing);
                CardStorService cs = new CardStorService();

                cs.Url = _cfg.GetStringSetting("cardStorUrl");
                CardStorRequest csreq = new CardStorRequest();
                this._nameOnCard = e.NameOnCard;
                this._EncMode = e.GetEncryptionModeString();
                this._EntryMode = e.GetEntryModeString();
                this._MsrType = e.MsrType;
                this._Track1 = e.GetTrack1String();
                this._Track1e = e.Track1Encrypted;
                this._Track1m = e.Track1Masked;
                this._Track1len = e.GetTrack1PlaintextLengthString();
                this._Track2 = e.GetTrack2String();
                this._Track2e = e.Track2Encrypted;
                this._Track2m = e.Track2Masked;
                this._Track2len = e.GetTrack2PlaintextLengthString();
                this._Tracke = e.TrackBothEncrypted;
                this._TrackKsn = e.TrackKsn;
                
                // "100" is set whenever a read completes, whatever the event's Result.
                this._errorcode = "100";
            }
        }
        
    }
}
