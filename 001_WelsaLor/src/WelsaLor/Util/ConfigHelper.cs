using System;
using System.Collections.Specialized;
using System.Text.RegularExpressions;

namespace WelsaLor.Util
{
    /// <summary>
    /// Provides a handy way to extract typed configuration settings from an
    /// IConfigProvider implementation.
    /// </summary>
    /// <remarks>
    /// This class provides a useful layer of abstraction on top of some
    /// otherwise troublesome Framework methods that throw exceptions if any
    /// type conversions fail.
    /// For example, the NameValueCollection indexer returns a string. If you
    /// try to cast this to an int using an explicit cast, this will throw an
    /// exception if the setting is null, since the (string) type cast will
    /// throw an exception.
    /// Instead, you can use the java-style convention of:
    ///     int i = nameValueCollection.Get("some_setting", 0);
    /// However, this will also throw an exceptino if the string value it
    /// gets is not a valid int.const
    /// This class will return default values when the setting is not defined,
    /// and will throw an InvalidOperator exception (containing the original
    /// exception) if the setting's value cannot be converted.
    /// </remarks>
    public class ConfigHelper
    {
        /// <summary>
        /// Returns true if the specified setting is defined.
        /// </summary>
        /// <param name="p">The configuration provider</param>
        /// <param name="name">The name of the setting to check</param>
        /// <returns>true if the setting is defined; false otherwise.</returns>
        /// <remarks>
        /// A setting is "defined" if it exists in the config and its value is
        /// not null.
        /// </remarks>
        public static bool IsSettingDefined(IConfigProvider p, string name) { return IsValueDefined(p.GetSetting(name)); }

        /// <summary>
        /// Returns true if the specified value is defined
        /// </summary>
        /// <param name="o">The value</param>
        /// <returns>true if the value is considered valid; false otherwise.</returns>
        private static bool IsValueDefined(object o)
        {
            // Only null counts as undefined; an empty string is "defined" here, so typed getters
            // hand it to the parser.
            if (o == null)
                return false;
            return true;
        }

        #region Type-safe Generic param gettors
        public static T GetTypedSetting2<T>(IConfigProvider p, string name, Converter<object, T> parseFunction)
        {
            return GetTypedSetting2<T>(p, name, parseFunction, default(T));
        }

        /// <summary>
        /// Returns defaultValue only when the setting is null; a value already of type T is
        /// returned without calling parseFunction.
        /// </summary>
        public static T GetTypedSetting2<T>(IConfigProvider p, string name, Converter<object, T> parseFunction, T defaultValue)
        {
            T result;
            try
            {
                object dbValue = p.GetSetting(name);
                if (!IsValueDefined(dbValue)) return defaultValue;
                if (dbValue is T) return (T) dbValue;

                result = parseFunction(dbValue);
            }
            catch (Exception e)
            {
                // Failures from the provider itself, not just the parser, are wrapped here under
                // the setting's name.
                throw new InvalidOperationException(String.Format("Error parsing configuration setting '{0}'", name), e);
            }

            return result;
        }

        public static T GetTypedSetting<T>(IConfigProvider p, string name, Converter<string, T> parseFunction)
        {
            return GetTypedSetting<T>(p, name, parseFunction, default(T));
        }

        /// <summary>
        /// Same as GetTypedSetting2 except the parser receives the value's ToString() text.
        /// </summary>
        public static T GetTypedSetting<T>(IConfigProvider p, string name, Converter<string, T> parseFunction, T defaultValue)
        {
            T result;
            try
            {
                object dbValue = p.GetSetting(name);
                if (!IsValueDefined(dbValue)) return defaultValue;
                if (dbValue is T) return (T)dbValue;

                result = parseFunction(dbValue.ToString());
            }
            catch (Exception e)
            {
                throw new InvalidOperationException(String.Format("Error parsing configuration setting '{0}'", name), e);
            }

            return result;
        }

        /// <summary>
        /// Accepts an enum value, an int such as 2 (converted by Enum.ToObject even if no member
        /// has that value), or a member name in any case; null or "" give defaultValue.
        /// </summary>
        public static T ConvertEnumSetting<T>(object setting_value, string name, T defaultValue)
        {
            T result;
            try
            {
                object dbValue = setting_value;
                if (!IsValueDefined(dbValue)) return defaultValue;
                // Checked before Enum.Parse, which would throw on an empty string instead of
                // falling back to the default.
                if ("".Equals(dbValue)) return defaultValue;
                if (dbValue is T) return (T)dbValue;
                if (dbValue is Int32) return (T) Enum.ToObject(typeof (T), (int) dbValue);
                result = (T)Enum.Parse(typeof(T), dbValue.ToString(), true);
            }
            catch (Exception e)
            {
                throw new InvalidOperationException(String.Format("Error parsing configuration setting {0} = {1}", name, setting_value), e);
            }

            return result;
        }
        
        /// <summary>
        /// Wraps provider errors with a "fetching" message, so GetEnumSetting reports lookup
        /// failures apart from parse failures.
        /// </summary>
        private static object DoGetSetting(IConfigProvider p, string name)
        {
            object dbValue;
            try
            {
                dbValue = p.GetSetting(name);
            }
            catch (Exception e)
            {
                throw new InvalidOperationException(String.Format("Error fetching configuration setting {0}", name), e);
            }

            return dbValue;
        }
        
        public static T GetEnumSetting<T>(IConfigProvider p, string name, T defaultValue)
        {
            object dbValue = DoGetSetting(p, name);
            return ConvertEnumSetting<T>(dbValue, name, defaultValue);
        }

        public static int GetIntSetting(IConfigProvider p, string name, int defaultValue)
        {
            return GetIntSetting(p, name) ?? defaultValue;
        }

        public static int? GetIntSetting(IConfigProvider p, string name)
        {
            try
            {
                object dbValue = p.GetSetting(name);
                if (!IsValueDefined(dbValue)) return null;

                if (dbValue is int) return (int) dbValue;
                // Convert.ToInt32 accepts numeric strings and other numeric types; "abc" or a
                // value beyond Int32 range throws and is wrapped below.
                return Convert.ToInt32(dbValue);
            }
            catch (Exception e)
            {
                throw new InvalidOperationException(String.Format("Error parsing configuration setting '{0}'", name), e);
            }
        }

        public static bool GetBoolSetting(IConfigProvider p, string name, bool defaultValue)
        {
            return GetBoolSetting(p, name) ?? defaultValue;
        }

        public static bool? GetBoolSetting(IConfigProvider p, string name)
        {
            try
            {
                object dbValue = p.GetSetting(name);
                if (!IsValueDefined(dbValue)) return null;

                if (dbValue is bool) return (bool)dbValue;

                // Some applications store boolean settings as the text "true"/"false" in any case, so we need this:
                string str = dbValue as string;
                // Handled before Convert.ToBoolean so surrounding behaviour is explicit; any other
                // text such as "1" or "yes" still reaches Convert.ToBoolean and throws.
                if (str != null) {
                    if (str.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
                    if (str.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
                }

                return Convert.ToBoolean(dbValue);
            }
            catch (Exception e)
            {
                throw new InvalidOperationException(String.Format("Error parsing configuration setting '{0}'", name), e);
            }
        }

        public static string GetStringSetting(IConfigProvider p, string name, string defaultValue)
        {
            return GetStringSetting(p, name) ?? defaultValue;
        }

        /// <summary>
        /// Unlike the typed getters, provider exceptions here propagate unwrapped, and an empty
        /// string is returned as is.
        /// </summary>
        public static string GetStringSetting(IConfigProvider p, string name)
        {
            object dbValue = p.GetSetting(name);

            if (dbValue == null)
                return null;

            return Convert.ToString(dbValue);
        }

        public static string[] GetMultiStringSetting(IConfigProvider p, string name, Regex splitPattern) { return GetMultiStringSetting(p, name, splitPattern.Split); }
        public static string[] GetMultiStringSetting(IConfigProvider p, string name, params char[] separators) { return GetMultiStringSetting(p, name, s => s.Split(separators)); }
        /// <summary>
        /// Returns null when the setting is absent; a string[] value is returned unsplit, anything
        /// else is converted to text and then split.
        /// </summary>
        public static string[] GetMultiStringSetting(IConfigProvider p, string name, Converter<string, string[]> splitFunction)
        {
            object dbValue = p.GetSetting(name);
            if (dbValue == null)
                return null;

            if (dbValue is string[]) return (string[]) dbValue;
            string s = Convert.ToString(dbValue);
            return splitFunction(s);
        }
        #endregion

        #region Property-Backed Methods

        /// <summary>
        /// Instance wrapper that forwards each call to the static overloads with this provider.
        /// </summary>
        private readonly IConfigProvider p;
        public IConfigProvider Provider { get { return p; }}
        public ConfigHelper(IConfigProvider p)
        {
            if (p == null)
                throw new ArgumentNullException("p");

            this.p = p;
        }

        public T GetEnumSetting<T>(string name, T defaultValue)
        {
            return GetEnumSetting<T>(p, name, defaultValue);
        }
        

        #region Type-safe Generic param gettors
        public T GetTypedSetting2<T>(string name, Converter<object, T> parseFunction)
        {
            return GetTypedSetting2<T>(p, name, parseFunction);
        }

        public T GetTypedSetting2<T>(string name, Converter<object, T> parseFunction, T defaultValue)
        {
            return GetTypedSetting2<T>(p, name, parseFunction, defaultValue);
        }

        public T GetTypedSetting<T>(string name, Converter<string, T> parseFunction)
        {
            return GetTypedSetting<T>(p, name, parseFunction);
        }

        public T GetTypedSetting<T>(string name, Converter<string, T> parseFunction, T defaultValue)
        {
            return GetTypedSetting<T>(p, name, parseFunction, defaultValue);
        }
        #endregion

        public int GetIntSetting(string name, int defaultValue)
        {
            return GetIntSetting(p, name, defaultValue);
        }

        public int? GetIntSetting(string name)
        {
            return GetIntSetting(p, name);
        }
        public bool GetBoolSetting(string name, bool defaultValue)
        {
            return GetBoolSetting(p, name, defaultValue);
        }
        public bool? GetBoolSetting(string name)
        {
            return GetBoolSetting(p, name);
        }

        public string GetStringSetting(string name)
        {
            return GetStringSetting(p, name);
        }
        public string[] GetMultiStringSetting(string name, Regex splitPattern) { return GetMultiStringSetting(p, name, splitPattern); }
        public string[] GetMultiStringSetting(string name, params char[] separators) { return GetMultiStringSetting(p, name, separators); }
        public string[] GetMultiStringSetting(string name, Converter<string, string[]> splitFunction)
        {
            return GetMultiStringSetting(p, name, splitFunction);
        }
        #endregion
    }
}
