/*
 * Maps properties of a class T to wire names and converts between an object and a list of
 * name/text pairs. Each AddField or AddArrayField call builds a FieldCodec, which holds getter and
 * setter delegates plus a parse function and an encode function, and registers it under its wire
 * name. EncodePairs asks every registered field for its text and skips any that return null.
 * DecodePairs looks up each incoming name and writes the parsed value through the setter. Nested
 * structures and arrays reuse this path by wrapping another StandardStructCodec in
 * NestedStructureCodec and ArrayCodec, whose Decode and Encode become the field's functions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

namespace Synolix.Codec.Standard
{
	/// <summary>
	/// Untyped view of the struct codec. The overrides below cast the object to T, so passing an
	/// object of another type throws InvalidCastException.
	/// </summary>
	public abstract class StandardStructCodecBase
	{
		public abstract List<KeyValuePair<string, string>> EncodePairs(Object obj);
		public abstract void DecodePairs(Object obj, IEnumerable<KeyValuePair<string, string>> keyValues);
	}

	public class StandardStructCodec<T> : StandardStructCodecBase where T : class
	{
		/// <summary>
		/// Keyed by wire name and also walked by EncodePairs. Each wire name can be registered only
		/// once, because Dictionary.Add throws on a duplicate key.
		/// </summary>
		private Dictionary<string, FieldCodecBase> _decodeMap = new Dictionary<string, FieldCodecBase>();

		private abstract class FieldCodecBase
		{
			public string WireName { get; set; }

			public abstract bool DecodeValue(T obj, string str);
			public abstract string EncodeValue(T obj);
		}

		private class FieldCodec<TField> : FieldCodecBase
		{
			protected delegate TField GetMethod(T obj);
			protected delegate void SetMethod(T obj, TField value);
			protected delegate bool ShouldSerializeMethod(T obj);

			protected readonly TryParseFunc<TField> _decodeFunction;
			protected readonly Converter<TField, string> _encodeFunction;
			protected readonly GetMethod _getMethod;
			protected readonly SetMethod _setMethod;
			protected readonly ShouldSerializeMethod _shouldSerializeMethod;
			protected readonly Object _defaultValue;

			public FieldCodec(string fieldName, TryParseFunc<TField> decodeFunction, Converter<TField, string> encodeFunction)
				: this(FindProperty(fieldName), decodeFunction, encodeFunction)
			{
			}

			public FieldCodec(PropertyInfo prop, TryParseFunc<TField> decodeFunction, Converter<TField, string> encodeFunction)
			{
				var fieldName = prop.Name;

				// Both accessors must be public. A read-only or write-only property, or one with a
				// non-public accessor, is rejected when the field is registered rather than at
				// encode or decode time.
				MethodInfo getter = prop.GetGetMethod();
				if (getter == null)
					throw new InvalidOperationException("The getter for " + typeof(T).Name + "." + fieldName + " is not public (or is missing)");

				MethodInfo setter = prop.GetSetMethod();
				if (setter == null)
					throw new InvalidOperationException("The setter for " + typeof(T).Name + "." + fieldName + " is not public (or is missing)");

				// We know the getter/setter are open instance methods
				_getMethod = (GetMethod)Delegate.CreateDelegate(typeof(GetMethod), getter, true);
				_setMethod = (SetMethod)Delegate.CreateDelegate(typeof(SetMethod), setter, true);

				_decodeFunction = decodeFunction;
				_encodeFunction = encodeFunction;

				// If the type has a public parameterless ShouldSerialize<Name> method, that method
				// decides whether the field is written, and any DefaultValue attribute is then
				// ignored.
				MethodInfo shouldSerializeMethod = prop.ReflectedType.GetMethod("ShouldSerialize" + fieldName, Type.EmptyTypes);
				if (shouldSerializeMethod != null)
				{
					_shouldSerializeMethod = (ShouldSerializeMethod)Delegate.CreateDelegate(typeof(ShouldSerializeMethod), shouldSerializeMethod, true);
				}
				else
				{
					// Without such a method, a DefaultValue attribute suppresses output of that
					// value: with [DefaultValue(0)] on an int property, a value of 0 is not sent.
					// The comparison is Equals on boxed values, so a match also needs the
					// attribute value to have the property's exact type.
					var attrs = (DefaultValueAttribute[])prop.GetCustomAttributes(typeof(DefaultValueAttribute), true);
					if (attrs.Length > 0)
						_defaultValue = attrs[0].Value;
				}
			}

			public override bool DecodeValue(T obj, string str)
			{
				TField f;
				// On a parse failure this returns false without calling the setter, so the
				// property keeps its old value; DecodePairs turns the false into an exception.
				if (!_decodeFunction(str, out f))
					return false;
				_setMethod(obj, f);
				return true;
			}

			public override string EncodeValue(T obj)
			{
				// Returning null means "omit", and EncodePairs then leaves the pair out entirely
				// rather than sending an empty value.
				if (_shouldSerializeMethod != null && !_shouldSerializeMethod(obj))
				{
					// Don't serialize the value
					return null;
				}
				TField v = _getMethod(obj);
				if (_defaultValue != null && _defaultValue.Equals(v))
				{
					// Don't serialize the value
					return null;
				}
				return _encodeFunction(_getMethod(obj));
			}
		}

		private static PropertyInfo FindProperty(string fieldName)
		{
			Type type = typeof(T);
			// GetProperty without binding flags finds public properties only. A public field with
			// that name gets its own message, because a field has no accessors to bind.
			PropertyInfo prop = type.GetProperty(fieldName);
			if (prop == null)
			{
				if (type.GetField(fieldName) != null)
					throw new NotSupportedException("You need to convert "+typeof(T).Name+"."+fieldName+" from a field to a property.");
				throw new InvalidOperationException("No public property named " + typeof(T).Name + "." + fieldName + " found!");
			}
			return prop;
		}

		private void MapField(string wireName, FieldCodecBase fcb)
		{
			fcb.WireName = wireName;
			_decodeMap.Add(wireName, fcb);
		}

		public void AddArrayField(string wireName, string fieldName)
		{
			var prop = FindProperty(fieldName);
			// GetElementType returns null for a non-array property, so that case is rejected by
			// the same check as non-string elements.
			var elementType = prop.PropertyType.GetElementType();
			// For now, we only support string elements.
			if (elementType != typeof(string))
				throw new NotSupportedException("Only string array elements are supported (" + typeof(T).Name + "." + fieldName + ")");
			ArrayCodec<string> arrayCodec = new ArrayCodec<string>(CodecUtil.StringCodec);
			AddField<string[]>(wireName, fieldName, arrayCodec.Decode, arrayCodec.Encode);
		}

		/// <summary>
		/// Builds the chain field, then ArrayCodec, then NestedStructureCodec, then the inner
		/// codec. On the wire each array element is an SI...SO structure followed by GS.
		/// </summary>
		public void AddArrayField<TElement>(string wireName, string fieldName, StandardStructCodec<TElement> codec) where TElement : class, new()
		{
			// Create an element codec class that is just specialized to the TParent class type.
			NestedStructureCodec<TElement> nsc = new NestedStructureCodec<TElement>(codec);
			// Create an array codec class that works for TElement elements.
			ArrayCodec<TElement> arrayCodec = new ArrayCodec<TElement>(nsc);

			// Add the specialized field codec as if it was a regular codec.
			AddField<TElement[]>(wireName, fieldName, arrayCodec.Decode, arrayCodec.Encode);
		}

		/// <summary>
		/// The field's text is the inner object's pairs wrapped in SI...SO. On decode a new TField
		/// is created and filled from those pairs.
		/// </summary>
		public void AddField<TField>(string wireName, string fieldName, StandardStructCodec<TField> codec) where TField : class, new()
		{
			// Create a field codec class that is just specialized to the inner class codec instance.
			NestedStructureCodec<TField> fc = new NestedStructureCodec<TField>(codec);

			// Add the specialized field codec as if it was a regular codec.
			AddField<TField>(wireName, fieldName, fc.Decode, fc.Encode);
		}

		public void AddField<TField>(string wireName, string fieldName, TryParseFunc<TField> decodeFunction, Converter<TField, string> encodeFunction)
		{
			FieldCodecBase fcb = new FieldCodec<TField>(fieldName, decodeFunction, encodeFunction);
			MapField(wireName, fcb);
		}

		// Enums are always Non-nullable
		public void AddField<TField>(string wireName, string fieldName, EnumCodec<TField> codec) where TField : struct
		{
			AddField<TField>(wireName, fieldName, codec.TryDecode, codec.Encode);
		}

		public void AddField(string wireName, string fieldName)
		{
			PropertyInfo prop = FindProperty(fieldName);
			Type propType = prop.PropertyType;

			FieldCodecBase fcb;
			// The property type must match one of these types exactly. Enums, arrays and nested
			// classes need their own AddField or AddArrayField overload, and any other type throws
			// here.
			if (propType == typeof(string))
			{
				fcb = new FieldCodec<string>(prop, CodecUtil.ParseString, CodecUtil.EncodeString);
			}
			else if (propType == typeof(int))
			{
				fcb = new FieldCodec<int>(prop, CodecUtil.ParseInt, CodecUtil.EncodeInt);
			}
			else if (propType == typeof(bool))
			{
				fcb = new FieldCodec<bool>(prop, CodecUtil.ParseBool, CodecUtil.EncodeBool);
			}
			else if (propType == typeof(char))
			{
				fcb = new FieldCodec<char>(prop, CodecUtil.ParseChar, CodecUtil.EncodeChar);
			}
			else if (propType == typeof(decimal))
			{
				fcb = new FieldCodec<decimal>(prop, CodecUtil.ParseDecimal, CodecUtil.EncodeDecimal);
			}
			else if (propType == typeof(Guid))
			{
				fcb = new FieldCodec<Guid>(prop, CodecUtil.ParseGuid, CodecUtil.EncodeGuid);
			}
			else if (propType == typeof(int?))
			{
				// For nullable types the nullable overloads of the CodecUtil methods are bound.
				// Their encoders return null when there is no value, so an empty property is left
				// out of the output.
				fcb = new FieldCodec<int?>(prop, CodecUtil.ParseInt, CodecUtil.EncodeInt);
			}
			else if (propType == typeof(bool?))
			{
				fcb = new FieldCodec<bool?>(prop, CodecUtil.ParseBool, CodecUtil.EncodeBool);
			}
			else if (propType == typeof(char?))
			{
				fcb = new FieldCodec<char?>(prop, CodecUtil.ParseChar, CodecUtil.EncodeChar);
			}
			else if (propType == typeof(decimal?))
			{
				fcb = new FieldCodec<decimal?>(prop, CodecUtil.ParseDecimal, CodecUtil.EncodeDecimal);
			}
			else if (propType == typeof(Guid?))
			{
				fcb = new FieldCodec<Guid?>(prop, CodecUtil.ParseGuid, CodecUtil.EncodeGuid);
			}
			else
				throw new NotSupportedException("Don't know how to encode/decode type " + propType.FullName + " (" + typeof(T).Name + "." + fieldName + ")");

			MapField(wireName, fcb);
		}

		public List<KeyValuePair<string, string>> EncodePairs(T obj)
		{
			// Takes an object, iterates the fields, creating (wirename,string) tuples
			// for each field.
			var l = new List<KeyValuePair<string, string>>(_decodeMap.Count);
			// Pairs come out in the dictionary's enumeration order, and each registered field is
			// written at most once.
			foreach (var value in _decodeMap.Values)
			{
				var v = value.EncodeValue(obj);
				if (v == null)
				{
					// Don't include this tuple in the output.
				}
				else
					l.Add(new KeyValuePair<string, string>(value.WireName, v));
			}
			return l;
		}

		public void DecodePairs(T obj, IEnumerable<KeyValuePair<string, string>> keyValues)
		{
			foreach (var wirename in keyValues)
			{
				FieldCodecBase fcb;
				// An unknown wire name fails the whole decode, but pairs handled before it have
				// already been applied to obj.
				if (!_decodeMap.TryGetValue(wirename.Key, out fcb))
					throw new InvalidOperationException("Unknown argument '" + wirename.Key + "'");
				try
				{
					if (!fcb.DecodeValue(obj, wirename.Value))
						throw new Exception("Invalid value");
				}
				catch (Exception e)
				{
					// Wraps both a false return and any exception from the parse or the setter.
					// The message keeps the name and the raw value, and the original exception
					// becomes the inner exception.
					throw new InvalidOperationException("Error decoding argument '" + wirename.Key + "'='" + wirename.Value + "'", e);
				}
			}
		}

		public override List<KeyValuePair<string, string>> EncodePairs(Object obj)
		{
			return EncodePairs((T)obj);
		}

		public override void DecodePairs(Object obj, IEnumerable<KeyValuePair<string, string>> keyValues)
		{
			DecodePairs((T)obj, keyValues);
		}
	}
}
