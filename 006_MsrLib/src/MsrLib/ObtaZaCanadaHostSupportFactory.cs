/*
 * Creates an ObtaZaCanadaHostSupport from the kernel, logger, local storage helper and device
 * properties passed to CreateInstance.
 */
using System.Security.Cryptography;

namespace MsrLib
{
	internal class ObtaZaCanadaHostSupportFactory : HostSupportFactoryInternal
	{
		public override HostSupportInternal CreateInstance (MsrLibKernelImpl kernel, MsrLib.Logging.IMsrLogger logger, LocalStorageHelper lsh, MsrDeviceProperties devprops)
		{
			return new ObtaZaCanadaHostSupport (kernel, logger, lsh, devprops);
		}
	}
}
