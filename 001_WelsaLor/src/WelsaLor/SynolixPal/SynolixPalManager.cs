/*
 * Reads the PAL settings from configuration and creates one SynolixLanePalManager per lane, for
 * lanes existing at startup and those created later. Initialize must succeed before any lane is
 * attached: it checks that the profile location is an absolute URI, publishes this object as
 * Instance and subscribes to lane creation. Lane managers call back into the getters below; the
 * verbose and off-hours settings are read again at each check, the interval only when a lane
 * manager is created.
 */
using System;
using System.Collections.Generic;
using WelsaLor.Util;
using System.Threading;
using System.Net.Sockets;
using MsrLib.Logging;
using WelsaLor.Utilities;
using WelsaLor.SynolixConn;
using Atlas.PalEngine;
using MsrLib;
using WelsaLor.SynolixPal;

namespace WelsaLor.SynolixPal
{
	// This class manages the SYNOLIX PAL subsystem, with one lane PAL manager for each lane.
	public class SynolixPalManager
	{
		private ConfigHelper _cfg;
		private List<SynolixLanePalManager> _laneManagers;
		private string _profileManifestLocation;

		// Valid tokens for {} expansion in the deviceProfileLocation string
		//		driver         - Replaced with the PAL driver id of the device.
		//		devtype        - Replaced with the firmware type code of the device.

		const string ConfigKey_deviceProfileLocation = "deviceProfileLocation";
		const string ConfigKey_offHoursStart = "offHoursStart";
		const string ConfigKey_offHoursEnd = "offHoursEnd";
		const string ConfigKey_palCheckInterval = "palCheckInterval";
		const string ConfigKey_palVerboseLogging = "palVerboseLogging";

		// old settings for PAL maintenance window (Windows Reboot Time)
		const string ConfigKey_rebootNeededStartTime = "rebootNeededStartTime";
		const string ConfigKey_rebootNeededEndTime = "rebootNeededEndTime";
		const string ConfigKey_deviceUpdateTime = "deviceUpdateTime";

		public SynolixPalManager(ConfigHelper config)
		{
			_cfg = config;
			_laneManagers = new List<SynolixLanePalManager>();
		}

		/// <summary>
		/// Stays null until Initialize passes its checks.
		/// </summary>
		static SynolixPalManager _singleton;
		public static SynolixPalManager Instance
		{
			get { return _singleton; }
		}

		public SynolixLanePalManager[] GetLaneManagers()
		{
			return _laneManagers.ToArray();
		}

		public void ForceCheckNow(bool? allowServiceInterruption, bool? verbose, string reason)
		{
			// Works on a snapshot of the list; each lane check is queued to the thread pool and
			// this returns at once without results.
			var mgrs = _laneManagers.ToArray();
			foreach (var mgr in mgrs)
				System.Threading.ThreadPool.QueueUserWorkItem(unused => 
					mgr.ForceCheckNow(allowServiceInterruption, verbose, reason));
		}


		public bool Initialize(IMsrLogger logger)
		{
			string manifestLoc = _cfg.GetStringSetting(ConfigKey_deviceProfileLocation);
			if (string.IsNullOrEmpty(manifestLoc))
			{
				logger.LogMessage(MsrLogLevel.Fault, "No value defined for deviceProfileLocation");
				return false;
			}

			Uri uriManifest;
			// The raw configured string, tokens included, is validated here; per-device
			// substitution happens later in each lane manager.
			if (!Uri.TryCreate(manifestLoc, UriKind.Absolute, out uriManifest))
			{
				logger.LogMessage(MsrLogLevel.Fault, "Cannot enable PAL, invalid value for configuration setting deviceProfileLocation");
				return false;
			}

			_singleton = this;
			logger.LogMessage(MsrLogLevel.Fault, "Initialalizing PAL subsystem (profile location = {0})", PalEngineUtil.GetLocationName(uriManifest));
			_profileManifestLocation = manifestLoc;

			foreach (SynolixLane lane in MsrLibKernel.GetAllLanes())
				AttachToLane(lane);
			MsrLibKernel.LaneCreated += MsrLibKernel_LaneCreated;

			return true;
		}

		private void MsrLibKernel_LaneCreated(object sender, EventArgs e)
		{
			AttachToLane((SynolixLane)sender);
		}

		private void AttachToLane(SynolixLane lane)
		{
			var mgr = new SynolixLanePalManager(this, lane, _profileManifestLocation);
			_laneManagers.Add(mgr);
		}

		private TimeSpan GetOffHoursStart()
		{
			// TimeSpan.MaxValue marks an unset new key; the older key is then parsed with
			// TimeSpan.Parse and defaults to zero, so with neither set, start and end are both
			// 00:00 and interruption is always allowed.
			var start = _cfg.GetTypedSetting<TimeSpan>(ConfigKey_offHoursStart, ParseUtil.SmartParseTime, TimeSpan.MaxValue);
			if (start == TimeSpan.MaxValue)
				start = _cfg.GetTypedSetting(ConfigKey_rebootNeededStartTime, TimeSpan.Parse, TimeSpan.Zero);
			return start;
		}

		private TimeSpan GetOffHoursEnd()
		{
			// Same fallback as the start: offHoursEnd, then rebootNeededEndTime, then zero.
			var start = _cfg.GetTypedSetting<TimeSpan>(ConfigKey_offHoursEnd, ParseUtil.SmartParseTime, TimeSpan.MaxValue);
			if (start == TimeSpan.MaxValue)
				start = _cfg.GetTypedSetting(ConfigKey_rebootNeededEndTime, TimeSpan.Parse, TimeSpan.Zero);
			return start;
		}

		public int GetPalCheckInterval()
		{
			// palCheckInterval wins over the older deviceUpdateTime; with neither set the interval
			// is 5 minutes. Zero or a negative value disables the lane timers.
			int? value = _cfg.GetIntSetting(ConfigKey_palCheckInterval);
			if (value == null)
				value = _cfg.GetIntSetting(ConfigKey_deviceUpdateTime);

			const int DefaultPalCheckInterval = 5; // minutes
			return value ?? DefaultPalCheckInterval;
		}

		public bool IsServiceInterruptionAllowed()
		{
			var start = GetOffHoursStart();
			var end = GetOffHoursEnd();
			if (start == end)
				return true; // Always allow when reboot window is set to 00:00 to 00:00

			// Local time is used, and the end of the window is exclusive.
			var now = DateTime.Now;
			var tod = now.TimeOfDay;

			// Example with 01:30 to 04:30: 02:00 is inside, 04:30 is not. With 22:25 to 04:35,
			// 23:00 and 03:00 are inside and 12:00 is not.
			if (start < end)
			{
				// Maintenance window is within the same calendar day
				// off-hours start = 01:30, off-hours end = 04:30
				return start <= tod && tod < end;
			}
			else
			{
				// Maintenance window spills over to the following calendar day
				// off-hours start = 22:25, off-hours end = 04:35
				return (start <= tod || tod < end);
			}
		}

		public bool IsVerboseLoggingEnabled()
		{
			// Off unless palVerboseLogging is set.
			return _cfg.GetBoolSetting(ConfigKey_palVerboseLogging, false);
		}
	}
}
