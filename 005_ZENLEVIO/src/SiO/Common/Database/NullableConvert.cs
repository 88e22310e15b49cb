using System;

namespace ZENLEVIO.SiO.Common.Database
{
    /// <summary>
    /// 可空類型轉換工具類
    /// </summary>
    public static class NullableConvert
    {
        /// <summary>
        /// 判斷給定的對象是否爲空類型的值
        /// </summary>
        /// <param name="o"></param>
        /// <returns></returns>
        public static bool IsNullValue(object o)
        {
            // DBNull.Value is a singleton, so a reference comparison catches every database null;
            // both null and DBNull count as empty.
            return o == null || o == DBNull.Value;
        }
        /// <summary>
        /// 把給定的對象，轉換爲字串類型
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        public static string String(object arg) {
            // Casts rather than converts: a non-null, non-DBNull value that is not a string, such
            // as a boxed int, throws InvalidCastException instead of being formatted.
            return CastRef<string>(arg);
        }
        /// <summary>
        /// 把給定的對象，轉換爲字串類型，爲空時返回默認值
        /// </summary>
        /// <param name="arg"></param>
        /// <param name="defvalue"></param>
        /// <returns></returns>
        public static string String(object arg, string defvalue) {
            return CastRef<string>(arg, defvalue);
        }
        #region Cast
        /// <summary>
        /// 把給定的對象轉換爲引用類型，爲空時返回默認值
        /// </summary>
        /// <param name="arg"></param>
        /// <param name="defvalue"></param>
        /// <returns></returns>
        /// <example>
        /// string s=NullableConvert.CastRef(a, "");
        /// </example>
        public static T CastRef<T>(object arg, T defvalue) where T : class
        {
            // The default is returned only for null or DBNull. Any other value must already be a
            // T, or the cast throws.
            return IsNullValue(arg) ? defvalue : (T)arg;
        }
        /// <summary>
        /// 把給定的對象轉換爲引用類型
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="arg"></param>
        /// <returns></returns>
        public static T CastRef<T>(object arg) where T : class
        {
            // Passing null as the default makes database nulls come back as plain null.
            return NullableConvert.CastRef<T>(arg, null);
        }
        /// <summary>
        /// 把給定的對象轉換爲可空類型
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        /// <example>
        /// int? i=NullableConvert.Cast&lt;int&gt;(a);
        /// </example>
        public static T? Cast<T>(object arg) where T : struct
        {
            // Unboxing needs the exact stored type. A boxed long read as Cast<int> throws
            // InvalidCastException. Use ToInt32 when the column type may differ.
            return IsNullValue(arg) ? new T?() : (T?)arg;
        }

        /// <summary>
        /// 把給定的對象轉換爲目標類型，爲空時返回默認值
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="arg"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        /// <example>
        /// int i=NullableConvert.CastDefault(a,0);
        /// </example>
        public static T CastDefault<T>(object arg, T defaultValue)
        {
            // For value types this is an exact-type unbox too. A boxed decimal 0 with
            // CastDefault(a, 0) throws, because 0 is an int.
            return IsNullValue(arg) ? defaultValue : (T)arg;
        }
        #endregion

        #region ToXXX

        /// <summary>
        /// 把給定的對象轉換爲可空的Int整型
        /// </summary>
        /// <param name="o"></param>
        /// <returns></returns>
        public static int? ToInt32(object o)
        {
            // Convert.ToInt32 widens, narrows and parses. A double 2.5 rounds to even, giving 2,
            // and 3.5 gives 4. An out-of-range value throws OverflowException, and non-numeric
            // text throws FormatException.
            return IsNullValue(o) ? null : (int?)Convert.ToInt32(o);
        }
        /// <summary>
        /// 把給定的對象轉換爲非空的Int整型,若爲空則返回默認值
        /// </summary>
        /// <param name="o"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static int ToInt32(object o, int defaultValue)
        {
            return IsNullValue(o) ? defaultValue : Convert.ToInt32(o);
        }

        /// <summary>
        /// 把給定的對象轉換爲可空的decimal
        /// </summary>
        /// <param name="o"></param>
        /// <returns></returns>
        public static decimal? ToDecimal(object o)
        {
            // Strings are parsed with the current culture, so separators like "1,5" depend on the
            // thread's culture settings.
            return IsNullValue(o) ? null : (decimal?)Convert.ToDecimal(o);
        }
        /// <summary>
        /// 把給定的對象轉換爲非空的decimal. 若爲空,則返回默認值
        /// </summary>
        /// <param name="o"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static decimal ToDecimal(object o, decimal defaultValue)
        {
            return IsNullValue(o) ? defaultValue : Convert.ToDecimal(o);
        }

        /// <summary>
        /// 把給定的對象轉換爲可空的Bool
        /// </summary>
        /// <param name="o"></param>
        /// <returns></returns>
        public static bool? ToBoolean(object o)
        {
            // Numbers map nonzero to true. Strings must be "True" or "False" in any case; "1" or
            // "Y" throws FormatException.
            return IsNullValue(o) ? null : (bool?)Convert.ToBoolean(o);
        }
        /// <summary>
        /// 把給定的對象轉換爲非空的bool,若爲空,則返回默認值
        /// </summary>
        /// <param name="o"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static bool ToBoolean(object o, bool defaultValue)
        {
            return IsNullValue(o) ? defaultValue : Convert.ToBoolean(o);
        }

        /// <summary>
        /// 把給定的對象轉換爲可空的DateTime
        /// </summary>
        /// <param name="o"></param>
        /// <returns></returns>
        public static DateTime? ToDateTime(object o)
        {
            // A DateTime value passes through unchanged. Strings are parsed with the current
            // culture, so the same text can give different dates on differently configured
            // machines.
            return IsNullValue(o) ? null : (DateTime?)Convert.ToDateTime(o);
        }
        /// <summary>
        /// 把給定的對象轉換爲非空的DateTime. 若爲空,則返回默認值
        /// </summary>
        /// <param name="o"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static DateTime ToDateTime(object o, DateTime defaultValue)
        {
            return IsNullValue(o) ? defaultValue : Convert.ToDateTime(o);
        }


        #endregion

    }
}
