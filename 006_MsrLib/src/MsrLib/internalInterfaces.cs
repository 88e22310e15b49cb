/*
 * Declares the internal layer between the library and concrete readers. The driver contract covers
 * identity, initialization, key exchange, opening typed operations and untyped Ioctl calls.
 * Further contracts cover HID device filtering and lookup, device instances, event callbacks and
 * signature data, along with feature, attribute-class and Ioctl enums.
 */
namespace MsrLib
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Drawing;
    using Logging;
    using OperaServiceLibrary.SyroLix;

    #region General MsrDevice internal interfaces
    /// <summary>
    /// Each device-specific implementation supplies one driver. DevicePath identifies it, and the
    /// AsyncEvent and DeviceRemoved events carry notices to the library.
    /// </summary>
    interface IMsrDeviceDriver : IDisposable
    {
        event EventHandler<MsrEventArgs> AsyncEvent;
        event EventHandler DeviceRemoved;

        MsrDeviceAttribute[] GetDeviceAttributes(
            IFormatProvider formatProvider
        );
        /// <summary>
        /// Answers with a three-way status, so Unknown is distinct from NotSupported.
        /// </summary>
        MsrDeviceFeatureStatus IsFeatureSupported(
            MsrDeviceFeature feature
        );
        void SetLaneOpen(bool laneOpen);

        PaymentState BeginPayment(
            PaymentOptions trans
        );
        void CancelPayment();
        void RequestRead(CardReadOptions options);
        void CancelRequestRead();

        /// <summary>
        /// Returns a status in which Success is 0 and failures such as MacMismatch are negative.
        /// </summary>
        HostResponseStatus ProcessHostResponse(
            HostResponseData result
        );

        string DevicePath { get; }

        IMsrLogger LogTarget { get; set; }
        void PreInitialize();
        void GetIdentity(MsrDeviceProperties identity);
        void Initialize(bool laneOpen);

        #region Key Exchange
        /// <summary>
        /// KeysNeeded reports whether keys are missing. LoadKeys takes them from a host response,
        /// and BeginKeyExchange with force set starts an exchange even if keys are present.
        /// </summary>
        bool KeysNeeded { get; }
        bool LoadKeys(HostResponseData result);
        bool BeginKeyExchange(bool force);
        #endregion Key Exchange


        IMsrDeviceInstanceInternal DeviceInstance { get; }

        /// <summary>
        /// The instance arrives only through DeviceAttaching, and DeviceInstance exposes it.
        /// DeviceAttached and DeviceDetached take no arguments.
        /// </summary>
        void DeviceAttaching(IMsrDeviceInstanceInternal deviceInstance);
        void DeviceAttached();
        void DeviceDetached();

        #region IO: Purchase Operation

        IMsrPaymentOperation OpenPaymentOperation(PaymentOptions paymentInfo);

        #endregion IO: Purchase Operation

        #region IO: Key Exchange Operation

        IMsrKeyExchangeOperation OpenKeyExchangeOperation();

        #endregion IO: Key Exchange Operation

        #region IO: Signature Capture Operation

        IMsrSigCapOperation OpenSigCapOperation(
                SigCapOptions options
            );

        #endregion IO: Signature Capture Operation

        #region IO: Card Read Operation

        IMsrCardReadOperation OpenCardReadOperation(
                MsrLib.CardReadOptions options
            );

        #endregion IO: Card Read Operation

        #region IO: User Input Operation

        IMsrUserInputOperation OpenUserInputOperation(
                UserInputOptions options
            );
        #endregion IO: User Input Operation
        
        HostSupportInternal HostSupport { get; set; }
        LocalStorageHelper LocalStorageHelper { get; set; }
        /// <summary>
        /// Both argument and result are untyped objects, so a caller must pass and cast the type
        /// each code expects.
        /// </summary>
        object Ioctl(int code, object arg);
        void Reboot();
        void Poke();

        string GetMacTerminalId();
    }

    interface IMsrDeviceEndpoint
    {
        event EventHandler<MsrEventArgs> AsyncEvent;
        event EventHandler DeviceAttached;
        event EventHandler DeviceRemoved;

        void SetLaneOpen(bool open);

        IMsrLogger Logger { get; set; }
        IMsrDeviceInstance Device { get; }
        HostSupportFactory HostSupportFactory { get; set; }
        object Ioctl(int code, object arg);

        /// <summary>
        /// bool? allows an unset state besides true and false.
        /// </summary>
        bool? AutoAttachNewDevices { get; set; }
    }

    interface IUsbDeviceFilter
    {
        /// <summary>
        /// One overload judges a device from SetupAPI info before opening it, and the other judges
        /// an already opened HID device.
        /// </summary>
        bool IsDeviceAcceptable(SetupDeviceInstaller.DeviceInfo deviceInfo, SetupDeviceInstaller.DeviceInterface deviceInterface);
        bool IsDeviceAcceptable(IHidDevice device);
    }

    interface IUsbUtils
    {
        void DebugHidDevices(IntPtr hwndParent, System.IO.TextWriter output);

        /// <summary>
        /// Takes a filter and an access mode and returns opened devices as an array.
        /// </summary>
        IHidDevice[] FindDevices(IUsbDeviceFilter deviceFilter, UsbDeviceAccess access);

        IHidDevice OpenDevice(string devicePath, UsbDeviceAccess access);
    }
    #endregion General MsrDevice internal interfaces


    /// <summary>
    /// Returns object, so the caller must cast to the expected driver type.
    /// </summary>
    public delegate object MsrDeviceFactoryMethod(MsrDeviceCreateParams cp);

    public enum MsrDeviceAttributeClass : int
    {
        Device = 1,
        Configuration = 2,
        Status = 3,
        Diagnostics = 4,
        /// <summary>
        /// Diagnostic is an alias of Diagnostics, both 4, so formatting 4 may show either name.
        /// </summary>
        Diagnostic = Diagnostics,
    }

    /// <summary>
    /// The value 2 is unused. SigCapGraph is an alias of SigCap, both 1.
    /// </summary>
    public enum MsrDeviceFeature : int
    {
        SigCap = 1,

        UnsolicitedReads = 3,

        CardRead = 4,

        NumericInput = 5,

        AlphaInput = 6,

        AlphaKeyboard = 7,

        SigCapGraph = SigCap,
    }

    public enum MsrDeviceFeatureStatus : int
    {
        /// <summary>
        /// 0 is the default, so an unset status reads as Unknown.
        /// </summary>
        Unknown = 0,

        Supported = 1,

        NotSupported = 2,
    }

    internal enum IoctlDirection : int
    {
        None = 0,
        Read = 1,
        Write = 2,
        /// <summary>
        /// ReadWrite = 3 equals Read | Write, though the enum has no Flags attribute.
        /// </summary>
        ReadWrite = 3,
    }

    internal enum IoctlDriverType : int
    {
        Generic = 0,
        RBA = 1,
        CPX = 2,
        FPE = 3
    }

    internal enum IoctlObjectType : int
    {
        Device = 1,
        HostSupport = 2,
        Lane = 3,
    }

    public interface IMsrDeviceInstance
    {
        [Obsolete]
        MsrDeviceIdentity Identity { get; }

        MsrDeviceProperties Properties { get; }

        event EventHandler<MsrEventArgs> AsyncEvent;

        bool Disconnected { get; }

        /// <summary>
        /// Takes a callback instead of returning a handle, so code can register work to run after
        /// the link drops.
        /// </summary>
        void AfterDisconnect(EventHandler callback);

        bool KeysRequired { get; }
        object Ioctl(int code, object arg);

        MsrDeviceFeatureStatus IsFeatureSupported(MsrDeviceFeature feature);
        MsrDeviceAttribute[] GetDeviceAttributes(IFormatProvider formatProvider);
        IMsrPaymentOperation OpenPaymentOperation(PaymentOptions paymentData);
        IMsrKeyExchangeOperation OpenKeyExchangeOperation();
        IMsrSigCapOperation OpenSigCapOperation(SigCapOptions options);
        IMsrCardReadOperation OpenCardReadOperation(CardReadOptions options);
        IMsrUserInputOperation OpenUserInputOperation(UserInputOptions options);
        void Reboot();

        IDictionary UserData { get; }

        IMsrLogger Logger { get; set; }
        IMsrLogger GetLogger();
    }

    interface IMsrDeviceInstanceInternal : IMsrDeviceInstance
    {
        /// <summary>
        /// Adds only the owning lane, which the public interface hides.
        /// </summary>
        MsrDeviceLane Lane { get; }
    }

    /// <summary>
    /// Every event handler receives one of these. SyncRoot lets it lock while reading EventState
    /// and choosing Complete, Interrupt or Abort.
    /// </summary>
    public interface IMsrEventCallbacks
    {
        object SyncRoot { get; }
        bool CanInterrupt { get; }
        MsrEventState EventState { get; }

        void Complete();
        void Interrupt();
        void Abort(string message);
    }

    /// <summary>
    /// These three interfaces each add one method, which feeds event-specific data back: payment
    /// options, a host authorization response or keys.
    /// </summary>
    public interface ICardReadEventCallbacks : IMsrEventCallbacks
    {
        void UpdatePaymentOptions(PaymentOptions options);
    }

    public interface IAuthorizeEventCallbacks : IMsrEventCallbacks
    {
        void ProcessAuthResponse(HostResponseData hrd);
    }

    public interface IKeyExchangeEventCallbacks : IMsrEventCallbacks
    {
        void LoadKeys(HostResponseData hrd);
    }

    interface IStreamPump
    {
        /// <summary>
        /// Takes the logger and the processor together, so one pump can serve different data
        /// processors.
        /// </summary>
        void Pump(LogShim logger, StreamDataProcessor processor);
    }

    /// <summary>
    /// Points are available both by enumeration and as an array. Render drives an ISigCapRenderer,
    /// and Suspect and Size describe the capture as a whole.
    /// </summary>
    public interface ISigCapData : IEnumerable<SigCapPoint>
    {
        SigCapPoint[] GetDataPoints();
        bool Suspect { get; }
        Size Size { get; }
        void Render(ISigCapRenderer renderer);
    }

    public interface ISigCapRenderer
    {
        void Start();
        /// <summary>
        /// penDown tells the renderer whether the move to pt is part of a stroke.
        /// </summary>
        void MoveTo(Point pt, bool penDown);
        void Finish();
    }

    internal delegate void LoadKeysCallback(HostResponseData hrd);

    public interface IChipDataElementFormatter
    {
        /// <summary>
        /// Each formatter declares the ChipDataElementFormatClass it handles and turns one element
        /// into a string.
        /// </summary>
        ChipDataElementFormatClass FormatClass { get; }
        String  GetStringValue(ChipDataElement element);

    }
}
