using System.Collections.Specialized;
using System.Configuration;

namespace WelsaLor.Util
{
    /// <summary>
    /// Reads the given settings, or the program's appSettings when none are given.
    /// </summary>
    public class BasicConfigProvider : IConfigProvider
    {
        private readonly NameValueCollection _settings;

        public BasicConfigProvider(NameValueCollection settings)
        {
            _settings = settings;
        }

        public object GetSetting(string key) { return (_settings ?? ConfigurationManager.AppSettings)[key]; }
    }

    public sealed class AppSettingsConfigProvider : BasicConfigProvider
    {
        public AppSettingsConfigProvider() : base(null) { }
    }
}
