/*
 * Declares the public contracts of the card-reader library. Factory and enumerator plug-ins find
 * devices and report them back through a callbacks object. The kernel owns atoms, lanes, settings
 * and plug-in registration, and operations expose wait handles and events while a device task
 * runs.
 */
namespace MsrLib
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using MsrLib.Logging;

    #region General MsrDevice interfaces
    public interface IMsrDeviceFactory
    {
        /// <summary>
        /// Returns a delegate instead of a device, so creation happens only when that delegate is
        /// invoked with create parameters.
        /// </summary>
        MsrDeviceFactoryMethod GetFactoryMethod(
            MsrDeviceCreateParams createParams,
            IMsrLogger logger
        );
    }

    /// <summary>
    /// The callbacks object is the only way, as declared here, for an enumerator to reach the
    /// library. FindDevices also serves one-off scans, and manuallyTriggered marks scans the user
    /// asked for.
    /// </summary>
    public interface IMsrDeviceEnumerator
    {
        void SetCallbackObject(IMsrDeviceEnumeratorCallbacks callbacks);
        void Start();
        EnumeratedDeviceCollection FindDevices(bool manuallyTriggered);
        void Stop();
    }

    /// <summary>
    /// There are two attach paths. DeviceAttached returns nothing, while DeviceAttachedSync returns
    /// a bool the enumerator can act on. AcceptingNewDevices can be checked before reporting.
    /// </summary>
    public interface IMsrDeviceEnumeratorCallbacks
    {
        IMsrLogger Logger { get; }

        bool AcceptingNewDevices { get; }

        void DeviceAttached(EnumeratedDevice device);

        bool DeviceAttachedSync(EnumeratedDevice device);
    }

    /// <summary>
    /// Gathers every library-wide service behind one object. SyncRoot is exposed so callers can
    /// lock on the same object the kernel offers for synchronization.
    /// </summary>
    public interface IMsrLibKernel
    {
        #region Atom Service Delegation

        Atom AddAtom(string s);
        AtomTable AtomTable { get; }
        Atom CopyAtom(Atom a);
        bool DeleteAtom(Atom a);
        Atom FindAtom(string s);
        string GetAtomName(Atom a);

        #endregion Atom Service Delegation

        #region Device Lookup (Lane) Service

        /// <summary>
        /// The FindDevice overloads cover every combination of an optional lane id and the manual
        /// flag. FindDeviceAsync offers the manual forms without blocking.
        /// </summary>
        void FindDevice();
        void FindDevice(int laneId);
        void FindDevice(bool manual);
        void FindDevice(int laneId, bool manual);
        MsrDeviceLane[] GetAllLanes();
        /// <summary>
        /// The create flag decides whether a lane id with no lane yet gets one made.
        /// </summary>
        MsrDeviceLane GetLane(int laneId, bool create);

        #endregion Device Lookup (Lane) Service
 
        #region Library Configuration
        /// <summary>
        /// Settings can be addressed by name string or by Atom. The two dictionary getters return
        /// the same kind of map keyed either way.
        /// </summary>
        void ChangeSetting(string name, object newValue);
        void ChangeSetting(Atom settingAtom, object newValue);
        Dictionary<string, object> GetNamedSettings();
        object GetSetting(Atom atom);
        object GetSetting(string name);
        Dictionary<Atom, object> GetSettings();

        MsrDeviceLaneFactory LaneFactory { get; set; }
        ILocalStorageService LocalStorageService { get; set; }
        IMsrLogger Logger { get; set; }

        /// <summary>
        /// Registration and unregistration return a bool, so callers learn whether the call had an
        /// effect.
        /// </summary>
        bool RegisterMsrDeviceEnumerator(IMsrDeviceEnumerator enumerator);
        bool RegisterMsrDeviceFactory(IMsrDeviceFactory factory);

        /// <summary>
        /// Raised when a setting is changed on the library.
        /// </summary>
        event SettingChangedCallback SettingChanged;

        bool SingleDeviceMode { get; }

        bool UnregisterMsrDeviceEnumerator(IMsrDeviceEnumerator enumerator);
        bool UnregisterMsrDeviceFactory(IMsrDeviceFactory factory);

        #endregion Library Configuration
 
        #region Device Discovery
        bool AutoAttachNewDevices { get; set; }
        void FindDeviceAsync(bool manual);
        void FindDeviceAsync(int laneId, bool manual);
        bool HasPrimaryDevice { get; }
        event EventHandler LaneCreated;
        LaneSelectionCallback LaneSelectionCallback { get; set; }
        MsrDeviceLane PrimaryLane { get; }
        #endregion Device Discovery

        #region Host Support: KeyManagement

        HostSupportFactory HostSupportFactory { get; set; }

        #endregion Host Support: KeyManagement
 
        object SyncRoot { get; }

    }
    #endregion General MsrDevice interfaces


    public delegate int LaneSelectionCallback(LaneSelectionData deviceData);

    /// <summary>
    /// Mirrors the atom members IMsrLibKernel delegates, so a table implementation can stand behind
    /// the kernel.
    /// </summary>
    internal interface IAtomTable
    {
        Atom AddAtom(string s);

        Atom CopyAtom(Atom a);

        bool DeleteAtom(Atom a);

        Atom FindAtom(string s);

        string GetAtomName(Atom a);
    } // end interface IAtomTable

    /// <summary>
    /// Settings are stored as string pairs per lane or per device id. The Get forms taking
    /// settingKeys return only the requested keys, and the others return all keys.
    /// </summary>
    public interface ILocalStorageService
    {
        KeyValuePair<string, string>[] GetAllLaneConfigSettings(MsrDeviceLane lane);

        KeyValuePair<string, string>[] GetLaneConfigSettings(
            MsrDeviceLane lane,
            string[] settingKeys
        );

        void StoreLaneConfigSettings(MsrDeviceLane lane, KeyValuePair<string, string>[] settings);

        KeyValuePair<string, string>[] GetAllDeviceConfigSettings(string deviceId);

        KeyValuePair<string, string>[] GetDeviceConfigSettings(
            string deviceId,
            string[] settingKeys
        );

        void StoreDeviceConfigSettings(
            string deviceId,
            KeyValuePair<string, string>[] settings
        );

        System.IO.Stream OpenFile(OpenFileParameters parameters);
    }

    public interface IMsrPaymentOperation : IMsrOperation
    {
        PaymentState PaymentState { get; }

        void CancelSignaturePrompt();
    }

    #region Operation interfaces
    /// <summary>
    /// One operation carries three wait handles. Run takes a cancel handle, a timeout and a
    /// runToCompletion flag. Abort and RequestAbort both take a message.
    /// </summary>
    public interface IMsrOperation : IDisposable
    {
        MsrOperationType OperationType { get; }

        IMsrDeviceInstance DeviceInstance { get; }

        WaitHandle AsyncOperationCompleteSignal { get; }
        WaitHandle OperationCompleteSignal { get; }
        WaitHandle EventWaitingSignal { get; }

        object Tag { get; set; }

        MsrOperationRunResult Run(WaitHandle cancel, int timeout, bool runToCompletion);
        void Begin();
        void Abort(string message);
        void RequestAbort(string message);

        bool AsyncCompleted { get; }
        bool Completed { get; }

        event EventHandler<MsrOperationEventArgs> AsyncEvent;
        event EventHandler<MsrOperationEventArgs> Event;
    }

    /// <summary>
    /// Adds the hooks the library itself calls: a device-removed notice, posting an async event,
    /// and an event raised when async work completes.
    /// </summary>
    internal interface IMsrOperationInternal : IMsrOperation
    {
        event EventHandler AsyncOperationCompleted;

        void DeviceRemoved();

        void PostAsyncEvent(MsrOperationEventFields f);
    }

    /// <summary>
    /// This and the next three interfaces add no members. Only the type tells which kind of
    /// operation a caller holds.
    /// </summary>
    public interface IMsrKeyExchangeOperation : IMsrOperation
    {
    }

    public interface IMsrSigCapOperation : IMsrOperation
    {
    }

    public interface IMsrCardReadOperation : IMsrOperation
    {
    }

    public interface IMsrUserInputOperation : IMsrOperation
    {
    }
    #endregion Operation interfaces

    /// <summary>
    /// A byte stream to a device (Bluetooth serial port, USB endpoint pair). Disconnected is
    /// raised once when the link drops.
    /// </summary>
    internal interface IGenericStreamDevice : IDisposable
    {
        event EventHandler Disconnected;

        string DevicePath { get; }

        int PreferredReceiveBufferLength { get; }

        /// <summary>
        /// Read returns the number of bytes placed in buffer starting at offset.
        /// </summary>
        int Read(byte[] buffer, int offset, int count);
        void Write(byte[] buffer, int offset, int count);
    }
}
