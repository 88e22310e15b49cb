using WelsaLor;
using WelsaLor.Utilities;

namespace OperaServiceLibrary
{
	internal class DupTrackerContainer
	{
		private const string DUPTRACKER_CONFIG_NAME = "DupChecker";

		private string _storeID;
		private string _rvc;
		private string _time;
		private string _date;

		private string[] _hashStrings;

		private IDupChecker dupChecker = null;

		/// <summary>
		/// construct a duplicate result tracker for the specified store, rvc
		/// </summary>
		/// <param name="storeID"></param>
		/// <param name="rvc"></param>
		public DupTrackerContainer(string storeID, string rvc, string time, string date, string[] hashStrings)
		{
			_storeID = storeID;
			_rvc = rvc;
			_time = time;
			_date = date;

			// When the setting is absent, duplicate checking is disabled.
			string configName = ConfigurationManagerEx.GetStringSetting(DUPTRACKER_CONFIG_NAME, NullDupChecker.ConfigName);

			dupChecker = DupCheckFactory.GetDupChecker(configName);

			// cache the hash
			_hashStrings = hashStrings;
		}

		/// <summary>
		/// track the dup key of a POSRequest and the POSResponse
		/// </summary>
		/// <param name="responce"></param>
		public void TrackDups(POSResponse responce)
		{
			dupChecker.TrackDups(_storeID, _rvc, _time, _date, _hashStrings, responce);
		}

		/// <summary>
		/// check the store and rvc for a a POSRequest already been sent and has a POSResponse
		/// </summary>
		/// <returns></returns>
		public POSResponse CheckDup()
		{
			return dupChecker.CheckDup(_storeID, _rvc, _time, _date, _hashStrings);
		}
	}
}
