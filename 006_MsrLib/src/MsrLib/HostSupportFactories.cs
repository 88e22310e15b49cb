/*
 * Defines the internal factory contract that builds a HostSupportInternal from the kernel, logger,
 * local storage helper and device properties. GlobalNorthHostSupportFactory implements it by
 * passing everything except the device properties to GlobalNorthHostSupport.
 */
using MsrLib.Logging;

namespace MsrLib {
  #region HostSupport framework
  internal abstract class HostSupportFactoryInternal : HostSupportFactory {
    public abstract HostSupportInternal CreateInstance(MsrLibKernelImpl kernel, IMsrLogger logger,
                                                       LocalStorageHelper lsh, MsrDeviceProperties devProps);
  }
  #endregion

  #region GlobalNorthHostSupportFactory
  internal class GlobalNorthHostSupportFactory : HostSupportFactoryInternal {
    public override HostSupportInternal CreateInstance(MsrLibKernelImpl kernel, IMsrLogger logger,
                                                       LocalStorageHelper lsh, MsrDeviceProperties props) {
      return new GlobalNorthHostSupport(kernel, logger, lsh);
    }
  }
  #endregion
}
