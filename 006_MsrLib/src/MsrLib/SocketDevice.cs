/*
 * Adapts a connected TCP socket to the library's stream-device interfaces. The device path is the
 * socket's remote endpoint, set at construction. Reads and writes go straight to the socket, and
 * Pump hands the device to StreamPump. A one-time Disconnected event fires when a read returns 0
 * bytes or when the device is disposed, whichever comes first.
 */
using System;
using System.Net;
using System.Net.Sockets;
using InTheHand.Net.Sockets;
using InTheHand.Net;

namespace MsrLib {
    //-----------------------------------------------------------------------
    // Special class used because TCP/IP sockets need special treatment
    //-----------------------------------------------------------------------
    internal class SocketDevice : IGenericStreamDevice, IStreamPump {
        private bool _disconnected;
        private Socket _s;
        private string _devicePath;

        /// <summary>
        /// Returns a fixed value; it is not queried from the socket.
        /// </summary>
        public int GetMSS() {
            int tcpMss = 1460; // The typical MSS size
            return tcpMss;
        }

        private EventHandler _disconnectedHandler;

        /// <summary>
        /// Subscriptions change under a lock on this instance, so a concurrent add and remove don't
        /// lose handlers.
        /// </summary>
        public event EventHandler Disconnected {
            add {
                lock (this) {
                    _disconnectedHandler += value;
                }
            } //- add
            remove {
                lock (this) {
                    _disconnectedHandler -= value;
                }
            } //- remove
        } //- Disconnected

        private void OnDisconnected() {
            // The delegate is copied first, so a handler removed on another thread between the
            // null check and the call can't leave a null to invoke.
            EventHandler handler = _disconnectedHandler;
            if (handler != null) {
                handler(this, EventArgs.Empty);
            }
        } //- OnDisconnected

        /// <summary>
        /// The flag lets the event fire at most once, whether Read or Dispose triggers it.
        /// </summary>
        protected void SetDisconnected() {
            if (!_disconnected) {
                _disconnected = true;
                OnDisconnected();
            }
        }

        public string DevicePath {
            get { return _devicePath; }
        }

        public void Dispose() {
            if (_s != null) {
                // Disconnected fires before the socket closes. A second Dispose finds _s null and
                // does nothing.
                SetDisconnected();
                _s.Close();
                _s = null;
            }
        } //- Dispose

        public static string FormatEndpoint(EndPoint endpt) {
            if (endpt.AddressFamily == AddressFamily.InterNetworkV6) {
                IPEndPoint eip = (IPEndPoint)endpt;
                return String.Format("[{0}]:{1}",
                                        eip.Address.ToString(),
                                        eip.Port.ToString());
            } else {
                return endpt.ToString();
            }
        } //- FormatEndpoint

        private static string GetSocketDevicePath(Socket s) {
            return FormatEndpoint(s.RemoteEndPoint);
        }

        public SocketDevice(Socket s) {
            _devicePath = GetSocketDevicePath(s);
            _s = s;
        }

        public int Read(byte[] buffer, int offset, int count) {
            // A zero-length request returns before Receive, so a 0 from Receive always means the
            // peer closed.
            if (count == 0) {
                return 0;
            }
            int nBytesRead = _s.Receive(buffer, offset, count, SocketFlags.None);
            if (nBytesRead == 0) {
                SetDisconnected();
            }
            return nBytesRead;
        }

        public void Write(byte[] buffer, int offset, int count) {
            int nBytes = 0;
            // Send may take fewer bytes than asked, so this loops from offset + nBytes until all
            // count bytes are sent.
            while (nBytes < count) {
                int nSent = _s.Send(buffer, offset + nBytes, count - nBytes, SocketFlags.None);
                if (nSent <= 0) {
                    throw new Exception("Send() returned " + nSent.ToString());
                }
                nBytes += nSent;
            }
        }

        public int PreferredReceiveBufferLength {
            get { return 0x240; }
        }

        /// <summary>
        /// The socket's read loop, for drivers that take the device as its own pump.
        /// </summary>
        public void Pump(LogShim logger, StreamDataProcessor processor) {
            StreamPump.Start(this, logger, processor);
        }

        public override string ToString() {
            return DevicePath;
        } //- ToString
    }

} //- MsrLib
