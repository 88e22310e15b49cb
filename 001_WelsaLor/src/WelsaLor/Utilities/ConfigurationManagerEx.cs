using System.Configuration;
using WelsaLor.Util;

namespace WelsaLor.Utilities
{
    /// <summary>
    /// Typed reads of the program's appSettings. A setting that is absent gives the default; one
    /// that does not parse throws, as ConfigHelper does.
    /// </summary>
    public static class ConfigurationManagerEx
    {
        private static IConfigProvider AppSettings
        {
            get { return new NameValueCollectionConfigProvider(ConfigurationManager.AppSettings); }
        }

        public static string GetStringSetting(string name, string defaultValue)
        {
            return ConfigHelper.GetStringSetting(AppSettings, name, defaultValue);
        }

        public static int GetIntSetting(string name, int defaultValue)
        {
            return ConfigHelper.GetIntSetting(AppSettings, name, defaultValue);
        }

        public static bool GetBooleanSetting(string name, bool defaultValue)
        {
            return ConfigHelper.GetBoolSetting(AppSettings, name, defaultValue);
        }

        public static decimal GetDecimalSetting(string name, decimal defaultValue)
        {
            return ConfigHelper.GetTypedSetting(AppSettings, name, decimal.Parse, defaultValue);
        }
    }
}
