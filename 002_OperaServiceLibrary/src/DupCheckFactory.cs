/*
 * Picks a duplicate-request checker from a configuration name and reduces a list of strings to a
 * 32-bit hash that the checkers use as a lookup key. Each checker kind is created on first request
 * and then reused for every later caller.
 */
using System.Text;
using System.Security.Cryptography;
using WelsaLor.Utilities;

namespace OperaServiceLibrary
{
	internal class DupCheckFactory
	{
		private static SQLDupChecker dupCheckSingleSQL = null;
		private static NullDupChecker dupCheckSingleNULL = null;

		/// <summary>
		/// utility factory function to return singleton of one of the DupCheckers
		/// </summary>
		/// <param name="configName"></param>
		/// <returns></returns>
		public static IDupChecker GetDupChecker(string configName)
		{
			// Only an exact, case-sensitive match on the SQL name selects the database checker;
			// any other value, including null, gets the no-op checker.
			if (configName == SQLDupChecker.ConfigName)
			{
				if (dupCheckSingleSQL == null)
				{
					dupCheckSingleSQL = new SQLDupChecker();
				}
				return dupCheckSingleSQL;
			}
			else
			{
				if (dupCheckSingleNULL == null)
				{
					dupCheckSingleNULL = new NullDupChecker();
				}
				return dupCheckSingleNULL;
			}
		}

		public static int CreateHash(string[] hashStrings)
		{
			SHA1Managed transform = new SHA1Managed();

			foreach (string hashMe in hashStrings)
			{
				// Null entries are skipped and the others are hashed back to back with no
				// separator, so {"ab", null, "c"} and {"a", "bc"} give the same hash.
				if (hashMe != null)
				{
					byte[] hashBytes = Encoding.UTF8.GetBytes(hashMe);
					transform.TransformBlock(hashBytes, 0, hashBytes.Length, null, 0);
				}
			}
			transform.TransformFinalBlock(new byte[0], 0, 0);

			// only use part of the result
			byte[] bytes = transform.Hash;

			// Packs the first four digest bytes big-endian into an int, so a first byte of 0x80 or
			// more gives a negative value.
			return bytes[0] << 24 |
				   bytes[1] << 16 |
				   bytes[2] << 8 |
				   bytes[3];
		}
	}
}
