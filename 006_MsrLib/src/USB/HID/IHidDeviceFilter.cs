using SetupDeviceInstaller;

namespace USB.HID {
    /// <summary>
    /// The two overloads judge a device either from setup enumeration data or from a HidDevice. A
    /// device should get the same answer from both.
    /// </summary>
    internal interface IHidDeviceFilter {

        /// <summary>
        /// This method should return "true" if an attached HID device is
        /// acceptable to the application.  This is useful if an application wishes
        /// to only communicate with one particular HID device in a system that may
        /// have multiple ID devices attached at one time.
        /// </summary>
        /// <param name="deviceInfo"></param>
        /// <param name="deviceInterface"></param>
        /// <returns></returns>
        bool IsDeviceAcceptable(DeviceInfo deviceInfo, DeviceInterface deviceInterface);

        /// <summary>
        /// This method should return "true" if an attached HID device is
        /// acceptable to the application.  This is useful if an application
        /// wishes to only communicate with one particular HID device
        /// in a system that may have multiple ID devices attached at one time.
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        bool IsDeviceAcceptable(HidDevice device);
    }
}
