/*
 * Keeps one TCP connection to a configured host and port open and reports it to a callback object
 * as an attached device; defining TRACE keeps the Conditional logging calls compiled in. Start
 * runs a background thread that retries connecting while no device is current, then blocks until
 * either shutdown or a disconnect is signalled. A connection resolves the address, tries each
 * candidate address in turn, wraps the socket in a SocketDevice and holds it only through a weak
 * reference. The device's Disconnected event sets an auto-reset event that wakes the thread to
 * clear the device and reconnect, and Stop signals shutdown and joins the thread.
 */
#define TRACE

#region USING_DIRECTIVES
using System;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Threading;

using System.Net;
using System.Net.Sockets;

using MsrLib.Logging;
#endregion // USING_DIRECTIVES

#pragma warning disable 0162
#pragma warning disable 1591

namespace MsrLib
{
  public sealed class NetworkDeviceEnumerator : IMsrDeviceEnumerator
  {
    /// <summary>
    /// AddressFamily.Unspecified accepts every resolved address in OpenConnection and selects the
    /// bracketing format in GetEndpointString.
    /// </summary>
    private readonly AddressFamily _af;
    private readonly SocketType _socketType;
    private readonly ProtocolType _protocol;
    private readonly string _address;
    private readonly int _port;
    private readonly string _deviceType;

    private IMsrDeviceEnumeratorCallbacks _callbacks;
    private ManualResetEvent _threadShutdown;
    /// <summary>
    /// Set by sdev_Disconnected and reset by ConnectToDevice after each new connection, so a stale
    /// signal cannot wake the wait for the current device.
    /// </summary>
    private AutoResetEvent _deviceDisconnected;
    private Thread _thread;
    /// <summary>
    /// Held weakly, so this enumerator does not keep the device alive; once the target is collected
    /// the getter reads null, which ConnectToDevice treats as not connected.
    /// </summary>
    private WeakReference _currentDeviceRef;

    /// <summary>
    /// Both lock roots return the same non-null address string, so connecting and shutdown cleanup
    /// share one monitor.
    /// </summary>
    private object _connectSyncRoot { get { return _address; } }

    private object _stopSyncRoot { get { return _address; } }

    #region LOGGING

    IMsrLogger getLogger()
    {
      // Copied to a local so a concurrent SetCallbackObject cannot change the value between the
      // null check and its use.
      IMsrDeviceEnumeratorCallbacks callbacks = _callbacks;
      if (callbacks != null)        { IMsrLogger obj = callbacks.Logger; if (obj != null) { return obj; } }
      return null;
    }

    bool WillLog(MsrLogLevel level)                                          { IMsrLogger logger = getLogger(); return ((logger != null) && logger.WillLog(level)); }

    /// <summary>
    /// When TRACE is not defined, calls to these overloads and the evaluation of their arguments
    /// are removed at compile time.
    /// </summary>
    [Conditional("TRACE")] void LogMessage(MsrLogLevel level, string message) { IMsrLogger logger = getLogger(); if ((logger != null) && logger.WillLog(level)) { logger.LogMessage(level, message);      } }
    [Conditional("TRACE")] void LogMessage(MsrLogLevel level, string format, params object[] args)
                                                                             { IMsrLogger logger = getLogger(); if ((logger != null) && logger.WillLog(level)) { logger.LogMessage(level, format, args); } }

    #endregion // LOGGING

    //

    private SocketDevice _socketDevice
    {
      get
      {
        if (_currentDeviceRef == null) { return null; }
        return (SocketDevice)(_currentDeviceRef.Target);
      }
      set
      {
        if (value == null)
        {
          _currentDeviceRef = null;
          return;
        }
        _currentDeviceRef = new WeakReference(value, false);
      }
    }

    private void EnableKeepAlives(Socket s)
    {
      s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
      NetworkUtil.SetKeepAliveTimes(s, true, 60*1000, 60*1000);
    }

    private void SetNoDelay(Socket s)
    {
      // 'Debug' == 'TCP_NODELAY'
      s.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, true);
    }

    /// <summary>Attempts to open a socket connection to the configured address.</summary>
    /// <remarks>This method need not be synchronised because it does not touch any shared state.</remarks>
    /// <returns>null on failure, otherwise an open socket connected to the configured address.</returns>
    private Socket OpenConnection(bool quiet)
    {
      IPAddress[] addrList = null;

      IPAddress ipAddr;
      // A literal IP address skips DNS entirely and becomes the only candidate.
      if (IPAddress.TryParse(_address, out ipAddr))
      {
        addrList = new IPAddress[] { ipAddr };
      }
      else
      {
        // Lookup failures throw out of this method; ConnectToDevice catches them and logs at
        // Critical.
        var e = Dns.GetHostEntry(_address);
        addrList = e.AddressList;

        if (addrList.Length == 0)
        {
          if (!quiet) { LogMessage(MsrLogLevel.Error, "GetHostEntry("+_address+") returned an empty address list!"); }
          return null;
        }

        if (!quiet && WillLog(MsrLogLevel.Verbose))
        {
          StringBuilder sb = new StringBuilder();
          sb.Append("Resolved ").Append(_address).Append(" to: ");
          foreach (var x in e.AddressList)
          {
            sb.Append(x.ToString()).Append(' ');
          }
          // Drops the trailing space; the list is known to be non-empty here because of the check
          // above.
          sb.Length -= 1;
          LogMessage(MsrLogLevel.Verbose, sb.ToString());
        }
      }

      foreach (IPAddress a in addrList)
      {
        // Addresses of a family other than the configured one are skipped, unless the family is
        // Unspecified.
        if ((_af != AddressFamily.Unspecified) && (a.AddressFamily != _af)) { continue; }

        Socket s = new Socket(a.AddressFamily, _socketType, _protocol);
        EndPoint endpoint = new IPEndPoint(a, _port);
        try
        {
          s.Connect(endpoint);
          EnableKeepAlives(s);
          SetNoDelay(s);
          return s;
        }
        catch (Exception x)
        {
          // A failed connect closes that socket and moves on to the next candidate address.
          s.Close();
          if (!quiet) { LogMessage(MsrLogLevel.Error, "Unable to connect to {0}: {1}", SocketDevice.FormatEndpoint(endpoint), x); }
          continue;
        }
      }

      // Reached when every candidate failed or none matched the configured family.
      if (!quiet) { LogMessage(MsrLogLevel.Error, "Unable to connect to {0}", GetEndpointString()); }
      return null; // no success for any address
    }

    private SocketDevice ConnectToDevice(bool quiet)
    {
      lock (_connectSyncRoot)
      {
        // Returns null when a device is already current, so the thread and FindDevices never open
        // a second connection; callers cannot tell this apart from a failed connect.
        if (_socketDevice != null)
        {
          return null; // already connected
        }

        Socket socket;
        try { socket = OpenConnection(quiet); }
        catch (Exception ex) { LogMessage(MsrLogLevel.Critical, "Unhandled exception in OpenConnection(): {0}", ex); return null; }

        if (socket == null) { return null; }
        var dev = new SocketDevice(socket);
        // Subscribed before publishing the device, so a disconnect right after publishing still
        // reaches the handler.
        dev.Disconnected += new EventHandler(sdev_Disconnected);
        _socketDevice = dev;
        // Clears the signalled state from Start or from a previous device so the thread's WaitAny
        // blocks until this device disconnects; the event is null when FindDevices runs before
        // Start or after Stop.
        if (_deviceDisconnected != null) { _deviceDisconnected.Reset(); }
        return dev;
      }
    }

    private bool TryConnectToDevice(bool quiet, bool activeSearch)
    {
      var dev = ConnectToDevice(quiet);
      if (dev == null) { return false; }

      if (activeSearch)
      {
        throw new NotImplementedException();
      }
      else
      {
        // Needs _callbacks to have been set through SetCallbackObject.
        _callbacks.DeviceAttached(new EnumeratedSocketDevice(_deviceType, dev));
        return true;
      }
    }

    private void sdev_Disconnected(object _sender, EventArgs e)
    {
      var dev  = (SocketDevice)_sender;
      var cur = _socketDevice;
      dev.Disconnected -= new EventHandler(sdev_Disconnected);
      // Events from a device that is no longer current are ignored, though the handler is still
      // removed from that device.
      if (!ReferenceEquals(cur, dev))
      {
        LogMessage(MsrLogLevel.Critical, "Unexpected 'Disconnected' event from an old SocketDevice");
        return;
      }

      // Held together with the cleanup in NDEThreadProc, so the event is never set after it has
      // been closed and nulled.
      lock (_stopSyncRoot)
      {
        if (_deviceDisconnected != null)
        {
          _deviceDisconnected.Set();
        }
      }
    }

    /// <summary>Constructor</summary>
    public NetworkDeviceEnumerator(string address, int port, string deviceType)
      :
      this(AddressFamily.Unspecified, SocketType.Stream, ProtocolType.Tcp, address, port, deviceType)
    {
    }

    /// <summary>Constructor</summary>
    private NetworkDeviceEnumerator(AddressFamily af, SocketType socketType, ProtocolType protocol, string address, int port, string deviceType)
    {
      // The address must be non-null because it also serves as the lock object.
      if (address == null) { throw new ArgumentNullException("address"); }
      if (deviceType == null) { throw new ArgumentNullException("deviceType"); }
      _af = af;
      _socketType = socketType;
      _protocol = protocol;
      _address = address;
      _port = port;
      _deviceType = deviceType;
    }

    /// <summary>Sets the object that 'ndeThread' calls back to.</summary>
    void IMsrDeviceEnumerator.SetCallbackObject(IMsrDeviceEnumeratorCallbacks callbacks)
    {
      _callbacks = callbacks;
    }

    /// <summary>Tells 'ndeThread' to start enumerating devices.</summary>
    void IMsrDeviceEnumerator.Start()
    {
      // A second Start while the thread exists does nothing.
      if (_thread != null) { return; }
      _threadShutdown = new ManualResetEvent(false);
      _deviceDisconnected = new AutoResetEvent(true); // try to connect immediately
      Thread t = new Thread(NDEThreadProc);
      t.Name = this.ToString();
      t.IsBackground = true;
      t.Start();
      _thread = t;
    }

    private void NDEThreadProcLoop(ManualResetEvent shutdown, AutoResetEvent deviceDisconnected)
    {
      // Shutdown is at index 0 so WaitAny returning 0 means a shutdown request.
      WaitHandle[] wa = new WaitHandle[] { shutdown, deviceDisconnected };
      while (true)
      {
        // Try to maintain a connection
        {
          int failCount = 0;
          int retryDelay = 1000;
          while (_socketDevice == null)
          {
            // While the callbacks refuse new devices, the loop only polls, once every 60000 ms.
            if (_callbacks.AcceptingNewDevices)
            {
              // Only one failure in ten is logged: the first attempt logs, failCount climbs to 10
              // after nine quiet attempts and resets to 0, so the eleventh attempt logs again.
              bool quiet = (failCount > 0);
              if (TryConnectToDevice(quiet, false)) { break; }
              if (++failCount == 10) { failCount = 0; }
              retryDelay = 1000;
            }
            else
            {
              retryDelay = 60000;
            }
            // The shutdown wait doubles as the retry delay, so Stop ends the loop without waiting
            // out the delay.
            if (shutdown.WaitOne(retryDelay, false)) { return; }
          }
        }

        LogMessage(MsrLogLevel.Debug4, "[NDEThreadProcLoop] Waiting for device disconnection");
        int rc = WaitHandle.WaitAny(wa);
        if (rc == 0) { return; } // requested to shutdown
        LogMessage(MsrLogLevel.Debug4, "[NDEThreadProcLoop] Detected device disconnection");
        // Clearing the device sends the inner loop back to reconnecting.
        _socketDevice = null;
      }
    }

    /// <summary>Function for a thread to track a single device connection.</summary>
    private void NDEThreadProc()
    {
      // Copied to locals before the loop so it uses the events created by the Start that launched
      // it.
      ManualResetEvent shutdown = _threadShutdown;
      AutoResetEvent disconnected = _deviceDisconnected;
      try
      {
        NDEThreadProcLoop(shutdown, disconnected);

        var oldDev = _socketDevice;
        // Unsubscribed so a later disconnect of the last device does not call into this enumerator
        // after shutdown.
        if (oldDev != null) { oldDev.Disconnected -= new EventHandler(sdev_Disconnected); }
        _socketDevice = null;
        lock (_stopSyncRoot)
        {
          _threadShutdown.Close(); _threadShutdown = null;
          _deviceDisconnected.Close(); _deviceDisconnected = null;
        }
      }
      catch (Exception ex)
      {
        // Any exception ends the thread after logging; nothing restarts it.
        LogMessage(MsrLogLevel.Critical, "Unhandled exception in NDEThreadProc: {0}", ex);
      }
    }

    /// <summary>Actively search for devices.</summary>
    /// <param name="manuallyTriggered">True if the scan was manually triggered, false if it was triggered ('ndeThread') automatically.</param>
    /// <returns>Devices found, or null if none.</returns>
    EnumeratedDeviceCollection IMsrDeviceEnumerator.FindDevices(bool manuallyTriggered)
    {
      // Connects synchronously on the caller's thread and returns null if a device is already
      // current.
      var dev = ConnectToDevice(false);
      if (dev == null) { return null; }
      return new EnumeratedDeviceCollection(new EnumeratedDevice[] { new EnumeratedSocketDevice(_deviceType, dev) });
    }

    /// <summary>Requests 'ndeThread' stop enumerating devices.</summary>
    void IMsrDeviceEnumerator.Stop()
    {
      if (_thread != null)
      {
        // Join blocks until NDEThreadProcLoop returns, which happens promptly because both its
        // waits include the shutdown event.
        _threadShutdown.Set();
        _thread.Join();
        _thread = null; // the thread has shutdown
      }
    }

    private static string FormatAddressFamily(AddressFamily af)
    {
      switch (af)
      {
      case AddressFamily.InterNetwork:   { return "IPv4"; }
      case AddressFamily.InterNetworkV6: { return "IPv6"; }
      default:                           { return af.ToString(); }
      }
    }

    private StringBuilder GetEndpointString(StringBuilder sb)
    {
      // Addresses containing ':' are bracketed, so a hostname with port 5000 gives host:5000 and
      // an IPv6 literal gives its bracketed form followed by :5000.
      if ((_af == AddressFamily.InterNetworkV6) || (_af == AddressFamily.Unspecified))
      {
        // Win32 'InetNtop' function (in WS2tcpip.h) normally surrounds IPv6
        // addresses with brackets when formatting them, described as a "nicer format".
        // We will default to that here.
        if (_address.IndexOf(':') >= 0) { sb.Append('[').Append(_address).Append(']'); }
        else { sb.Append(_address); }
        sb.Append(':').Append(_port.ToString());
      }
      else if (_af == AddressFamily.InterNetwork)
      {
        sb.Append(_address).Append(':').Append(_port.ToString());
      }
      else
      {
        // Families other than IPv4, IPv6 or Unspecified get a full description, since host:port
        // alone would not identify them.
        sb.AppendFormat("AF {0}, Type {1}, Protocol {2}, Address {3}, Port {4}", FormatAddressFamily(_af), _socketType.ToString(), _protocol.ToString(), _address, _port.ToString());
      }

      return sb;
    }

    private string GetEndpointString()
    {
      StringBuilder sb = new StringBuilder();
      return GetEndpointString(sb).ToString();
    }

    public override string ToString()
    {
      StringBuilder sb = new StringBuilder();

      sb.Append("NetworkDeviceEnumerator(");
      // Gives for example NetworkDeviceEnumerator(host:5000), which Start also uses as the thread
      // name.
      this.GetEndpointString(sb).Append(')');

      return sb.ToString();
    }
  }
}
