namespace OperaServiceLibrary.NordaRex
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Serialization;
    using WelsaLor.Utilities;

    /// <summary>
    /// The store and terminal the gateway knows a PosiTouch private label by.
    /// </summary>
    public class PosiTouchStoreIDConfig
    {
        public string StoreID { get; set; }
        public string TerminalID { get; set; }
    }

    public static class PosiTouchStoreIDConfigMap
    {
        /// <summary>
        /// appSettings positouchStoreId and positouchTerminalId; a key ending in "." and the
        /// private label flag (e.g. positouchStoreId.2) overrides them for that label.
        /// </summary>
        public static PosiTouchStoreIDConfig GetPosiTouchConfig(string privateLabel)
        {
            return new PosiTouchStoreIDConfig
            {
                StoreID = GetSetting("positouchStoreId", privateLabel),
                TerminalID = GetSetting("positouchTerminalId", privateLabel)
            };
        }

        private static string GetSetting(string name, string privateLabel)
        {
            return ConfigurationManagerEx.GetStringSetting(name + "." + privateLabel, ConfigurationManagerEx.GetStringSetting(name, ""));
        }
    }

    /// <summary>
    /// The client mapping of PosiTouch terminals: PositouchClientConfig.xml beside the program, a
    /// list of &lt;PositouchClientConfig WorkstationID="0001" ClientName="..." LaneID="..."/&gt;
    /// under &lt;ArrayOfPositouchClientConfig&gt;.
    /// </summary>
    public static class PositouchClientConfigMap
    {
        private static readonly Lazy<List<PositouchClientConfig>> Configs = new Lazy<List<PositouchClientConfig>>(ReadConfigs);

        private static List<PositouchClientConfig> ReadConfigs()
        {
            string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PositouchClientConfig.xml");
            if (!File.Exists(fileName))
                return new List<PositouchClientConfig>();
            using (var reader = File.OpenText(fileName))
                return (List<PositouchClientConfig>)new XmlSerializer(typeof(List<PositouchClientConfig>)).Deserialize(reader);
        }

        /// <summary>
        /// The mapping of a terminal number, or null when it has none.
        /// </summary>
        public static PositouchClientConfig GetPosiTouchClientConfig(string terminal)
        {
            return Configs.Value.FirstOrDefault(c => c.WorkstationID == terminal);
        }
    }
}
