/*
 * Exposes one process-wide AtomTable shared across the library.
 */
using MsrLib.Logging;

namespace MsrLib {
	internal static class MsrLibAtomTable {
		public static readonly AtomTable GlobalAtomTable = new AtomTable(1, 65536);
	}
}
