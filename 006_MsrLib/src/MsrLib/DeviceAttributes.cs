/*
 * Describes a device property as a class-and-key type plus a value and its display text.
 * MsrDeviceAttributeType pairs an MsrDeviceAttributeClass with a key string. MsrDeviceAttribute
 * predefines Device-class identity and version keys and Status-class counter keys. Its
 * constructors all feed the four-argument one, deriving the text from the value unless text is
 * given.
 */
using System;
using MsrLib.Logging;

namespace MsrLib
{
	/// <summary>
	/// Immutable pairing of class and key; with no equality override, instances compare by
	/// reference.
	/// </summary>
	[Serializable]
	public sealed class MsrDeviceAttributeType
	{
		public MsrDeviceAttributeType(MsrDeviceAttributeClass cls, string key)
		{
			_class = cls;
			_key = key;
		}

		private readonly MsrDeviceAttributeClass _class;

		public MsrDeviceAttributeClass Class
		{
			get { return _class; }
		}

		private readonly string _key;

		public string Key
		{
			get { return _key; }
		}
	}


	[Serializable]
	public sealed class MsrDeviceAttribute
	{
		/// <summary>
		/// Identity, memory, version and battery keys, all in the Device class.
		/// </summary>
		public static readonly MsrDeviceAttributeType ManufacturerId = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "ManufacturerId");
		public static readonly MsrDeviceAttributeType ManufacturerName = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "ManufacturerName");
		public static readonly MsrDeviceAttributeType ManufactureDate = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "ManufactureDate");
		public static readonly MsrDeviceAttributeType ProductId = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "ProductId");
		public static readonly MsrDeviceAttributeType ProductName = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "ProductName");
		public static readonly MsrDeviceAttributeType SerialNumber = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "SerialNumber");
		public static readonly MsrDeviceAttributeType RamSize = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "RamSize");
		public static readonly MsrDeviceAttributeType RomSize = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "RomSize");
		public static readonly MsrDeviceAttributeType DigitizerVersion = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "DigitizerVersion");
		public static readonly MsrDeviceAttributeType SecurityModuleVersion = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "SecurityModuleVersion");
		public static readonly MsrDeviceAttributeType OsVersion = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "OsVersion");
		public static readonly MsrDeviceAttributeType AppName = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "AppName");
		public static readonly MsrDeviceAttributeType AppVersion = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "AppVersion");
		public static readonly MsrDeviceAttributeType TdaVersion = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "TdaVersion");
		public static readonly MsrDeviceAttributeType EftlVersion = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "EftlVersion");
		public static readonly MsrDeviceAttributeType EftpVersion = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "EftpVersion");
		public static readonly MsrDeviceAttributeType BatteryLevel = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "BatteryLevel");
		public static readonly MsrDeviceAttributeType BatteryStatus = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "BatteryStatus");

		/// <summary>
		/// Counter and pen keys in the Status class.
		/// </summary>
		public static readonly MsrDeviceAttributeType SwipeCount = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Status, "SwipeCount");
		public static readonly MsrDeviceAttributeType Track1FailCount = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Status, "Track1FailCount");
		public static readonly MsrDeviceAttributeType Track2FailCount = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Status, "Track2FailCount");
		public static readonly MsrDeviceAttributeType Track3FailCount = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Status, "Track3FailCount");
		public static readonly MsrDeviceAttributeType SignatureTotalCount = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Status, "SignatureTotalCount");
		public static readonly MsrDeviceAttributeType RebootCount = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Status, "RebootCount");
		public static readonly MsrDeviceAttributeType PenStatus = new MsrDeviceAttributeType(MsrDeviceAttributeClass.Status, "PenStatus");


		/// <summary>
		/// Leaves Class at its default and Key, TextValue and Value null until the setters are
		/// used.
		/// </summary>
		public MsrDeviceAttribute()
		{
		}

		public MsrDeviceAttribute(MsrDeviceAttributeType attrtype, object value)
			: this(attrtype.Class, attrtype.Key, value)
		{
		}

		public MsrDeviceAttribute(IFormatProvider fp, MsrDeviceAttributeType attrtype, object value)
			: this(fp, attrtype.Class, attrtype.Key, value)
		{
		}

		public MsrDeviceAttribute(MsrDeviceAttributeType attrtype, object value, string textvalue)
			: this(attrtype.Class, attrtype.Key, value, textvalue)
		{
		}

		/// <summary>
		/// Builds display text. Null becomes "(null)" and a string is returned unchanged. Anything
		/// else goes through Convert.ToString with the given provider, and a conversion that throws
		/// yields "[Conversion error]" instead of propagating.
		/// </summary>
		private static string StringifyObject (object x, IFormatProvider fp)
		{
			if (x == null) return "(null)";

			string xstring = x as string;
			if (xstring != null) {
				return xstring;
			}

			try {
				return Convert.ToString(x, fp);
			} catch {
				return "[Conversion error]";
			}
		}


		public MsrDeviceAttribute(MsrDeviceAttributeClass cls, string key, object value)
            : this(cls, key, value, StringifyObject(value, null))
		{
		}

		/// <summary>
		/// The provider shapes the text: a double 1.5 with a culture whose decimal separator is a
		/// comma gives "1,5", while Value keeps the double.
		/// </summary>
		public MsrDeviceAttribute(IFormatProvider fp, MsrDeviceAttributeClass cls, string key, object value)
            : this(cls, key, value, StringifyObject(value, fp))
		{
		}


		/// <summary>
		/// A string argument binds here rather than to the object overload, so the text is the
		/// string itself. A null string therefore gives a null TextValue, not "(null)".
		/// </summary>
		public MsrDeviceAttribute(MsrDeviceAttributeClass cls, string key, string value)
            : this(cls, key, (object)value, value)
		{
		}


		/// <summary>
		/// Stores the fields as given with no checks, so text supplied by a caller need not match
		/// the value.
		/// </summary>
		public MsrDeviceAttribute(MsrDeviceAttributeClass cls, string key, object value, string textvalue)
		{
			this.Class = cls;
			this.Key = key;
			this.Value = value;
			this.TextValue = textvalue;
		}


		public MsrDeviceAttributeClass Class { get; set; }

		public string Key { get; set; }

		public string TextValue { get; set; }

		public object Value { get; set; }


		/// <summary>
		/// Prints TextValue rather than Value, for example { Class = Status, Key = SwipeCount,
		/// Value = 12 }.
		/// </summary>
		public override string ToString()
		{
			return string.Format("{{ Class = {0}, Key = {1}, Value = {2} }}", Class, Key, TextValue);
		}
	}
}
