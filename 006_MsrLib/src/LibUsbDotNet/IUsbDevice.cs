/*
 * Device-level USB operations added to IUsbInterface: setting and reading the active
 * configuration, reading an interface's selected alternate setting, claiming and releasing
 * interfaces by number, and resetting the device. Each call reports success as a bool and passes
 * values back through out parameters.
 */
using LibUsbDotNet.Main;
using LibUsbDotNet.Descriptors;

namespace LibUsbDotNet {
  /// <summary>
  /// Any particular USB device, with special accessor methods
  /// </summary>
  internal interface IUsbDevice : IUsbInterface {
    #region SetConfiguration Wrapper

    bool SetConfiguration(byte config);
    #endregion

    #region GetConfiguration Wrapper
    bool GetConfiguration(out byte config);

    #endregion

    #region GetAltInterfaceSetting Wrapper
    bool GetAltInterfaceSetting(byte interfaceID, out byte selectedAltInterfaceID);
    #endregion

    bool ClaimInterface(int interfaceID);
    bool ReleaseInterface(int interfaceID);
    bool ResetDevice();
  }
}
