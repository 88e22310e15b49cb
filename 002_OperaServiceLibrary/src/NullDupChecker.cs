/*
 * Duplicate checker that does nothing: lookups always return null, so no request is ever answered
 * from a saved result, and tracking stores nothing.
 */
using WelsaLor;

namespace OperaServiceLibrary
{
	internal class NullDupChecker : IDupChecker
	{
		public const string ConfigName = "NULL";

		POSResponse IDupChecker.CheckDup(string storeID, string rvc, string tranTime, string tranDate, string[] hash)
		{
			return null;
		}

		void IDupChecker.TrackDups(string storeID, string rvc, string tranTime, string tranDate, string[] hash, POSResponse response)
		{
			// no-op
		}
	}

}
