/*
 * Keeps one Bluetooth client connection to a fixed address, service GUID and port, and reports
 * each new connection to the callback object as an attached device. Start launches a background
 * thread. While no device is current, the thread tries to connect once a second if AutoReconnect
 * is on and the callbacks accept new devices; otherwise it waits up to a minute. Once a device is
 * current, the thread blocks until that device's Disconnected event sets an auto-reset event or
 * Stop sets the shutdown event. FindDevices connects on the caller's thread through the same
 * locked ConnectToDevice path and shares the weakly held current device. Stop signals the thread
 * and joins it, and the thread closes both events as it ends.
 */
using System;
using System.Text;
using System.Threading;

using InTheHand.Net;
using InTheHand.Net.Sockets;

using MsrLib.Logging;

namespace MsrLib.Bluetooth {
  internal sealed class BluetoothGenericDeviceEnumerator : IMsrDeviceEnumerator {
    private readonly BluetoothAddress _address;
    private readonly Guid _guid;
    private readonly int _port;
    private readonly string _deviceType;

    private IMsrDeviceEnumeratorCallbacks _callbacks;

    private ManualResetEvent _threadShutdown;
    private AutoResetEvent _deviceDisconnected;
    private bool _autoReconnect; // default false
    private Thread _thread;

    /// <summary>
    /// Both lock properties return the same _address object. Connecting, signalling a disconnect
    /// and closing the events therefore all serialize on one monitor.
    /// </summary>
    private object _connectSyncRoot {
      get { return _address; }
    }
    private object _stopSyncRoot {
      get { return _address; }
    }

    #region logging support
    /// <summary>
    /// Reads _callbacks once into a local. Returns null when no callback object has been set yet or
    /// when it has no logger, so every logging helper silently does nothing in those cases.
    /// </summary>
    private IMsrLogger getLogger() {
      IMsrDeviceEnumeratorCallbacks callbacks = _callbacks;
      if(callbacks != null) {
        IMsrLogger logger = callbacks.Logger;
        if(logger != null) { return logger; }
      }
      return null;
    }
    private bool WillLog(MsrLogLevel level) {
      IMsrLogger lg = getLogger();
      return lg == null ? false : lg.WillLog(level);
    }
    private void LogMessage(MsrLogLevel level, string message) {
      IMsrLogger lg = getLogger();
      if(lg != null && lg.WillLog(level)) {
        lg.LogMessage(level, message);
      }
    }
    private void LogMessage(MsrLogLevel level, string format, params object[] args) {
      IMsrLogger lg = getLogger();
      if(lg != null && lg.WillLog(level)) {
        lg.LogMessage(level, format, args);
      }
    }
    #endregion logging support

    #region socket/device watching
    /// <summary>
    /// The current device is held only through a WeakReference. The getter yields null both when
    /// nothing was set and when the device object has been collected, and in either case
    /// ConnectToDevice will open a new connection.
    /// </summary>
    private BluetoothClientStreamDevice _socketDevice {
      get { return _currentDeviceRef == null ? null : (BluetoothClientStreamDevice)_currentDeviceRef.Target; }
      set { _currentDeviceRef = value == null ? null : new WeakReference(value); }
    }
    private WeakReference _currentDeviceRef;

    /// <summary>
    /// Builds the endpoint from address, service GUID and port; the three-argument constructor
    /// passes port 0. On a connect failure it disposes the half-built client and, unless quiet,
    /// logs the exception and then a short summary. It returns null rather than rethrowing.
    /// </summary>
    private BluetoothClient OpenConnection(bool quiet) {
      BluetoothClient bc = null;
      try {
        bc = new BluetoothClient();
        bc.Connect(new BluetoothEndPoint(_address, _guid, _port));
        return bc;
      } catch(Exception ex) {
        if(bc != null) { bc.Dispose(); }
        if(!quiet) {
          LogMessage(MsrLogLevel.Error, "Unable to connect to {0}: {1}", _address, ex);
        }
      }
      if(!quiet) {
        LogMessage(MsrLogLevel.Error, "Unable to connect to {0}", GetEndpointString());
      }
      return null;
    }

    /// <summary>
    /// Runs under the connect lock, so the thread and FindDevices cannot both open a connection. It
    /// returns null both when a device is already current and when the connection fails, so callers
    /// cannot tell these cases apart. The Disconnected handler is attached before the device is
    /// published as current.
    /// </summary>
    private BluetoothClientStreamDevice ConnectToDevice(bool quiet) {
      lock(_connectSyncRoot) {
        if(_socketDevice != null) {
          if(!quiet) { LogMessage(MsrLogLevel.Verbose, "ConnectToDevice({0}): already connected!", GetEndpointString()); }
          return null;
        }

        BluetoothClient sock;
        try {
          sock = OpenConnection(quiet);
        } catch(Exception ex) {
          LogMessage(MsrLogLevel.Critical, "Unhandled exception in OpenConnection(): {0}", ex);
          return null;
        }
        if(sock == null) { return null; }

        BluetoothClientStreamDevice dev = new BluetoothClientStreamDevice(sock);
        dev.Disconnected += sdev_Disconnected;
        _socketDevice = dev;
        // Start creates this event signalled, and an earlier device may also have set it. Without
        // this reset, the thread's WaitAny would see a stale signal and drop the new device at
        // once.
        if(_deviceDisconnected != null) { _deviceDisconnected.Reset(); } // need to give THIS device a chance to disconnect before we figure that out
        return dev;
      }
    }

    private MsrDeviceProperties GetDeviceProperties(BluetoothClientStreamDevice dev) {
      return new MsrDeviceProperties() {
        DevicePath = dev.DevicePath,
        Driver = _deviceType,
      };
    }
    /// <summary>
    /// Requires _callbacks to be set. The new device goes to DeviceAttached together with
    /// properties that carry its path and the configured device type.
    /// </summary>
    private bool TryConnectToDevice(bool quiet, bool activeSearch) {
      BluetoothClientStreamDevice dev = ConnectToDevice(quiet);
      if(dev == null) { return false; }

      _callbacks.DeviceAttached(new EnumeratedDevice(GetDeviceProperties(dev), dev));
      return true;
    }
    /// <summary>
    /// Detaches itself first, so each device signals at most once. Events from a device that is no
    /// longer current are logged and ignored. The set is done under the stop lock so it cannot race
    /// NDEThreadProc closing and nulling the event; after teardown the null check skips it.
    /// </summary>
    private void sdev_Disconnected(object _sender, EventArgs e) {
      BluetoothClientStreamDevice sender = (BluetoothClientStreamDevice)_sender;
      BluetoothClientStreamDevice cur = _socketDevice;
      sender.Disconnected -= sdev_Disconnected;
      if(cur != sender) {
        LogMessage(MsrLogLevel.Critical, "Unexpected 'Disconnected' event from an old BluetoothClientStreamDevice");
        return;
      }
      Monitor.Enter(_stopSyncRoot);
      try {
        if(_deviceDisconnected != null) { _deviceDisconnected.Set(); }
      } finally {
        Monitor.Exit(_stopSyncRoot);
      }
    }
    #endregion

    #region device discovery
    public BluetoothGenericDeviceEnumerator(string address, Guid serviceGuid, string deviceType)
      : this(address, serviceGuid, 0, deviceType) {
    }
    /// <summary>
    /// The address string is parsed once here and reused for every connection attempt and log
    /// message.
    /// </summary>
    public BluetoothGenericDeviceEnumerator(string address, Guid serviceGuid, int port, string deviceType) {
      _address = BluetoothAddress.Parse(address);
      _guid = serviceGuid;
      _port = port;
      _deviceType = deviceType;
    }
    void IMsrDeviceEnumerator.SetCallbackObject(IMsrDeviceEnumeratorCallbacks callbacks) {
      _callbacks = callbacks;
    }
    /// <summary>
    /// A second Start while the thread exists is ignored. Shutdown begins unsignalled, and the
    /// disconnect event begins signalled until ConnectToDevice resets it.
    /// </summary>
    void IMsrDeviceEnumerator.Start() {
      if(_thread != null) { return; } // already running...ignore "extra" starts for now

      _threadShutdown = new ManualResetEvent(false);
      _deviceDisconnected = new AutoResetEvent(true);
      Thread thr = new Thread(NDEThreadProc);
      thr.Name = this.ToString();
      thr.IsBackground = true;
      thr.Start();
      _thread = thr;
    }

    /// <summary>
    /// Outer loop: get a device, wait for its disconnect, clear it, repeat. Only a shutdown signal
    /// returns. The inner while also ends when FindDevices supplies a device from another thread,
    /// because the condition is rechecked after every wait.
    /// </summary>
    private void NDEThreadProcLoop(ManualResetEvent shutdown, AutoResetEvent deviceDisconnected) {
      WaitHandle[] whs = new WaitHandle[] { shutdown, deviceDisconnected };
      int retryCount;
      while(true) {
        // let's wait for the first disconnection before we start poking at the port...
        retryCount = 0;

        while(_socketDevice == null) {
          // if autoreconnect is off, we want to wait a while before the (possible) next poll
          // [or, equivalently, until we start being asked for a device]
          int timeout;
          // AutoReconnect is read on every pass, so switching it on is noticed only after the
          // current wait ends, which can take up to 60 s. With it on and no callbacks set, the
          // exception ends the thread through NDEThreadProc's catch.
          if(AutoReconnect && _callbacks.AcceptingNewDevices) {
            // Only the first attempt of each cycle logs failures. Trace: retryCount 0 logs;
            // attempts with counts 1 through 9 are quiet; the tenth increment resets to 0. So one
            // failure in ten is logged, about every ten seconds at the 1000 ms interval.
            bool quiet = 0 < retryCount;
            if(TryConnectToDevice(quiet, false)) { break; }
            if(++retryCount == 10) {
              retryCount = 0;
            }
            timeout = 1000;
          } else {
            timeout = 60000;
          }
          if(shutdown.WaitOne(timeout, false)) { return; }
        }

        LogMessage(MsrLogLevel.Debug4, "[NDEThreadProcLoop] Waiting for device disconnection");
        // Index 0 is shutdown and index 1 is disconnect. If both are signalled, WaitAny reports
        // the lower index, so shutdown wins.
        int idx = WaitHandle.WaitAny(whs);
        if(idx == 0) { return; } // got a shutdown instruction
        LogMessage(MsrLogLevel.Debug4, "[NDEThreadProcLoop] Detected device disconnection");
        // got a reset; loop around to re-create it all again
        _socketDevice = null;
        continue;
      }
    }
    /// <summary>
    /// Copies the events into locals before the loop. On a normal return it unhooks the current
    /// device, clears it, then closes and nulls both events under the stop lock, so a late
    /// Disconnected handler finds null instead of a closed handle. If an exception escapes the
    /// loop, it is only logged and the events stay open.
    /// </summary>
    private void NDEThreadProc() {
      ManualResetEvent shutdown = _threadShutdown;
      AutoResetEvent devDis = _deviceDisconnected;

      try {
        NDEThreadProcLoop(shutdown, devDis);

        BluetoothClientStreamDevice dev = _socketDevice;
        if(dev != null) { dev.Disconnected -= sdev_Disconnected; }
        _socketDevice = null;

        // teardown of the actual thread 
        Monitor.Enter(_stopSyncRoot);
        try {
          _threadShutdown.Close();
          _threadShutdown = null;
          _deviceDisconnected.Close();
          _deviceDisconnected = null;
        } finally {
          Monitor.Exit(_stopSyncRoot);
        }
      } catch(Exception ex) {
        LogMessage(MsrLogLevel.Critical, "Unhandled exception in NDEThreadProc: {0}", ex);
        return;
      }
    }
    /// <summary>
    /// Connects synchronously on the caller's thread and does not call DeviceAttached. It returns
    /// null when a device is already current or the connection fails; otherwise it returns a
    /// one-element collection.
    /// </summary>
    EnumeratedDeviceCollection IMsrDeviceEnumerator.FindDevices(bool manuallyTriggered) {
      BluetoothClientStreamDevice dev = ConnectToDevice(false);
      if(dev == null) { return null; }
      return new EnumeratedDeviceCollection(new EnumeratedDevice[] { new EnumeratedDevice(GetDeviceProperties(dev), dev) });
    }
    /// <summary>
    /// Join blocks until the thread has finished its teardown, so a later Start creates fresh
    /// events.
    /// </summary>
    void IMsrDeviceEnumerator.Stop() {
      if(_thread != null) {
        _threadShutdown.Set();
        _thread.Join();
        _thread = null; // clear the thread field
      }
    }
    private StringBuilder GetEndpointString(StringBuilder sb) {
      return sb.Append(_address.ToString("C"));
    }
    private string GetEndpointString() {
      StringBuilder sb = new StringBuilder();
      return GetEndpointString(sb).ToString();
    }
    /// <summary>
    /// Also used as the worker thread's name.
    /// </summary>
    public override string ToString() {
      StringBuilder sb = new StringBuilder();
      sb.Append("BluetoothGenericDeviceEnumerator(");
      GetEndpointString(sb).Append(')');
      return sb.ToString();
    }
    #endregion device discovery

    #region public properties
    /// <summary>
    /// Adjusts whether or not this NDE will automatically seek new SwipeMAX devices,
    /// PROVIDED there is an interested client listening when no device is attached.  Also
    /// note that as long as there are no listening clients, we go back into a low-polling
    /// mode.
    /// </summary>
    public bool AutoReconnect {
      get { return _autoReconnect; }
      set {
        if(_autoReconnect != value) {
          _autoReconnect = value;
        }
      }
    }
    #endregion
  }
}
