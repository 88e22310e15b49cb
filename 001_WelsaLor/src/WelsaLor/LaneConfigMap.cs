using System;
using System.IO;
using System.Xml.Serialization;

namespace WelsaLor
{
    [Serializable]
    [XmlRoot("laneConfigMap")]
    public class LaneConfigMap
    {
        private LaneConfig[] _lanes;
        /// <summary>
        /// List of lane configs.
        /// </summary>
        [XmlArray("lanes")]
        [XmlArrayItem("lane", typeof(LaneConfig))]
        public LaneConfig[] Lanes { get { return _lanes; } set { _lanes = value; } }

        private static string GetBaseDirectory()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Gets the lane configuration by serial number.
        /// a lane configuration is matched by the Lane Serial Number.
        /// </summary>
        /// <param name="serialNumber">The lane serial number.</param>
        /// <returns>LaneConfig object. null, if the lane serial number is not found.</returns>
        public static LaneConfig GetLaneConfig(string serialNumber)
        {
            // Throws if serialNumber is null; a lane with a null SerialNumber simply does not
            // match.
            return GetLaneConfig(x => serialNumber.Equals(x.SerialNumber, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Load Lane Configuration list from XML file.
        /// </summary>
        /// <param name="filter">Predicate (delegate) which is applied to every LaneConfig in file.</param>
        /// <returns>LaneConfig in file that passes the filter. null if not found.</returns>
        public static LaneConfig GetLaneConfig(Predicate<LaneConfig> filter)
        {
            string path = Path.Combine(GetBaseDirectory(), "LaneConfig.xml");
            // A missing file gives null, the same result as no match.
            if (!File.Exists(path))
                return null;
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                var xs = new XmlSerializer(typeof(LaneConfigMap));
                // Malformed XML throws from Deserialize rather than returning null.
                var map = (LaneConfigMap)xs.Deserialize(file);
                if (map.Lanes == null)
                    return null;
                // The first match in file order wins, so a duplicate serial number or lane id
                // hides any later entries.
                foreach (LaneConfig n in map.Lanes)
                    if  (filter(n))
                        return n;
            }
            return null;
        }

        public static LaneConfig GetLaneConfig(int laneId)
        {
            return GetLaneConfig(x => laneId == x.LaneId);
        }
    }
}
