using MsrLib.InternalUtil;
using System;
using System.Collections.Generic;
using MsrLib.Logging;
using System.Collections;
using System.Text;
using System.Threading;
using ObviRia;

namespace MsrLib
{
  /// <summary>
  /// Implements the singleton interface IMsrLibKernel.
  /// </summary>
  public class MsrLibKernelImpl : IMsrLibKernel
  {
    /// <summary>
    /// This is just an object to lock when syncing this class.
    /// </summary>
    private readonly object syncRoot = new object();

    /// <summary>
    /// This is just an object to lock when syncing this class.
    /// </summary>
    public object SyncRoot
    {
      get
      { return syncRoot; }
    }

    /// <summary>
    /// The singleton object instance for this class.
    /// </summary>
    public static readonly MsrLibKernelImpl Instance = new MsrLibKernelImpl();

    private readonly Dictionary<int, MsrDeviceLane> _lanes = new Dictionary<int, MsrDeviceLane>();

    private static int CompareDeviceLanes(MsrDeviceLane a, MsrDeviceLane b)
    {
      // Null lanes sort first and equal references compare as 0. Other lanes are ordered by
      // LaneId, so the snapshot is in ascending lane order.
      if (a == b)
        return 0;
      if (a == null)
        return -1;
      if (b == null)
        return 1;
      return a.LaneId.CompareTo(b.LaneId);
    }

    private MsrDeviceLane _primaryLane;
    /// <summary>
    /// Gets the primary lane.
    /// </summary>
    public MsrDeviceLane PrimaryLane
    { get { return _primaryLane; } }

    private ILocalStorageService _localStorageService = null;
    /// <summary>
    /// Gets or sets the current global local storage service implementation.
    /// Can be null.
    /// </summary>
    public ILocalStorageService LocalStorageService
    {
      get { return _localStorageService; }
      set { _localStorageService = value; }
    }

    /// <summary>
    /// Gets a snapshot of all the created lanes.
    /// </summary>
    /// <returns></returns>
    public MsrDeviceLane[] GetAllLanes()
    {
      List<MsrDeviceLane> list;
      lock (syncRoot)
      {
        list = new List<MsrDeviceLane>(_lanes.Values);
      }
      // Sorting runs outside the lock, on the copied list.
      list.Sort(CompareDeviceLanes);
      return list.ToArray();
    }

    /// <summary>
    /// Gets or creates a lane by its number.  Returns null
    /// if <paramref name="create"/> is false and the lane does not yet exist.
    /// </summary>
    /// <param name="laneId">The lane number to return.</param>
    /// <param name="create">True to create the lane if it doesn't exist.</param>
    /// <returns></returns>
    /// <exception cref="ArgumentException">If <paramref name="laneId"/> is less than zero.</exception>
    public MsrDeviceLane GetLane(int laneId, bool create)
    {
      if (laneId < 0)
        throw new ArgumentException("Lane ID must be greater than or equal to zero", "lane");

      MsrDeviceLane lane;
      lock (syncRoot)
      {
        if (!_lanes.TryGetValue(laneId, out lane))
        {
          if (create)
          {
            _lanes[laneId] = lane = this.CreateLane(laneId);

            // Lane 0 is the primary lane. It becomes PrimaryLane only when it is created through
            // this method.
            if (laneId == 0)
              _primaryLane = lane;
          }
        }
      }
      return lane;
    }

    private MsrDeviceLane CreateLane(int laneId)
    {
      LogMessage(MsrLogLevel.Debug1, "Creating lane {0}", laneId);
      MsrDeviceLane lane = null;
      MsrDeviceLaneCreateParams createParams = new MsrDeviceLaneCreateParams(this, laneId, logShim);
      MsrDeviceLaneFactory factory = LaneFactory;
      // The factory can return null, in which case the default MsrDeviceLane is used.
      if (factory != null)
        lane = factory(createParams);
      if (lane == null)
        lane = new MsrDeviceLane(createParams);

      // Raised while syncRoot is held, because GetLane calls this method inside its lock.
      EventHandler handler = _laneCreated;
      if (handler != null)
        handler(lane, EventArgs.Empty);

      return lane;
    }

    private EventHandler _laneCreated;
    /// <summary>
    /// An event signalling that a new lane has been created. 
    /// The lane may or may not have a device attached.
    /// </summary>
    public event EventHandler LaneCreated
    {
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
      add { this._laneCreated += value; }
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
      remove { this._laneCreated -= value; }
    }

    private bool _autoAttachNewDevices = true;
    /// <summary>
    /// Determines whether devices that are automatically found will be
    /// attached to lanes or not.  Default is true.
    /// </summary>
    public bool AutoAttachNewDevices
    {
      get { return _autoAttachNewDevices; }
      set { _autoAttachNewDevices = value; }
    }

    /// <summary>
    /// Determines whether an attach can be attempted using the specified
    /// lane.
    /// </summary>
    /// <param name="laneId"></param>
    /// <param name="manual"></param>
    /// <returns></returns>
    private bool CanAttachDevice(int laneId, bool manual)
    {
      // -1 is the wildcard for any lane. Any lower value is refused.
      if (laneId < -1)
        return false;

      if (laneId == -1)
      {
        // A wildcard request is refused in single device mode once lane 0 has a device. Only
        // manual requests skip the AutoAttachNewDevices check.
        if (SingleDeviceMode && HasPrimaryDevice)
          return false;
        if (!manual && !AutoAttachNewDevices)
          return false;
        return true;
      }

      MsrDeviceLane lane = GetLane(laneId, false);
      // A lane that does not exist yet accepts a device, because it is created on attach.
      if (lane == null)
        return true;
      return lane.CanAttachDevice(manual);
    }

    private readonly object enumerator_SyncRoot = new object();

    private readonly List<EnumeratorEntry> enumerator_registrations
        = new List<EnumeratorEntry>();

    private class EnumeratorEntry : IEquatable<EnumeratorEntry>, IMsrDeviceEnumeratorCallbacks
    {
      public readonly MsrLibKernelImpl Owner;
      public readonly IMsrDeviceEnumerator Enumerator;
      public readonly int LaneRestriction;
      public bool Disposed;
      
      public object SyncRoot { get { return this; } }

      public EnumeratorEntry(MsrLibKernelImpl owner,
          IMsrDeviceEnumerator enumerator, int laneRestriction)
      {
        Owner = owner;
        Enumerator = enumerator;
        LaneRestriction = laneRestriction;
      }

      public bool Equals(EnumeratorEntry other)
      {
        return this.Owner == other.Owner
            && this.Enumerator == other.Enumerator
            && this.LaneRestriction == other.LaneRestriction;
      }

      public IMsrLogger Logger
      {
        get { return Owner.Logger; }
      }

      public bool AcceptingNewDevices
      {
        get { return Owner.CanAttachDevice(LaneRestriction, false); }
      }

      public void DeviceAttached(EnumeratedDevice device)
      {
        Owner.DeviceAttached(this, device, false);
      }

      public bool DeviceAttachedSync(EnumeratedDevice device)
      {
        return Owner.DeviceAttached(this, device, true);
      }
    }

    private class AttachToDeviceParams
    {
      public readonly EnumeratorEntry entry;
      public readonly MsrDeviceCreateParams cp;

      public AttachToDeviceParams(EnumeratorEntry entry, MsrDeviceCreateParams cp)
      {
        this.entry = entry;
        this.cp = cp;
      }
    }

    private bool IsEnumeratorRegistered(IMsrDeviceEnumerator e)
    {
      foreach (EnumeratorEntry reg in enumerator_registrations)
      {
        if (reg.Enumerator == e)
          return true;
      }
      return false;
    }

    /// <summary>
    /// Registers an MSR device enumerator with the kernel.  Enumerators
    /// are used to discover devices that present themselves to the host
    /// like serial port devices or USB HID devices etc.
    /// </summary>
    /// <param name="enumerator"></param>
    /// <returns>True if registration was successful.</returns>
    /// <exception cref="ArgumentNullException"></exception>
    public bool RegisterMsrDeviceEnumerator(IMsrDeviceEnumerator enumerator)
    {
      return RegisterMsrDeviceEnumerator(enumerator, -1);
    }


    public bool RegisterMsrDeviceEnumerator(
        IMsrDeviceEnumerator enumerator, int laneId)
    {
      if (enumerator == null)
        throw new ArgumentNullException("enumerator");

      lock (syncRoot)
      lock (enumerator_SyncRoot)
      {
        if (IsEnumeratorRegistered(enumerator))
          return false;

        if (logShim.WillLog(MsrLogLevel.Verbose))
        {
          StringBuilder sb = new StringBuilder();
          sb.Append("Registering enumerator ");
          sb.Append(enumerator.ToString());
          sb.Append(" (");
          if (laneId == -1)
          {
            sb.Append("any lane");
          }
          else
          {
            sb.Append("lane ");
            sb.Append(laneId.ToString());
          }
          sb.Append(')');
          LogMessage(MsrLogLevel.Verbose, sb.ToString());
        }

        EnumeratorEntry reg = new EnumeratorEntry(this, enumerator, laneId);

        // The callback object must be set before Start, so that any device reported during or
        // right after Start reaches this entry.
        enumerator.SetCallbackObject(reg);
        enumerator.Start();
        // Inserting at index 0 puts the newest registration first, so FindDevice queries it before
        // older ones. Start is called while enumerator_SyncRoot is held and before the entry is in
        // the list.
        enumerator_registrations.Insert(0, reg);
      }
      return true;
    }

    /// <summary>
    /// Unregisters a previously registered device enumerator.
    /// </summary>
    /// <param name="enumerator"></param>
    /// <returns></returns>
    public bool UnregisterMsrDeviceEnumerator(IMsrDeviceEnumerator enumerator)
    {
      return UnregisterMsrDeviceEnumerator(enumerator, -1);
    }

    public bool UnregisterMsrDeviceEnumerator(
        IMsrDeviceEnumerator enumerator, int laneId)
    {
      if (enumerator == null)
        throw new ArgumentNullException("enumerator");

      lock (enumerator_SyncRoot)
      {
        // Locate the entry.
        EnumeratorEntry reg = new EnumeratorEntry(this, enumerator, laneId);

        // Mark the entry as being disposed.
        lock (reg.SyncRoot)
        {
          reg.Disposed = true;
        }

        // Stop the enumerator.
        int foundAtIndex = enumerator_registrations.IndexOf(reg);
        if (foundAtIndex < 0)
          return false;

        // IndexOf matches by Owner, Enumerator and LaneRestriction, not by reference. The stored
        // entry is fetched here because the probe entry built above is a different object.
        reg = enumerator_registrations[foundAtIndex];
        lock (reg.SyncRoot)
        {
          reg.Disposed = true;
        }
        enumerator_registrations.RemoveAt(foundAtIndex);

        LogMessage(MsrLogLevel.Verbose, "Stopping device enumerator: {0}", enumerator);
        reg.Enumerator.Stop();
        return true;
      }
    }

    /// <summary>
    /// Handles dispatching of the DeviceFound event.
    /// </summary>
    /// <param name="entry"></param>
    /// <param name="device"></param>
    /// <returns></returns>
    private bool DeviceAttached(EnumeratorEntry entry, EnumeratedDevice device, bool synchronous)
    {
      // Only attempt to attach this device if this enumerator
      // says he wants to.  The point of this is to avoid wasting
      // time opening and attaching devices that won't be used anyway
      // because the registration is being shutdown.

      if (!entry.AcceptingNewDevices)
      {
        // A device that is refused is disposed here, so the enumerator must not use it after this
        // call.
        device.Dispose();
        return false;
      }

      object deviceObject = null;
      try
      {
        deviceObject = device.OpenDevice();
        MsrDeviceCreateParams cp = CreateCreateParams(device);

        cp.IsNewlyAttached = true;

        AttachToDeviceParams adp = new AttachToDeviceParams(entry, cp);

        bool result;
        if (synchronous)
        {
          // The synchronous path returns whether the device was attached. The asynchronous path
          // always returns false, because the result is not yet known.
          result = AttachToDeviceSync(adp);
        }
        else
        {
          AttachToDeviceAsync(adp);
          result = false;
        }
        // Setting deviceObject to null hands ownership to the attach path, so the finally block
        // destroys the object only if OpenDevice or the setup after it throws.
        deviceObject = null;
        return result;
      }
      finally
      {
        DestroyDeviceObject(deviceObject);
      }
    }

    #region Dynamic factory support

    private List<IMsrDeviceFactory> factories = new List<IMsrDeviceFactory>();

    /// <summary>
    /// Registers an MSR device factory with the kernel.  Device factories
    /// are used to create instances of device drivers that know how to
    /// talk to a given class of POI devices.
    /// </summary>
    /// <param name="factory"></param>
    /// <returns></returns>
    public bool RegisterMsrDeviceFactory(IMsrDeviceFactory factory)
    {
      if (factory == null)
        throw new ArgumentNullException("factory");

      lock (factories)
      {
        if (!factories.Contains(factory))
        {
          LogMessage(MsrLogLevel.Verbose, "Registering driver factory: {0}", factory.GetType().Name);
          // Inserting at index 0 means the most recently registered factory is asked first.
          // FindDeviceFactory uses the first non-null answer.
          factories.Insert(0, factory);
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Unregisters a previously registered device factory.
    /// </summary>
    /// <param name="factory"></param>
    /// <returns></returns>
    public bool UnregisterMsrDeviceFactory(IMsrDeviceFactory factory)
    {
      if (factory == null)
        throw new ArgumentNullException("factory");

      lock (factories)
      {
        bool ret = factories.Remove(factory);
        if (ret)
        {
          LogMessage(MsrLogLevel.Verbose, "Unregistered driver factory: {0}", factory.GetType().Name);
        }
        return ret;
      }
    }
    #endregion

    private readonly LogShim logShim = new LogShim();

    private MsrDeviceLaneFactory _msrDeviceLaneFactory;
    /// <summary>
    /// Gets or sets the lane factory.
    /// </summary>
    public MsrDeviceLaneFactory LaneFactory
    {
      get { return _msrDeviceLaneFactory; }
      set { _msrDeviceLaneFactory = value; }
    }

    /// <summary>
    /// Gets a value indicating whether this kernel currently has a device attached.
    /// </summary>
    public bool HasPrimaryDevice
    {
      get
      {
        MsrDeviceLane lane = this.PrimaryLane;
        if (lane == null)
          return false;
        IMsrDeviceInstance d = lane.Device;
        if (d == null)
          return false;
        return true;
      }
    }

    private LaneSelectionCallback laneSelectionCallback;

    /// <summary>
    /// Gets a value indicating whether this kernel is operating in single device mode.
    /// </summary>
    public bool SingleDeviceMode
    { get { return laneSelectionCallback == null; } }

    /// <summary>
    /// Gets or sets the callback that determines if and when a given
    /// POI device will be attached after detection.
    /// </summary>
    public LaneSelectionCallback LaneSelectionCallback
    {
      get
      {
        return laneSelectionCallback;
      }
      set
      {
        laneSelectionCallback = value;
        // Changing the callback clears the devices that were rejected before, so they are offered
        // to the new callback again.
        this._ignoredDevices = new Dictionary<string, string>();
      }
    }

    private Dictionary<string, string> _ignoredDevices = new Dictionary<string, string>();

    /// <summary>
    /// Gets or sets the log target for this kernel.  This setter allows host
    /// software to provide its own log software.
    /// </summary>
    public IMsrLogger Logger
    {
      get { return logShim._logTarget; }
      set { logShim._logTarget = value; }
    }

    private void RaiseEvent(EventHandler eh)
    {
      if (eh != null)
        eh(this, EventArgs.Empty);
    }

    private void FindDeviceAsync()
    {
      ThreadPool.QueueUserWorkItem(FindDevice);
    }

    /// <summary>
    /// Queues the calling to <see cref="M:FindDevice(bool)" /> as an asynchronous
    /// operation on a thread-pool thread.
    /// </summary>
    public void FindDeviceAsync(bool manual)
    {
      FindDeviceAsync(-1, manual);
    }

    /// <summary>
    /// Queues the calling to <see cref="M:FindDevice(bool)" /> as an asynchronous
    /// operation on a thread-pool thread.
    /// </summary>
    public void FindDeviceAsync(int laneId, bool manual)
    {
      // This check runs on the calling thread before queuing, and FindDevice checks again under
      // the lock, since the state can change in between.
      if (!CanAttachDevice(laneId, manual))
        return;
      if (manual)
      {
        ThreadPool.QueueUserWorkItem(FindDevice, laneId);
        return;
      }
      ThreadPool.QueueUserWorkItem(FindDeviceAuto, laneId);
    }

    private void FindDevice(object _laneId)
    {
      int laneId;
      // A null state means the wildcard lane -1. FindDeviceAsync always passes a boxed int here.
      if (_laneId== null)
        laneId = -1;
      else
        laneId  = (int)_laneId;

      try
      {
        FindDevice(laneId, true);
      }
      catch (Exception x)
      {
        LogMessage(MsrLogLevel.Error,
          "Unhandled exception in FindDevice() call: {0}", x);
      }
    }

    private void FindDeviceAuto(object _laneId)
    {
      int laneId;
      if (_laneId == null)
        laneId = -1;
      else
        laneId = (int)_laneId;

      try
      {
        FindDevice(laneId, false);
      }
      catch (Exception x)
      {
        LogMessage(MsrLogLevel.Error,
          "Unhandled exception in FindDevice() call: {0}", x);
      }
    }

    /// <summary>
    /// Iterates through the list of IMsrDeviceEnumerator instances and asks
    /// each one to find devices.
    /// </summary>
    public void FindDevice()
    {
      FindDevice(true);
    }

    /// <summary>
    /// Initiates a forced device search on a specific lane.
    /// </summary>
    /// <param name="laneId"></param>
    public void FindDevice(int laneId)
    {
      FindDevice(laneId, true);
    }

    /// <summary>
    /// Iterates through the list of IMsrDeviceEnumerator instances and asks
    /// each one to find devices.
    /// </summary>
    public void FindDevice(bool manual)
    {
      FindDevice(-1, manual);
    }

    static bool LaneIdFilterMatch(int a, int b)
    {
      // -1 is a wildcard:
      if (a == -1 || b == -1)
        return true;
      return a == b;
    }

    /// <summary>
    /// Iterates through the list of IMsrDeviceEnumerator instances and asks
    /// each one to find devices.
    /// </summary>
    public void FindDevice(int laneId, bool manual)
    {
      lock (syncRoot)
      {
        if (!CanAttachDevice(laneId, manual))
          return;

        // First, we need to get a list of all of the devices that
        // are currently attached.
        Dictionary<string, string> knownDevices = 
            new Dictionary<string, string>(_ignoredDevices);
        foreach (MsrDeviceLane lane in _lanes.Values)
        {
          IMsrDeviceInstance dev = lane.Device;
          if (dev != null)
          {
            string devicePath = dev.Properties.DevicePath;
            knownDevices[devicePath] = devicePath;
          }
        }

        List<EnumeratorEntry> regs;

        lock (enumerator_SyncRoot)
        {
          regs = new List<EnumeratorEntry>(enumerator_registrations);
        }

        foreach (EnumeratorEntry reg in regs)
        {
          if (LaneIdFilterMatch(reg.LaneRestriction, laneId))
          {
            // Locking the entry makes FindDevices and the Disposed check exclusive with the
            // marking done by UnregisterMsrDeviceEnumerator.
            lock (reg)
            {
              if (reg.Disposed)
                continue;

              IMsrDeviceEnumerator e = reg.Enumerator;

              try
              {
                using (EnumeratedDeviceCollection results = e.FindDevices(manual))
                {
                  if (results == null)
                    continue;

                  foreach (EnumeratedDevice edev in results)
                  {
                    // If this device is already known, continue along to the next one.
                    if (knownDevices.ContainsKey(edev.DevicePath))
                      continue;

                    object dev = null;
                    try
                    {
                      dev = edev.OpenDevice();
                      if (dev == null)
                      {
                        LogMessage(MsrLogLevel.Warning,
                            "Unable to open device: {0}",
                            edev);
                        continue;
                      }

                      if (DeviceFound(reg, edev))
                      {
                        // Setting dev to null tells the finally block that ownership has passed to
                        // the driver. Clearing it only after a successful attach leaves a failed
                        // attach to be disposed below.
                        dev = null;
                        // A search for one lane, or any search in single device mode, stops after
                        // the first device that attaches. A wildcard search in multi-lane mode
                        // keeps attaching devices.
                        if (laneId >= 0 || SingleDeviceMode)
                          return;
                      }
                    }
                    catch (Exception x)
                    {
                      object reason;
                      // Only an exact ApplicationException is logged by its message alone. Derived
                      // types and all other exceptions are logged in full.
                      if (x.GetType() == typeof(ApplicationException))
                        reason = x.Message;
                      else
                        reason = x;
                      LogMessage(MsrLogLevel.Error,
                          "Error processing device {0}: {1}",
                          edev,
                          reason);
                    }
                    finally
                    {
                      if (dev != null)
                        DestroyDeviceObject(dev);
                    }
                  }
                }
              }
              catch (Exception x)
              {
                LogMessage(MsrLogLevel.Error,
                    "Error calling FindDevices() on {0}: {1}",
                    e, x);
              }
            }
          }
        }
      }
    }

    private int SelectLane(IMsrDeviceDriver msrdev, LaneSelectionData lsd)
    {
      LaneSelectionCallback lsdel = laneSelectionCallback;
      if (lsdel == null)
        return 0;
      return lsdel(lsd);
    }

    #region Dynamic factory lookup.

    private MsrDeviceFactoryMethod FindDeviceFactory(MsrDeviceCreateParams cp)
    {
      lock (factories)
      {
        foreach (IMsrDeviceFactory factory in factories)
        {
          try
          {
            // The first factory that returns a non-null method wins. A factory that throws is
            // logged and skipped, so the search goes on to the next factory.
            MsrDeviceFactoryMethod answer = factory.GetFactoryMethod(cp, logShim);
            if (answer != null)
              return answer;
          }
          catch (Exception x)
          {
            LogMessage(MsrLogLevel.Error,
                "Unhandled exception while invoking {0}.IsDeviceSupported: {1}",
                factory, x);
          }
        }
      }
      return null;
    }

    #endregion

    private void AttachToDevice_AsyncInvoke(object state)
    {
      // The state is always the AttachToDeviceParams queued by AttachToDeviceAsync.
      if (state == null)
        throw new ArgumentNullException("state");

      AttachToDeviceParams adp = (AttachToDeviceParams)state;

      AttachToDeviceSync(adp);
    }

    private bool AttachToDeviceSync(AttachToDeviceParams adp)
    {
      if (!CreateAndAttachDevice(adp))
      {
        // When the attach fails, the device object opened by DeviceAttached is disposed here.
        DestroyDeviceObject(adp.cp.Device);
        return false;
      }
      return true;
    }

    internal static void DestroyDeviceObject(object o)
    {
      if (o == null)
        return;
      System.IDisposable d = o as IDisposable;
      if (d != null)
      {
        d.Dispose();
        return;
      }
    }

    private bool AttachToDevice(AttachToDeviceParams adp)
    {
      return CreateAndAttachDevice(adp);
    }

    private void AttachToDeviceAsync(AttachToDeviceParams adp)
    {
      ThreadPool.QueueUserWorkItem(AttachToDevice_AsyncInvoke, adp);
    }

    private MsrDeviceCreateParams CreateCreateParams(EnumeratedDevice device)
    {
      return new MsrDeviceCreateParams()
      {
        Kernel = this,
        Logger = logShim,
        DeviceInfo = device
      };
    }

    private bool DeviceFound(EnumeratorEntry entry, EnumeratedDevice device)
    {
      MsrDeviceCreateParams cp = CreateCreateParams(device);

      return AttachToDevice(new AttachToDeviceParams(entry, cp));
    }

    private static string DescribeDevice(object dev)
    {
      return dev.ToString();
    }

    /// <summary>
    /// Selects a factory method to invoke in order to try to create an MSR device
    /// instance of the correct type, creates an instance, and then connects
    /// the device instance to the host.
    /// </summary>
    /// <param name="adp"></param>
    /// <returns>True if the device was attached.</returns>
    private bool CreateAndAttachDevice(AttachToDeviceParams adp)
    {
      MsrDeviceCreateParams cp = adp.cp;
      lock (syncRoot)
      {

        if (logShim.WillLog(MsrLogLevel.Debug1))
        {
          StringBuilder sb = new StringBuilder();
          sb.AppendFormat("AttachToReader: {0}", cp.DeviceInfo);
          if (adp.entry.LaneRestriction >= 0)
            sb.AppendFormat(", forced lane {0}", adp.entry.LaneRestriction);
          LogMessage(MsrLogLevel.Debug1, sb.ToString());
        }

        MsrDeviceFactoryMethod factory = FindDeviceFactory(cp);
        if (factory == null)
        {
          if (logShim.WillLog(MsrLogLevel.Debug1))
            LogMessage(MsrLogLevel.Debug1,
                "No factory accepted device: {0}",
                cp.DeviceInfo);
          return false;
        }

        // Set again in case the factory selection step replaced the logger on cp.
        cp.Logger = logShim;

        IMsrDeviceDriver newdev;
        try
        {
          newdev = (IMsrDeviceDriver)factory(cp);
        }
        catch (Exception x)
        {
          LogMessage(MsrLogLevel.Error,
              "Unhandled exception while creating POI driver instance ({0}): {1}",
              factory, x);
          newdev = null;
        }

        if (newdev == null)
        {
          LogMessage(MsrLogLevel.Error, "{0} returned null", factory);
          return false;
        }

        return AttachToMsrDevice(adp.entry, newdev, cp.DeviceProperties);
      }
    }

    private bool AttachToMsrDevice(EnumeratorEntry ee, IMsrDeviceDriver newdev, MsrDeviceProperties idparams)
    {
      bool appendedToDeviceCollection = false;

      LaneSelectionData lsd = new LaneSelectionData(idparams);

      lock (syncRoot)
      {
        string lastStepTaken = "???";

        try
        {
          lastStepTaken = "PreInitialize";
          newdev.PreInitialize();
          lastStepTaken = "GetIdentity";
          newdev.GetIdentity(idparams);


          // Select the device's lane.
          lastStepTaken = "SelectLane";
          int forcedLane = ee.LaneRestriction;
          int lane;

          if (forcedLane >= 0)
          {
            lane = forcedLane;
          }
          else
          {
            lane = SelectLane(newdev, lsd);
          }
          // A negative lane from the callback makes the device ignored for later searches, until
          // LaneSelectionCallback is set again. A negative forced lane cannot reach this check,
          // because forcedLane >= 0 is tested first.
          if (lane < 0)
          {
            LogMessage(MsrLogLevel.Verbose,
                "LaneSelectionCallback returned {0}; will ignore this device in the future",
                lane);
            // Keyed by the driver's DevicePath. FindDevice compares this key with the enumerated
            // path, so the two must match for the device to be skipped.
            _ignoredDevices[newdev.DevicePath] = newdev.DevicePath;

            return false;
          }

          lastStepTaken = "GetLane";

          MsrDeviceLane msrLane = GetLane(lane, true);

          if (msrLane.AttachToDevice(newdev, idparams))
          {
            // Set this to null to avoid cleanup under the catch/finally block.
            newdev = null;
            appendedToDeviceCollection = true;
          }
          else
          {
            msrLane.Logger.LogMessage(
                MsrLogLevel.Verbose,
                "Lane {0} AttachToDevice returned false, discarding device",
                msrLane.LaneId);
          }
        }
        catch (Exception x)
        {
          // The format takes its arguments in swapped order on purpose: {1} is the step name and
          // {0} is the exception.
          LogMessage(MsrLogLevel.Error, "Error attaching to MSR device [{1}]: {0}", x, lastStepTaken);
        }
        finally
        {
          if (newdev != null)
          {
            newdev.Dispose();
            // Subscribers to AttachCanceledEvent learn that a driver was created and then thrown
            // away, whether because of an exception, a refusing lane or a negative lane.
            EventHandler canceled = lsd.AttachCanceledEvent;
            if (canceled != null)
              canceled(lsd, EventArgs.Empty);
          }
        }
      }
      return appendedToDeviceCollection;
    }

    #region LogMessage overrides

    private void LogMessage(MsrLogLevel level, string message)
    {
      if (logShim.WillLog(level))
        logShim.LogMessage(level, message);
    }

    private void LogMessage(MsrLogLevel level, string format, params object[] args)
    {
      if (logShim.WillLog(level))
        logShim.LogMessage(level, format, args);
    }

    #endregion

    /// <summary>
    /// Initializes this kernel instance: registers the driver factories.
    /// </summary>
    public void Initialize()
    {
      RegisterMsrDeviceFactory(new RbaMsrDeviceFactory(this));
      RegisterMsrDeviceFactory(new CpxMsrDeviceFactory(this));
      RegisterMsrDeviceFactory(new FpeLib.FpeMsrDeviceFactory(this));
      RegisterMsrDeviceFactory(new SimpleMsrLib.SimpleMsrDeviceFactory());
    }

    /// <summary>
    /// Uninitializes this kernel instance: unregisters all factories and
    /// enumerators, detaches the devices of all lanes and removes the lanes.
    /// </summary>
    public void Uninitialize()
    {
      // Iterates over copies because unregistering removes items from the live lists.
      foreach (IMsrDeviceFactory factory in new List<IMsrDeviceFactory>(factories))
      {
        UnregisterMsrDeviceFactory(factory);
      }


      foreach (EnumeratorEntry ee in new List<EnumeratorEntry>(enumerator_registrations))
      {
        // Each registration is removed using its own lane restriction, so the probe entry matches
        // it exactly.
        UnregisterMsrDeviceEnumerator(ee.Enumerator, ee.LaneRestriction);
      }

      // At this point, all lanes should receive a device detached notification.
      foreach (MsrDeviceLane lane in GetAllLanes())
      {
        lane.DetachDevice();
      }

      // Clears the lanes without taking syncRoot. PrimaryLane still holds the old lane 0 after
      // this.
      _lanes.Clear();
    }

    private HostSupportFactoryInternal _hostSupportFactory;

    public HostSupportFactory HostSupportFactory
    {
      get { return _hostSupportFactory; }
      set { _hostSupportFactory = (HostSupportFactoryInternal)value; }
    }

    internal HostSupportFactoryInternal HostSupportFactoryInternal
    {
      get { return _hostSupportFactory; }
      set { _hostSupportFactory = value;  }
    }

    #region Atom support

    public AtomTable AtomTable
    {
      get { return MsrLibAtomTable.GlobalAtomTable; }
    }

    public virtual Atom AddAtom(string s)
    {
      return AtomTable.AddAtom(s);
    }

    public virtual Atom CopyAtom(Atom a)
    {
      return AtomTable.CopyAtom(a);
    }

    public virtual bool DeleteAtom(Atom a)
    {
      return AtomTable.DeleteAtom(a);
    }

    public virtual Atom FindAtom(string s)
    {
      return AtomTable.FindAtom(s);
    }

    public virtual string GetAtomName(Atom a)
    {
      return AtomTable.GetAtomName(a);
    }
    #endregion

    #region Settings support

    private Dictionary<Atom, object> _currentSettings
        = new Dictionary<Atom, object>(Atom.EqualityComparer);

    /// <summary>
    /// Returns a snapshot of the current settings.  Modifying this
    /// dictionary instance does not affect the actual settings within
    /// the kernel.
    /// </summary>
    /// <returns></returns>
    public Dictionary<Atom, object> GetSettings()
    {
      Dictionary<Atom, object> result;
      lock (_currentSettings)
      {
        result = new Dictionary<Atom, object>(_currentSettings, Atom.EqualityComparer);
      }
      return result;
    }

    /// <summary>
    /// Returns a snapshot of the current settings.  Modifying this
    /// dictionary instance does not affect the actual settings within
    /// the kernel.
    /// </summary>
    /// <returns></returns>
    public Dictionary<string, object> GetNamedSettings()
    {
      // The capacity is read before the lock is taken, so it can be stale; it only sizes the
      // dictionary and does not affect the result.
      Dictionary<string, object> result = new Dictionary<string, object>(
        _currentSettings.Count,
        this.AtomTable.Comparer);

      lock (_currentSettings)
      {
        foreach (var x in _currentSettings)
        {
          // GetAtomName is called under the settings lock. Two atoms whose names are equal under
          // the table's comparer would make Add throw.
          result.Add(GetAtomName(x.Key), x.Value);
        }
      }

      return result;
    }

    public event SettingChangedCallback SettingChanged;

    private void OnSettingChanged(Atom setting, object newValue)
    {
      SettingChangedCallback handler = this.SettingChanged;
      if (handler != null)
        handler(setting, newValue);
    }

    public object GetSetting(string name)
    {
      Atom a = this.FindAtom(name);
      if (a.IsNull)
        return null;
      return GetSetting(a);
    }

    public object GetSetting(Atom atom)
    {
      object result;
      lock (_currentSettings)
      {
        _currentSettings.TryGetValue(atom, out result);
      }
      return result;
    }

    /// <summary>
    /// Changes a setting with the given atom value.  If the value is null,
    /// the setting will be erased.
    /// </summary>
    /// <param name="settingAtom">The atom representing the setting.</param>
    /// <param name="newValue">The new setting value.  If null, the setting will be erased.</param>
    public void ChangeSetting(Atom settingAtom, object newValue)
    {
      object oldValue;
      lock (_currentSettings)
      {
        if (_currentSettings.TryGetValue(settingAtom, out oldValue))
        {
          // There was an old value... check to ensure it's different
          // before changing the settings value.
          if (oldValue.Equals(newValue))
            return;

          if (newValue == null)
          {
            _currentSettings.Remove(settingAtom);
            this.DeleteAtom(settingAtom);
          }
          else
          {
            _currentSettings[settingAtom] = newValue;
          }
        }
        else
        {
          // There is no old value... skip deleting the setting if no value.
          if (newValue == null)
            return;

          // Takes an extra reference on the atom for as long as the setting is stored. The
          // DeleteAtom call that runs when the setting is erased gives that reference back.
          this.CopyAtom(settingAtom);
          _currentSettings[settingAtom] = newValue;
        }

        // Raised while _currentSettings is still locked, so handlers run under that lock before
        // any other thread can change a setting.
        OnSettingChanged(settingAtom, newValue);
      }
    }

    /// <summary>
    /// Changes a setting with the given name value.  If the value is null,
    /// the setting will be erased.
    /// </summary>
    /// <param name="name">The name of the setting to change.</param>
    /// <param name="newValue">The new setting value.  If null, the setting will be erased.</param>
    public void ChangeSetting(string name, object newValue)
    {
      Atom atom = Atom.Null;
      try
      {
        // AddAtom and the DeleteAtom in the finally block form a pair, so this call's own
        // reference is released whether or not the change succeeds. A new setting keeps its atom
        // alive through the CopyAtom call in ChangeSetting.
        atom = AddAtom(name);
        ChangeSetting(atom, newValue);
      }
      finally
      {
        DeleteAtom(atom);
      }
    }

    #endregion

    public static string GetExceptionReport(Exception ex)
    {
      return ExceptionFormatter.GetExceptionReport(ex);
    }
  }
}
