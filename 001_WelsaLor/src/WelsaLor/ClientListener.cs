/*
 * Accepts TCP connections on a listening socket and hands each one to a new ClientConnection,
 * which starts reading at once. The constructor begins the first accept. Every completion begins
 * the next accept before setting up the connection, so one client failing setup does not stop
 * listening. Dispose sets _shutdown before closing the socket, so the pending accept that then
 * fails returns without logging.
 */
using System;
using System.Net.Sockets;
using MsrLib.Logging;
using WelsaLor.Logging;

namespace WelsaLor
{
    public class ClientListener : IDisposable
    {
        private readonly Socket _listener;
        private readonly WelsaLorLogger _logger;
        private readonly IRequestDispatcher _dispatcher;
        private bool _shutdown = false;

        public ClientListener(Socket listener, WelsaLorLogger logger, IRequestDispatcher dispatcher)
        {
            _listener = listener;
            _logger = logger;
            _dispatcher = dispatcher;
            listener.BeginAccept (AcceptHandler, null);
        }

        void AcceptHandler (IAsyncResult iar) {
            bool nextAcceptStarted = false;
            try {
                Socket client = _listener.EndAccept (iar);
                _logger.LogMessage (MsrLogLevel.Debug, "Accepted connection from {0}", client.RemoteEndPoint);
                _listener.BeginAccept (AcceptHandler, null);
                nextAcceptStarted = true;
                ClientConnection cc = new ClientConnection (client, _logger, _dispatcher);
                cc.StartReadingNextMessage ();
            }
            catch (Exception e) {
                if (_shutdown) return;
                _logger.LogMessage (MsrLogLevel.Critical, "Unhandled exception in accept() call: {0}", e);
                // Re-arms only when the failure came before the next accept was started, so at
                // most one accept is pending.
                if (!nextAcceptStarted) {
                    try {
                        _listener.BeginAccept (AcceptHandler, null);
                    }
                    catch (Exception e2) {
                        if (!_shutdown)
                            _logger.LogMessage (MsrLogLevel.Critical, "Unhandled exception in accept() call: {0}", e2);
                    }
                }
            }
        }

        public void Dispose () {
            _shutdown = true;
            try {
                _listener.Close();
            }
            catch { }
        }
    }
}
