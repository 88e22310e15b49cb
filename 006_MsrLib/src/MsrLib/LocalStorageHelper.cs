/*
 * Binds an optional ILocalStorageService to one lane and one device id, so callers can read and
 * store configuration without passing either. When the service is null, reads return null and
 * stores do nothing. Store failures are caught and logged as warnings through the lane's logger
 * rather than thrown. Single-key reads send a one-element key array and pick the matching pair
 * from the reply. OpenFile differs: it throws when the service is missing.
 */
using System;
using System.Collections.Generic;
using MsrLib.Logging;

namespace MsrLib
{
   sealed class LocalStorageHelper
   {
      private readonly ILocalStorageService _service;
      private readonly MsrDeviceLane _lane;

      /// <summary>
      /// No argument is checked; a null service is accepted and sends each call below down its
      /// no-service path.
      /// </summary>
      public LocalStorageHelper(ILocalStorageService service, MsrDeviceLane lane, string deviceId)
      {
         _service = service;
         _lane = lane;
         _deviceId = deviceId;
      }

      public ILocalStorageService Service
      {
         get
         {
            return _service;
         }
      }


      public MsrDeviceLane Lane
      {
         get
         {
            return _lane;
         }
      }
      
      private readonly string _deviceId;
      public string DeviceId
      {
         get
         {
            return _deviceId;
         }
      }

      public KeyValuePair<string, string>[] GetAllLaneConfigSettings()
      {
         if (_service == null)
            return null;
         return _service.GetAllLaneConfigSettings(Lane);
      }

      public KeyValuePair<string, string>[] GetLaneConfigSettings(params string[] settingKeys)
      {
         if (_service == null)
            return null;
         return _service.GetLaneConfigSettings(Lane, settingKeys);
      }

      /// <summary>
      /// Scans pairs in order and returns the value of the first whose key equals settingKey by
      /// ordinal comparison. Null covers a null or empty reply and an absent key, so a missing key
      /// and a stored null value look the same.
      /// </summary>
      private static string GetSingleConfigSetting(string settingKey, KeyValuePair<string, string>[] results)
      {
      
         if (results == null || results.Length == 0)
            return null;

         foreach (KeyValuePair<string, string> result in results)
         {
            if (result.Key == settingKey)
            {
               return result.Value;
            }
         }
         return null;
      }

      /// <summary>
      /// With no service the inner call returns null, so this returns null too.
      /// </summary>
      public string GetLaneConfigSetting(string settingKey)
      {
         KeyValuePair<string, string>[] results = 
            GetLaneConfigSettings(new string[] { settingKey });

         return GetSingleConfigSetting(settingKey, results);
      }

      /// <summary>
      /// params lets callers pass pairs directly. Any exception from the service is logged at
      /// Warning and swallowed, so the caller gets no signal that persisting failed.
      /// </summary>
      public void StoreLaneConfigSettings(params KeyValuePair<string, string>[] settings)
      {
         if (_service == null)
            return;
         try
         {
            _service.StoreLaneConfigSettings(Lane, settings);
         }
         catch (Exception ex)
         {
            _lane.GetLogger().LogMessage(
               MsrLogLevel.Warning,
               "Error persisting configuration data: {0}",
               ex);
         }
      }

      public void StoreLaneConfigSetting(string key, string value)
      {
         StoreLaneConfigSettings(new KeyValuePair<string, string>[] { new KeyValuePair<string, string>(key, value) });
      }

      public KeyValuePair<string, string>[] GetAllDeviceConfigSettings()
      {
         if (_service == null)
            return null;
         return _service.GetAllDeviceConfigSettings(DeviceId);
      }

      /// <summary>
      /// Unlike the lane variant, the keys must be passed as an array, not as params.
      /// </summary>
      public KeyValuePair<string, string>[] GetDeviceConfigSettings(string[] settingKeys)
      {
         if (_service == null)
            return null;
         return _service.GetDeviceConfigSettings(DeviceId, settingKeys);
      }

      public string GetDeviceConfigSetting(string settingKey)
      {
         KeyValuePair<string, string>[] results =
            GetDeviceConfigSettings(new string[] { settingKey });
         return GetSingleConfigSetting(settingKey, results);
      }

      public void StoreDeviceConfigSettings(KeyValuePair<string, string>[] settings)
      {
         if (_service == null)
            return;
         try
         {
            _service.StoreDeviceConfigSettings(DeviceId, settings);
         }
         catch (Exception ex)
         {
            _lane.GetLogger().LogMessage(
               MsrLogLevel.Warning, 
               "Error persisting configuration data: {0}", 
               ex);
         }
      }

      public void StoreDeviceConfigSetting(string key, string value)
      {
         StoreDeviceConfigSettings(new KeyValuePair<string, string>[] { new KeyValuePair<string, string>(key, value) });
      }


      /// <summary>
      /// Null parameters are rejected before the service check. With no service, a
      /// FileNotFoundException naming parameters.Path is thrown instead of returning null, and
      /// exceptions from the service pass through unlogged.
      /// </summary>
      public System.IO.Stream OpenFile(
         OpenFileParameters parameters)
      {
         if (parameters == null)
            throw new ArgumentNullException("parameters");
         if (_service == null)
            throw new System.IO.FileNotFoundException(
               "No local storage service is available", 
               parameters.Path);
         return _service.OpenFile(
            parameters);
      }

      public void Commit()
      {
         // this doesn't do anything anymore.
      }
   }
}
