namespace WelsaLor.Util
{
    /// <summary>A mechanism for a consumer to provide configuration information to a supplier.</summary>
    public interface IConfigProvider
    {
        /// <summary>Get a configuration setting.</summary>
        /// <param name="key">The name of the setting to fetch.</param>
        /// <returns>The value of the setting, as packaged by IConfigProvider.  Null if the setting is not set.</returns>
        object GetSetting(string key);
    }
}
