using System;
using System.Configuration;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.IO;
using MsrLib;

namespace WelsaLor
{
	/// <summary>
	/// A simple implementation of ILocalStorageService.
	/// 
	/// This allows some basic services like device settings. It saves config data into the "%ProgramData%\Freedompay\Freeway Commerce Connect\PoiLocalStorage\Config"
	/// folder: for lane configs it appends a file "laneconfig-NNN.xml" where NNN is the lane ID; for device configs it appends a file named "deviceconfig-{deviceid}.xml"
	/// with the safe formatted device ID. 
	/// </summary>
	/// <remarks>
	/// This supports the following service calls: GetAllLaneConfigSettings, GetLaneConfigSettings, StoreLaneConfigSettings, GetAllDeviceConfigSettings, GetDeviceConfigSettings,
	/// StoreDeviceConfigSettings, and OpenFile.
	/// </remarks>
	public class SynolixLocalStorageService : ILocalStorageService
	{
		#region Helper classes

		/// <summary>
		/// XML form of a settings file: a root element holding one "configSettings" element, which
		/// holds zero or more &lt;add key="..." value="..."/&gt; entries.
		/// </summary>
		[Serializable]
		public sealed class SimpleConfigSettings
		{
			/// <summary>
			/// Only a view of configSettings.Contents; the serializer writes configSettings, not
			/// this property. Returns null if configSettings was set to null.
			/// </summary>
			[XmlIgnore]
			public Dictionary<string,string> Contents
			{
				get
				{
					if (configSettings == null) return null;
					else return configSettings.Contents;
				}
			}

			[XmlElement("configSettings")]
			public ConfigSettingsHelper configSettings = new ConfigSettingsHelper();
		}

		/// <summary>
		/// Reads and writes the key/value pairs as "add" elements. A repeated key on read keeps the
		/// last value, and a missing key attribute makes the dictionary indexer throw.
		/// </summary>
		public class ConfigSettingsHelper : IXmlSerializable
		{
			public System.Xml.Schema.XmlSchema GetSchema()
			{
				return null;
			}

			/// <summary>
			/// An empty element such as &lt;configSettings/&gt; has no end tag, so it must return
			/// before ReadStartElement, leaving Contents empty.
			/// </summary>
			public void ReadXml(System.Xml.XmlReader reader)
			{
				reader.MoveToContent();
				if (reader.IsEmptyElement) { reader.Read(); return; }

				reader.ReadStartElement();
				while (reader.NodeType != XmlNodeType.EndElement)
				{
					// Any element other than "add" fails the whole load instead of being skipped.
					if (!reader.IsStartElement("add")) throw new Exception(string.Format("Expected 'add', got {0}", reader.Name));

					string key = reader["key"];
					string value = reader["value"];
					Contents[key] = value;

					// Moves past the "add" element. This assumes each entry is self-closing; an
					// "add" with child content would leave the reader inside it.
					reader.Read();
				}
				reader.ReadEndElement();
			}

			public void WriteXml(System.Xml.XmlWriter writer)
			{
				foreach (KeyValuePair<string,string> kvp in Contents)
				{
					writer.WriteStartElement("add");
					writer.WriteStartAttribute("key");
					writer.WriteString(kvp.Key);
					writer.WriteEndAttribute();
					writer.WriteStartAttribute("value");
					writer.WriteString(kvp.Value);
					writer.WriteEndAttribute();
					writer.WriteEndElement();
				}
			}

			public Dictionary<string,string> Contents = new Dictionary<string,string>();
		}
		#endregion

		#region Path handling

		/// <summary>
		/// Cached together with the setting it came from, so a change to poiLocalStoragePath at run
		/// time is picked up on the next call.
		/// </summary>
		private static string _primaryDirectory = null; // null if not initialized
		private static string _primaryDirectorySource = null;

		private static string GetPrimaryDirectory()
		{
			string src = ConfigurationManager.AppSettings["poiLocalStoragePath"];
			if (_primaryDirectory != null && _primaryDirectorySource == src) return _primaryDirectory;

			string path;
			if (string.IsNullOrEmpty(src))
			{
				// Used when no setting is given; otherwise environment variables in the setting,
				// such as %ProgramData%, are expanded.
				path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Pellaren/Freeway Commerce Connect/PoiLocalStorage");
			}
			else
			{
				path = Environment.ExpandEnvironmentVariables(src);
			}
			_primaryDirectory = path;
			_primaryDirectorySource = src;
			return path;
		}

		private static string GetSecondaryDirectory()
		{
			return AppDomain.CurrentDomain.BaseDirectory;
		}

		/// <summary>
		/// Gets the path for writing a file: if the file does not yet exist, it is located in the primary data directory. (Ensure that the parent directory
		/// exists before trying to write there though.) If it does exist it may be found there, or in the secondary data directory; this makes it possible
		/// to order.xml to be stored in a non-standard location.
		/// </summary>
		private string GetPathForFile(string filename)
		{
			// Lookup order: primary directory first, then the application base directory. If the
			// file is in neither, the primary path is returned so that new files are created
			// there.
			string dir = GetPrimaryDirectory();
			string path1 = EnsureInsideDirectory(dir, Path.Combine(dir, filename));
			if (File.Exists(path1)) return path1;

			string secondary = GetSecondaryDirectory();
			string path2 = EnsureInsideDirectory(secondary, Path.Combine(secondary, filename));
			if (File.Exists(path2)) return path2;

			return path1;
		}

		/// <summary>
		/// Throws if the path resolves outside baseDir, for example "..\x" or a rooted filename
		/// that Path.Combine takes as it stands. The trailing separator stops "C:\data2" matching
		/// base "C:\data". The path returned is the unresolved one.
		/// </summary>
		private static string EnsureInsideDirectory(string baseDir, string path)
		{
			string fullBase = Path.GetFullPath(baseDir);
			if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString())) fullBase += Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(path);
			if (!fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase))
				throw new UnauthorizedAccessException("The path is outside the storage directory.");
			return path;
		}
		#endregion

		#region Config access

		/// <summary>
		/// Returns empty settings when the file does not exist. A parse failure is retried once, as
		/// the file may be mid-replace by SaveConfigSettings; a second failure propagates.
		/// </summary>
		private SimpleConfigSettings LoadConfigSettings(string name)
		{
			bool replay = true;
			try
			{
				string path = GetPathForFile(name + ".xml");
				while (File.Exists(path))
				{
					using (FileStream stm = new FileStream(path, FileMode.Open, FileAccess.Read))
					{
						XmlSerializer xser = new XmlSerializer(typeof(SimpleConfigSettings));
						try
						{
							return (SimpleConfigSettings)xser.Deserialize(stm);
						}
						catch
						{
							if (replay)
							{
								replay = false;
								continue;
							}
							else
							{
								throw;
							}
						}
					}
				}
			}
			catch (FileNotFoundException) { } // fall through to return an empty dict

			// no row found, so return an empty dict
			return new SimpleConfigSettings();
		}

		/// <summary>
		/// Writes to "&lt;name&gt;.xml.new" first and only replaces the real file once
		/// serialization has succeeded, so a failed write never truncates the existing settings.
		/// </summary>
		private void SaveConfigSettings(string name, SimpleConfigSettings settings)
		{
			string dest = GetPathForFile(name + ".xml");
			string dir = Path.GetDirectoryName(dest);
			if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

			using (FileStream stm = new FileStream(dest + ".new", FileMode.Create, FileAccess.Write))
			{
				XmlSerializer xser = new XmlSerializer(typeof(SimpleConfigSettings));
				xser.Serialize(stm, settings);
			}

			// if we reached here - no exception happened
			File.Delete(dest);
			// Delete and Move are two steps, so a reader can briefly see no file and get empty
			// settings.
			File.Move(dest + ".new", dest);
		}

		private KeyValuePair<string, string>[] GetAllConfigSettings(string name)
		{
			SimpleConfigSettings settings = LoadConfigSettings(name);
			Dictionary<string, string> dict = settings.Contents;

			// Pair order follows the dictionary's enumeration order, which is not guaranteed.
			var pairs = new KeyValuePair<string, string>[dict.Count];
			((ICollection<KeyValuePair<string, string>>)dict).CopyTo(pairs, 0);
			return pairs;
		}

		/// <summary>
		/// Merges into the existing file: keys not in the input are kept, a null value removes the
		/// key, and any other value overwrites it.
		/// </summary>
		private void StoreConfigSettings(string name, KeyValuePair<string, string>[] settings)
		{
			// load the configdata
			SimpleConfigSettings cfg = LoadConfigSettings(name);
			Dictionary<string, string> dict = cfg.Contents;

			// copy in the new configs
			foreach (KeyValuePair<string, string> kvp in settings)
			{
				if (kvp.Value == null) dict.Remove(kvp.Key); // if the value is null, delete
				else dict[kvp.Key] = kvp.Value;
			}

			SaveConfigSettings(name, cfg);
		}
		#endregion

		#region ILocalStorageService

		public KeyValuePair<string, string>[] GetAllLaneConfigSettings(MsrDeviceLane lane)
		{
			return GetAllConfigSettings("laneconfig-" + lane.LaneId);
		}

		public KeyValuePair<string, string>[] GetLaneConfigSettings(MsrDeviceLane lane, String[] settingKeys)
		{
			// The keys only decide between returning nothing and returning everything; they do not
			// filter the result.
			if (settingKeys == null || settingKeys.Length == 0) return new KeyValuePair<string, string>[0];
			return GetAllLaneConfigSettings(lane);
		}

		public void StoreLaneConfigSettings(MsrDeviceLane lane, KeyValuePair<string, string>[] settings)
		{
			// An empty or null batch returns before the file is touched, so no file is created.
			if (settings == null || settings.Length == 0) return;

			string name = "laneconfig-" + lane.LaneId;

			StoreConfigSettings(name, settings);
		}

		public KeyValuePair<string, string>[] GetAllDeviceConfigSettings(string deviceId)
		{
			return GetAllConfigSettings("deviceconfig-" + deviceId);
		}

		public KeyValuePair<string, string>[] GetDeviceConfigSettings(string deviceId, String[] settingKeys)
		{
			if (settingKeys == null || settingKeys.Length == 0) return new KeyValuePair<string, string>[0];
			return GetAllDeviceConfigSettings(deviceId);
		}

		public void StoreDeviceConfigSettings(string deviceId, KeyValuePair<string, string>[] settings)
		{
			if (settings == null || settings.Length == 0) return;

			string name = "deviceconfig-" + deviceId;

			StoreConfigSettings(name, settings);
		}

		public System.IO.Stream OpenFile(OpenFileParameters parameters)
		{
			string path = parameters.Path;

			// sanitize the path to be relative - prevent escape from the storage directory
			while (System.IO.Path.IsPathRooted(path))
			{
				string root = Path.GetPathRoot(path);
				path = path.Substring(root.Length);
			}

			string dest = GetPathForFile(path);

			// if we are creating the file, make sure the parent directory exists...
			if (parameters.Mode != FileMode.Open)
			{
				string dir = Path.GetDirectoryName(dest);
				if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
			}

			return new System.IO.FileStream(dest, parameters.Mode, parameters.Access);
		}
		#endregion
	}
}
