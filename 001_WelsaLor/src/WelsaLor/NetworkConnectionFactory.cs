/*
 * Opens a TCP connection to the host and port from the data-channel context, then hands the
 * connected socket to the base class wrapped in a SocketDataChannel. OpenImpl queues the work on
 * the thread pool, where the port is validated. A literal IP address is used directly; otherwise
 * an asynchronous DNS lookup runs first. ConnectToNextAddress then tries the addresses in order
 * and moves to the next one whenever an attempt throws or its callback fails. These callbacks
 * share _server, _addressList and _nextAddress, and Cancel closes the socket from outside them.
 */
using System;
using System.Web;
using System.Diagnostics;
using WelsaLor.Logging;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace WelsaLor
{
    /// <summary>
    /// Base class for code that opens network connections
    /// </summary>
    class NetworkConnectionFactory : DataChannelFactoryEx
    {
        /// <summary>
        /// Holds the socket of the attempt in progress. ConnectCallback and OnConnectionCompleted
        /// read it, each new attempt replaces it, and CloseServerSocket sets it to null.
        /// </summary>
        public Socket _server;
        private int _serverPort;
        
        /// <summary>
        /// Holds the candidate addresses; _nextAddress indexes the next one to try.
        /// </summary>
        private IPAddress[] _addressList;
        private int _nextAddress;
        /// <summary>
        /// Kept only so the failure log in ConnectCallback can name the endpoint that was
        /// attempted.
        /// </summary>
        private EndPoint _currentEndPoint;

        /// <summary>
        /// These values are copied from the context at construction, and extPort is parsed only
        /// when a connection starts.
        /// </summary>
        public string extHostname;
        public string extPort;

        public NetworkConnectionFactory(DataChannelContext context)
            : base(context)
        {
            extHostname = context.Host;
            extPort = context.Port;
        }

        public override void Cancel()
        {
            LogMessage("Cancel requested");
            base.Cancel();
            // Reads the field once into a local, so a concurrent CloseServerSocket setting it to
            // null cannot slip in between the check and Close.
            Socket server = _server;
            if (server != null)
                server.Close();
        }

        /// <summary>
        /// If the underlying device has been removed, close our connection and
        /// stop trying to open a new one.
        /// </summary>
        private bool DieIfDeviceRemoved()
        {
            // Only the Canceled flag is checked here; on true the socket is closed, and every
            // caller returns early.
            if (this.Canceled)
            {
                Die();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Makes the Close call and the reset to null happen together.
        /// </summary>
        readonly object _disconnectSyncRoot = new Object();
        private void CloseServerSocket()
        {
            // Any exception from Close is swallowed, so Die still finishes its shutdown.
            try
            {
                if (_server != null)
                {
                    LogMessage("Closing server socket");
                    lock (_disconnectSyncRoot)
                    {
                        _server.Close();
                        _server = null;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stop the data channel.  ConnectionStream.ChannelClosed does NOT get fired.
        /// </summary>
        private void Die()
        {
            LogMessage("{0}: Dying", GetType().Name);
            CloseServerSocket();
        }

        // Begins the connection process.
        protected override void OpenImpl()
        {
            // Returns at once; the connection work runs on a thread pool thread.
            ThreadPool.QueueUserWorkItem(StartNewConnection);
        }
        // Just to capture exceptions in the ThreadPool
        private void StartNewConnection(object unused)
        {
            try
            {
                // Any exception, including a bad port, is logged and ends in Die, which closes the
                // socket without calling OnDataChannelFailed.
                StartNewConnection();
            }
            catch (Exception ex)
            {
                LogMessage("Error connecting to server: {0}", ex);
                Die();
            }
        }
        private void StartNewConnection()
        {
            string serverHostname = null;
            int serverPort = 0;

            // If the device has been removed, don't bother talking to the network
            if (DieIfDeviceRemoved())
                return;

            serverHostname = extHostname;

            string spString = extPort;
            {
                // The port must parse and lie between 1 and 65535, so "abc", "0" and "70000" all
                // throw into the wrapper's catch.
                if (!int.TryParse(spString, out serverPort))
                    throw new Exception("Invalid port setting in the fetched configuration");
                if (serverPort < 1 || serverPort > 65535)
                    throw new Exception("Invalid port " + serverPort + " (must be 1-65535)");
                _serverPort = serverPort;
            }

            // Setup a connection of the known type
            LogMessage("{0}: server {1}:{2}", GetType().Name, serverHostname, serverPort);

            // IPv4 or IPv6 address?
            IPAddress ipAddress;
            // A literal address skips DNS and becomes a one-element list, so a single failed
            // connect leads to OnDataChannelFailed.
            if (IPAddress.TryParse(serverHostname, out ipAddress))
            {
                _addressList = new IPAddress[] { ipAddress };
                _nextAddress = 0;
                ConnectToNextAddress();
                return;
            }

            // No, start the DNS lookup
            LogMessage("Performing DNS lookup for '{0}'...", serverHostname);
            // DnsLookupComplete continues on a callback thread; the state argument is null because
            // everything the callback needs lives in fields.
            Dns.BeginGetHostEntry(serverHostname, DnsLookupComplete, null);
        }
        private void DnsLookupComplete(IAsyncResult iar)
        {
            try
            {
                IPHostEntry hostEntry = Dns.EndGetHostEntry(iar);
                LogMessage("Found {0} addresses for {1}",
                           hostEntry.AddressList.Length, hostEntry.HostName);
                // An empty address list falls straight through to the all-attempted failure in
                // ConnectToNextAddress.
                this._addressList = hostEntry.AddressList;
                this._nextAddress = 0;
                ConnectToNextAddress();
            }
            catch (Exception ex)
            {
                LogMessage("DNS lookup failed: {0}", ex);
                OnDataChannelFailed();
            }
        }
        private void ConnectToNextAddress()
        {
            if (DieIfDeviceRemoved())
                return;

            // An index at or past the end means every address has been tried, or that the list was
            // empty.
            if (_nextAddress >= _addressList.Length)
            {
                LogMessage("Failure: All {0} addresses attempted, none succeeded",
                           _addressList.Length);
                OnDataChannelFailed();
                return;
            }

            // The post-increment advances the index before connecting, so both this catch and
            // ConnectCallback's catch move on to the following address.
            IPAddress ipAddress = _addressList[_nextAddress++];
            try
            {
                LogMessage("Beginning connection to {0}:{1}", ipAddress, _serverPort);
                EndPoint ep = new IPEndPoint(ipAddress, _serverPort);
                _currentEndPoint = ep;

                _server = new Socket(ipAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                // Completion arrives in ConnectCallback; a synchronous throw here recurses once
                // for each remaining address until the list is exhausted.
                _server.BeginConnect(ep, ConnectCallback, null);
            }
            catch (Exception ex)
            {
                LogMessage("Error trying to connect to {0}:{1}: {2}", ipAddress, _serverPort, ex);
                ConnectToNextAddress();
            }
        }

        /// <summary>
        /// Raises opening and then opened, in that order, on the new channel; if either throws, the
        /// failure is reported through OnDataChannelFailed.
        /// </summary>
        protected virtual void OnConnectionCompleted()
        {
            try
            {
                SocketDataChannel channel = new SocketDataChannel
                    (_server, GetLogger());

                OnDataChannelOpening(channel);
                OnDataChannelOpened(channel);
            }
            catch (Exception e)
            {
                LogMessage("OnConnectionCompleted: Error: {0}", e);
                OnDataChannelFailed();
            }
        }

        // Callback for BeginConnect
        private void ConnectCallback(IAsyncResult iar)
        {
            try
            {
                _server.EndConnect(iar);
                LogMessage("Connection to {0} succeeded!", _server.RemoteEndPoint);

                // Keepalive and the socket options are set before the channel is built; a failure
                // in any of them is treated like a failed connect.
                _server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                MsrLib.NetworkUtil.SetKeepAliveTimes(_server, true, 3600000, 60000);
                _server.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, true);
                
                OnConnectionCompleted();
            }
            catch (Exception ex)
            {
                // A failure in EndConnect, in the socket options or in a Cancel-closed socket all
                // continue with the next address, unless Canceled stops it.
                LogMessage("Error trying to connect to {0}: {1}", _currentEndPoint, ex);
                ConnectToNextAddress();
            }
        }

        /// <summary>
        /// Network-specific metafactory, overrides CreateFactoryImpl
        /// </summary>
        public class Metafactory : DataChannelMetafactory
        {
            /// <summary>
            /// Builds a fresh factory from the context on each call.
            /// </summary>
            protected override DataChannelFactory CreateFactoryImpl
                (DataChannelContext context, IDataChannel prevChannel)
            {
                return new NetworkConnectionFactory(context);
            }
        }


    }
}
