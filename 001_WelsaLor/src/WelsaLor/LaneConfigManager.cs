/*
 * Decides which lane entries from LaneConfig.xml are handed to a setup callback. The constructor
 * turns two legacy boolean settings into compatibility flags once. ProcessLaneConfig then reads
 * the XML through ReadLaneConfigMap and filters each lane by its LaneId, its resolved enumerator
 * type and those flags. PingNetworkDevices exposes one of the flags, and PingDevice is a
 * standalone single-probe helper.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Xml.Serialization;
using System.IO;
using System.Timers;
using System.Text;
using WelsaLor.Util;
using WelsaLor.Logging;
using System.Diagnostics;

using MsrLib.Logging;

namespace WelsaLor
{
    class LaneConfigManager
    {
        readonly private ConfigHelper _cfg;
        readonly private WelsaLorLogger _logger;
        bool _initialized = false;
        private LaneConfigCompatOptions _compatOptions;

        /// <summary>
        /// These are legacy settings. When either one is present it overrides the normal lane
        /// selection, and when it is absent it adds no flags.
        /// </summary>
        private const string OldNetworkDeviceSettingKey = "useIPDevices";
        private const string OldBluetoothDeviceSettingKey = "useBluetoothDevices";

        [Flags]
        private enum LaneConfigCompatOptions
        {
            None = 0,
            ProcessAllNetworkDevices = 1 << 1,
            IgnoreAllNetworkDevices = 1 << 2,
            ProcessAllBluetoothDevices = 1 << 3,
            IgnoreAllBluetoothDevices = 1 << 4,
            PingNetworkDevices = 1 << 5,
            ProcessAllLanes = 1 << 6,
        }

        public LaneConfigManager(ConfigHelper cfg, WelsaLorLogger logger)
        {
            _cfg = cfg;
            _logger = logger;
            // The flags are computed only once, so later changes to the legacy settings are not
            // seen by this instance.
            _compatOptions = GetCompatOptions();
        }

         /// <summary>
         /// Returns null when the file is missing and logs a warning only if asked to. Any failure
         /// while opening or deserializing is rethrown, wrapped in an exception that names the file
         /// path.
         /// </summary>
         public LaneConfigMap ReadLaneConfigMap(bool warnIfNotFound)
        {
            string laneConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LaneConfig.xml");

            if (!File.Exists(laneConfigPath))
            {
                if (warnIfNotFound)
                    _logger.LogMessage(MsrLogLevel.Warning, String.Format("Cannot find {0}", laneConfigPath));
                return null;
            }

            try
            {
                XmlSerializer ser = new XmlSerializer(typeof(LaneConfigMap));

                // These share modes let other processes read or delete the file while it is being
                // deserialized.
                using (FileStream step = new FileStream(laneConfigPath, FileMode.Open, FileAccess.Read,
                                                        FileShare.Read | FileShare.Delete))
                {
                    return (LaneConfigMap)ser.Deserialize(step);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(String.Format("Error processing {0}", laneConfigPath), ex);
            }
        }

        /// <summary>
        /// A missing setting yields None, true yields ifTrue, and false yields ifFalse. Every
        /// setting that is present is logged at debug level.
        /// </summary>
        private LaneConfigCompatOptions GetBTNetCompatOptions(string key, LaneConfigCompatOptions ifTrue, LaneConfigCompatOptions ifFalse)
        {
            bool? value = _cfg.GetBoolSetting(key);
            if (value.HasValue)
            {
                _logger.LogMessage(MsrLogLevel.Debug,
                    "Enabling compatibility mode for legacy config setting {0} = {1}", key, value.Value ? "true" : "false");
                return value.Value ? ifTrue : ifFalse;
            }
            else
                return LaneConfigCompatOptions.None;
        }

        private LaneConfigCompatOptions GetCompatOptions()
        {
            LaneConfigCompatOptions options = LaneConfigCompatOptions.None;
            // The two results are OR-ed together. For example, useIPDevices=true with
            // useBluetoothDevices=false gives ProcessAllNetworkDevices, PingNetworkDevices,
            // ProcessAllLanes and IgnoreAllBluetoothDevices.
            options |= GetBTNetCompatOptions(OldNetworkDeviceSettingKey, LaneConfigCompatOptions.ProcessAllNetworkDevices | LaneConfigCompatOptions.PingNetworkDevices | LaneConfigCompatOptions.ProcessAllLanes, LaneConfigCompatOptions.IgnoreAllNetworkDevices);
            options |= GetBTNetCompatOptions(OldBluetoothDeviceSettingKey, LaneConfigCompatOptions.ProcessAllBluetoothDevices | LaneConfigCompatOptions.ProcessAllLanes, LaneConfigCompatOptions.IgnoreAllBluetoothDevices);

            return options;
        }

        public bool PingNetworkDevices { get { return (_compatOptions & LaneConfigCompatOptions.PingNetworkDevices) != 0; } }

        /// <summary>
        /// Sends one echo request with a 32-byte ASCII payload, a 120 ms timeout and fragmentation
        /// disallowed, and returns only the reply status.
        /// </summary>
        public static IPStatus PingDevice(IPAddress addr)
        {
            using (Ping pingSender = new Ping())
            {
                PingOptions options = new PingOptions { DontFragment = true };

                string data = "11111111111111111111111111111111";
                byte[] buffer = Encoding.ASCII.GetBytes(data);
                int timeout = 120;
                PingReply reply = pingSender.Send(addr, timeout, buffer, options);

                return reply.Status;
            }
        }

        public void ProcessLaneConfig(bool multiLane, Action<LaneConfig> setupCallback)
        {
            LaneConfigCompatOptions options = _compatOptions;

            _logger.LogMessage(MsrLogLevel.Debug, "LaneConfig.xml compatibility flags: {0}", options);

            // A missing file is warned about only in multi-lane mode.
            LaneConfigMap laneConfigMap = ReadLaneConfigMap(multiLane);

            if (laneConfigMap == null || laneConfigMap.Lanes == null || laneConfigMap.Lanes.Length == 0)
                return;

            // In single-lane mode, lanes with a positive LaneId are skipped unless either legacy
            // setting is true, because a true value sets ProcessAllLanes.
            bool ignoreLanesOutsideSelectedLane = !multiLane;
            
            if ((options & LaneConfigCompatOptions.ProcessAllLanes) != 0)
                ignoreLanesOutsideSelectedLane = false;

            foreach (var lc in laneConfigMap.Lanes)
            {
                if (lc.LaneId > 0 & ignoreLanesOutsideSelectedLane)
                    continue;

                var enumType = lc.ResolveEnumeratorType();

                // An ignore flag drops every lane of that type, including those with LaneId 0 or
                // below, before the final check runs.
                if (enumType == LaneEnumeratorType.tcp && (options & LaneConfigCompatOptions.IgnoreAllNetworkDevices) != 0)
                    continue;

                if (enumType == LaneEnumeratorType.bt && (options & LaneConfigCompatOptions.IgnoreAllBluetoothDevices) != 0)
                    continue;

                // The single | binds tighter than ||, so a lane is set up when its LaneId is 0 or
                // below, when in multi-lane mode, or when its type has a process-all flag. For
                // example, in single-lane mode with useIPDevices=true, a tcp lane with LaneId 2
                // reaches the callback, while a bt lane with LaneId 2 is skipped when no Bluetooth
                // setting exists.
                if (lc.LaneId <= 0 | multiLane || (enumType == LaneEnumeratorType.tcp && (options & LaneConfigCompatOptions.ProcessAllNetworkDevices) != 0) || (enumType == LaneEnumeratorType.bt && (options & LaneConfigCompatOptions.ProcessAllBluetoothDevices) != 0))
                {
                    setupCallback(lc);
                }
            }
        }
    }
}
