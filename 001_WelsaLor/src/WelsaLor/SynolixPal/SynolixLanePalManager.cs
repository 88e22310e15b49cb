/*
 * Runs device profile updates for one lane using the PAL engine. Updates start three ways: a timer
 * every configured number of minutes, an explicit ForceCheckNow, and a device-attach event, which
 * validates the new device on a thread-pool thread while holding the lane lock. Every path ends in
 * the private Execute, which finds the connected device, loads the profile manifest, lets the
 * engine prepare an executor and runs it under the lane lock with the device marked busy. The
 * _executing flag is shared between the push and the attach handler so that attach events raised
 * during a push are ignored.
 */
using System;
using System.Text;
using Atlas.PalEngine;
using System.Collections;
using MsrLib.Logging;

namespace WelsaLor.SynolixPal
{
	// This class manages the SYNOLIX PAL subsystem for a single SYNOLIX lane.
	public class SynolixLanePalManager
	{
		private const string ComponentName = "PAL Manager";

		private readonly SynolixPalManager _boss;
		private readonly PalComponentLogger _logger;
		private readonly string _profileManifestLocation;
		private readonly SynolixLane _lane;
		/// <summary>
		/// Created only when the configured interval is positive; otherwise no periodic checks
		/// occur.
		/// </summary>
		private System.Threading.Timer _updateCheckTimer;

		private bool _executing;

		public SynolixLanePalManager(SynolixPalManager boss, SynolixLane lane, string profileManifestLocation)
		{
			_boss = boss;
			_lane = lane;
			_profileManifestLocation = profileManifestLocation;

			var logger = lane.GetLogger();
			IPalLogger l2 = new MsrLibPalLogger(logger);
			var name = ComponentName;
			// Lane 0 keeps the plain component name; lane 3, for example, logs as "PAL Manager
			// #3".
			if (lane.LaneId != 0)
				name += " #" + lane.LaneId;
			_logger = new PalComponentLogger(l2, name);

			_logger.LogMessage("Initializing (profile manifest location = '{0}')", profileManifestLocation);

			_lane.DeviceAttached += _lane_DeviceAttached;

			int iv = boss.GetPalCheckInterval();
			if (iv <= 0)
			{
				_logger.LogMessage("*** WARNING *** Device update check not enabled");
			}
			else
			{
				_logger.LogMessage("Will check for updates every {0} minute(s)", iv);
				// Minutes to milliseconds, used as both first delay and period: 5 gives 300000, so
				// the first check runs five minutes after construction.
				var intervalMs = iv * 60 * 1000;
				_updateCheckTimer = new System.Threading.Timer(AutoUpdateCheck, null, intervalMs, intervalMs);
			}
		}

		private void _lane_DeviceAttached(object sender, EventArgs e)
		{
			if (_executing)
			{
				_logger.LogMessage("Ignoring device attach notification during PAL engine execution (it was probably rebooted by a package)");
				return;
			}

			// A zero wait keeps the handler from blocking the event source; if another owner holds
			// the lane, validation is skipped rather than queued.
			var handle = _lane.Lock.TryLock("New device profile validation", 0);
			if (!handle.IsOwner)
			{
				_logger.LogMessage("*** WARNING *** Got device attach notification, but was unable to acquire lock to validate the device. Current owner: {0}", _lane.Lock.CurrentLockOwner);
				return;
			}

			// The acquired handle goes to the worker, which becomes responsible for releasing it.
			System.Threading.ThreadPool.QueueUserWorkItem(ValidateNewDevice, handle);
		}

		private void ValidateNewDevice(object arg)
		{
			var handle = (SynolixLaneLock.LockHandle) arg;
			try
			{
				bool verbose = _boss.IsVerboseLoggingEnabled();
				// A newly attached device is checked with service interruption allowed, whatever
				// the off-hours window says.
				Execute(handle, true, verbose, "a new device was attached");
			}
			catch (Exception ex)
			{
				_logger.LogMessage("ValidateNewDevice() error: {0}", ex);
			}
			finally
			{
				handle.Dispose();
			}
		}

		private void AutoUpdateCheck(object unused)
		{
			TryCheckForUpdates("AutoUpdateCheck", null, null, "it's time to check for udpates");
		}

		public void ForceCheckNow(bool? allowServiceInterruption, bool? verbose, string reason)
		{
			TryCheckForUpdates("ForceCheckNow(" + reason + ")", allowServiceInterruption, verbose, reason);
		}

		/// <summary>
		/// Null arguments fall back to the manager's current settings. True means Execute finished
		/// without throwing, including when it skipped the update; false means an exception was
		/// logged.
		/// </summary>
		public bool TryCheckForUpdates(string methodNameForErrors, bool? allowServiceInterruption, bool? verbose, string reason)
		{
			try
			{
				if (verbose == null) verbose = _boss.IsVerboseLoggingEnabled();
				if (allowServiceInterruption == null) allowServiceInterruption = _boss.IsServiceInterruptionAllowed();

				Execute(allowServiceInterruption.Value, verbose.Value, reason);
				return true; // success
			}
			catch (Exception ex)
			{
				_logger.LogMessage("{0} error: {1}", methodNameForErrors, ex);
				return false; // fail
			}
		}

		// when verbose = false, then we only log what's absolutely necessary when
		// an update or check is performed, but no further. This is to reduce log spam.
		private void Execute(bool allowServiceInterruption, bool verbose, string reason)
		{
			Execute(null, allowServiceInterruption, verbose, reason);
		}

		/// <summary>
		/// Without a '{' the configured location is returned as is and the device is not queried.
		/// Otherwise the driver and devtype keys, looked up case-insensitively, supply the device's
		/// driver id and firmware type code to the formatter.
		/// </summary>
		private string GetEffectiveProfileManifestLocation(IPalDeviceAdapter dev)
		{
			string loc = _profileManifestLocation;

			int startBrace = loc.IndexOf('{');
			if (startBrace < 0)
				return loc;

			var props = dev.GetDeviceProperties();
			var tab = new Hashtable(StringComparer.OrdinalIgnoreCase);
			tab["driver"] = props.DriverId;
			tab["devtype"] = props.FirmwareTypeCode;
			return MiscUtil.FormatStringDictionary.Format(loc, tab);
		}

		/// <summary>
		/// A non-null lockHandle is one the caller already owns; without it the lane lock is tried
		/// just before running. The outer finally disposes whichever handle ends up in lockHandle,
		/// on every return path including the early skips.
		/// </summary>
		private void Execute(SynolixLaneLock.LockHandle lockHandle, bool allowServiceInterruption, bool verbose, string reason)
		{
			try
			{
				if (verbose)
					_logger.LogMessage("Checking for updates because {0} (allowServiceInterruption = {1})", reason, allowServiceInterruption);

				IPalDeviceAdapterFactory factory = MsrLibPalDeviceAdapterFactory.Create(_lane, _lane, _logger.Logger);
				// Only adapter 0 is used; a missing factory or adapter ends the check with a log
				// line.
				IPalDeviceAdapter device = factory == null ? null : factory.CreateAdapter(0);
				if (device == null)
				{
					_logger.LogMessage("Skipping update check (no device is currently connected)");
					return;
				}

				IPalAgentDatabase agentDb = new RegistryPalAgentDb();

				// read the profile manifest

				Uri uriManifest = null;
				PalProfileManifest manifest;
				try
				{
					string manifestLocation = GetEffectiveProfileManifestLocation(device);

					// The effective location must be an absolute URI; otherwise the constructor
					// throws and the general catch below logs it and ends the check.
					uriManifest = new Uri(manifestLocation, UriKind.Absolute);
					// uriManifest is passed by ref, so the logged name and the parsed manifest use
					// whatever URI GetFileContents leaves there.
					byte[] fileContents = PalEngineUtil.GetFileContents(ref uriManifest);

					_logger.LogMessage("Profile manifest {0} is {1} bytes", PalEngineUtil.GetLocationName(uriManifest), fileContents.Length);

					var fileStream = new System.IO.MemoryStream(fileContents, false);
					System.IO.TextReader reader = new System.IO.StreamReader(fileStream, Encoding.UTF8);
					manifest = PalProfileManifestParser.ParseManifest(uriManifest, reader, this._logger.Logger);
					// A null manifest ends the check without a log line here.
					if (manifest == null)
						return;
				}
				catch (System.IO.FileNotFoundException)
				{
					_logger.LogMessage("Skipping update check (profile manifest {0} was not found)", uriManifest.LocalPath);
					return;
				}
				catch (Exception ex)
				{
					_logger.LogMessage("Error loading manifest: {0}", ex);
					return;
				}

				// perform the update

				PalProfileEngine engine = new PalProfileEngine(agentDb, factory, _logger.Logger);
				// The engine receives the inverse flag, so disallowing interruption is passed as
				// true. A null executor means there is nothing to run, and the lock is never
				// taken.
				IPalProfileExecutor exec = engine.PrepareExecute(manifest, !allowServiceInterruption, verbose);
				if (exec == null)
				{
					return;
				}

				if (lockHandle == null)
					lockHandle = _lane.Lock.TryLock("File write", 100);
				if (!lockHandle.IsOwner)
				{
					_logger.LogMessage("Could not lock device (lane in use by {0})", _lane.Lock.CurrentLockOwner ?? "(unknown)");
					return;
				}

				bool success = false;
				try
				{
					// Set before the device is marked busy and cleared in finally, so attach
					// notifications during the push are ignored and the flag resets even if
					// Execute throws.
					_executing = true;
					_lane.SetDeviceBusy();
					success = exec.Execute();
				}
				finally
				{
					_logger.LogMessage("Profile push {0}", success ? "completed successfully" : "terminated with errors");
					_executing = false;
					_lane.SetDeviceFree();
				}
			}
			finally
			{
				if (lockHandle != null)
					lockHandle.Dispose();
			}
		}
	}
}
