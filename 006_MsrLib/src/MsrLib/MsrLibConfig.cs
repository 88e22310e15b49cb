/*
 * Reads typed configuration values from the settings of an MsrLibKernelImpl, looked up by Atom or
 * by name, and converts them to enums, ints, bools or strings. Each type has a nullable form that
 * returns null when the setting is undefined, and a form that substitutes a given default for that
 * null. For enums, ints and bools a null or empty string counts as undefined, while the string
 * readers treat only null as missing. Enum, int and bool conversion errors are wrapped in
 * InvalidOperationException naming the setting, and the instance methods forward to the static
 * ones with the stored kernel object.
 */
using System;

namespace MsrLib
{
    internal class MsrLibConfig
    {
        /// <summary>
        /// Kernel object whose settings every instance method reads.
        /// </summary>
        private readonly MsrLibKernelImpl p;

        public MsrLibConfig( MsrLibKernelImpl p )
        {
            if ( p == null ) {
                throw new ArgumentNullException( "p" );
            }
            this.p = p;
        }

        public static bool IsSettingDefined( MsrLibKernelImpl p, Atom settingAtom )
        {
            return IsValueDefined( p.GetSetting( settingAtom ) );
        }

        private static bool IsValueDefined( object o )
        {
            if ( o == null ) {
                return false;
            }
            // Only an empty string counts as absent; a whitespace string is defined and goes on to
            // conversion.
            if ( o is string ) {
                if ( ( (string)o ).Length == 0 ) {
                    return false;
                }
            }
            return true;
        }

        public static T? GetEnumSetting<T>( MsrLibKernelImpl p, Atom settingAtom ) where T : struct
        {
            object value = null;
            try {
                value = p.GetSetting( settingAtom );
                if ( !IsValueDefined( value ) ) {
                    return null;
                }
                // A value already of type T is unboxed; anything else is parsed from its text
                // ignoring case, so "warning" matches a member Warning and a numeric string such
                // as "2" gives the member with value 2.
                if ( value is T ) {
                    return (T)value;
                }
                else {
                    return (T)Enum.Parse( typeof( T ), value.ToString(), true );
                }
            }
            catch ( Exception ex ) {
                // value starts as null outside the try, so if GetSetting itself throws the message
                // shows an empty value.
                throw new InvalidOperationException( string.Format( "Error parsing configuration setting {0} = {1}",
                    p.AtomTable.GetAtomName( settingAtom ), value ), ex );
            }
        }

        public static T GetEnumSetting<T>( MsrLibKernelImpl p, Atom settingAtom, T defaultValue ) where T : struct
        {
            T? setting = GetEnumSetting<T>( p, settingAtom );
            if ( setting.HasValue == false ) {
                return defaultValue;
            }
            // HasValue was just checked, so this returns the stored value, never the type's
            // default.
            return setting.GetValueOrDefault();
        }
        public static int? GetIntSetting( MsrLibKernelImpl p, Atom settingAtom )
        {
            object value;
            try {
                value = p.GetSetting( settingAtom );
                if ( !IsValueDefined( value ) ) {
                    return null;
                }
                // Convert.ToInt32 accepts numbers and numeric strings: "12" gives 12, 2.5 rounds
                // to 2, and "abc" throws a FormatException that is wrapped below.
                return Convert.ToInt32( value );
            }
            catch ( Exception ex ) {
                throw new InvalidOperationException( string.Format( "Error parsing configuration setting '{0}'",
                    p.AtomTable.GetAtomName( settingAtom ) ), ex );
            }
        }

        public static int GetIntSetting( MsrLibKernelImpl p, Atom settingAtom, int defaultValue )
        {
            int? setting = GetIntSetting( p, settingAtom );
            if ( setting.HasValue == false ) {
                return defaultValue;
            }
            return setting.GetValueOrDefault();
        }

        /// <summary>
        /// Order matters: undefined yields null, a bool passes through, "true" or "FALSE" in any
        /// case match, and everything else goes to Convert.ToBoolean, so the int 1 gives true while
        /// the string "1" throws. This method does not wrap its exceptions; the GetBoolSetting
        /// callers do.
        /// </summary>
        public static bool? ParseAsBool( object value )
        {
            object o = value;
            if ( !IsValueDefined( o ) ) {
                return null;
            }
            if ( o is bool ) {
                return (bool)o;
            }
            if ( o is string ) {
                if ( ( (string)o ).Equals( Boolean.TrueString, StringComparison.OrdinalIgnoreCase ) ) {
                    return true;
                }
                else if ( ( (string)o ).Equals( Boolean.FalseString, StringComparison.OrdinalIgnoreCase ) ) {
                    return false;
                }
            }
            return Convert.ToBoolean( o );
        }

        public static bool? GetBoolSetting( MsrLibKernelImpl p, string settingName )
        {
            try {
                object value = p.GetSetting( settingName );
                return ParseAsBool( value );
            }
            catch ( Exception ex ) {
                throw new InvalidOperationException( string.Format( "Error parsing configuration setting '{0}'",
                    settingName ), ex );
            }
        }

        public static bool? GetBoolSetting( MsrLibKernelImpl p, Atom settingAtom )
        {
            try {
                object value = p.GetSetting( settingAtom );
                return ParseAsBool( value );
            }
            catch ( Exception ex ) {
                throw new InvalidOperationException( string.Format( "Error parsing configuration setting '{0}'",
                    p.AtomTable.GetAtomName( settingAtom ) ), ex );
            }
        }

        public static bool GetBoolSetting( MsrLibKernelImpl p, string settingName, bool defaultValue )
        {
            bool? setting = GetBoolSetting( p, settingName );
            if ( setting.HasValue == false ) {
                return defaultValue;
            }
            return setting.GetValueOrDefault();
        }

        public static bool GetBoolSetting( MsrLibKernelImpl p, Atom settingAtom, bool defaultValue )
        {
            bool? setting = GetBoolSetting( p, settingAtom );
            if ( setting.HasValue == false ) {
                return defaultValue;
            }
            return setting.GetValueOrDefault();
        }

        public static string GetStringSetting( MsrLibKernelImpl p, string settingName )
        {
            object value = p.GetSetting( settingName );
            // Only null is treated as missing, so an empty string comes back as "" and the
            // default-taking overload does not replace it.
            if ( value == null ) {
                return null;
            }
            // Convert.ToString formats non-string values with the current culture.
            return Convert.ToString( value );
        }

        public static string GetStringSetting( MsrLibKernelImpl p, string settingName, string defaultValue )
        {
            string t = GetStringSetting( p, settingName );
            if ( t == null ) {
                return defaultValue;
            }
            return t;
        }

        public static string GetStringSetting( MsrLibKernelImpl p, Atom settingAtom )
        {
            object value = p.GetSetting( settingAtom );
            if ( value == null ) {
                return null;
            }
            return Convert.ToString( value );
        }

        public static string GetStringSetting( MsrLibKernelImpl p, Atom settingAtom, string defaultValue )
        {
            string t = GetStringSetting( p, settingAtom );
            if ( t == null ) {
                return defaultValue;
            }
            return t;
        }


        /// <summary>
        /// The instance members below forward to the static readers with the stored kernel object.
        /// </summary>
        public T? GetEnumSetting<T>( Atom settingAtom ) where T : struct
        {
            return GetEnumSetting<T>( p, settingAtom );
        }

        public T GetEnumSetting<T>( Atom settingAtom, T defaultValue ) where T : struct
        {
            return GetEnumSetting<T>( p, settingAtom, defaultValue );
        }

        public int GetIntSetting( Atom settingAtom, int defaultValue )
        {
            return GetIntSetting( p, settingAtom, defaultValue );
        }

        public int? GetIntSetting( Atom settingAtom )
        {
            return GetIntSetting( p, settingAtom );
        }

        public bool? GetBoolSetting( Atom settingAtom )
        {
            return GetBoolSetting( p, settingAtom );
        }

        public bool GetBoolSetting( Atom settingAtom, bool defaultValue )
        {
            return GetBoolSetting( p, settingAtom, defaultValue );
        }

        public string GetStringSetting( Atom settingAtom )
        {
            return GetStringSetting( p, settingAtom );
        }

        public string GetStringSetting( Atom settingAtom, string defaultValue )
        {
            return GetStringSetting( p, settingAtom, defaultValue );
        }
    }
}
