/*
 * Wraps a client socket connection and raises OnDropEvent when the base class reports the
 * connection dropped, so a subscriber can start a reconnect.
 */
using System;
using System.Net.Sockets;
using WelsaLor.Logging;
using MsrLib;
using MsrLib.Logging;
using WelsaLor.Util;

namespace WelsaLor
{
    /// <summary>
    /// Carries a text description of the drop to OnDropEvent handlers.
    /// </summary>
    public class DropEventArgs : EventArgs
    {
        public readonly string whatHappened;
        public DropEventArgs(string args)
        {
            whatHappened = args;
        }
    }

    internal class SynolixClientConnection : ClientConnection
    {
        private Socket _client;
        private WelsaLorLogger _logger;
        private IRequestDispatcher _dispatcher;
        private ConfigHelper _cfg;

        public event DropEventHandler OnDropEvent;
        public SynolixClientConnection(Socket client, WelsaLorLogger logger, IRequestDispatcher dispatcher, ConfigHelper cfg)
            : base(client, logger, dispatcher)
        {
            _client = client;
            _logger = logger;
            _dispatcher = dispatcher;
            _cfg = cfg;
        }

        /// <summary>
        /// The base handling runs first. Only when a handler is subscribed is the reconnect logged
        /// with _clientAddress and OnDropEvent raised with "Connection Dropped"; handlers run on
        /// the thread that called OnDrop.
        /// </summary>
        protected override void OnDrop()
        {
            base.OnDrop();
            if (OnDropEvent != null)
            {
                _logger.LogMessage(MsrLogLevel.Info, "Will attempt to reconnect to {0}", _clientAddress);
                OnDropEvent.Invoke(this, new DropEventArgs("Connection Dropped"));
            }
        }
    }
}
