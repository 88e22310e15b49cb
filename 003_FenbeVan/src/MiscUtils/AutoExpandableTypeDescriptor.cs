using System;
using System.ComponentModel;
using System.Linq;

namespace MiscUtils
{
	/// <summary>
	/// Wraps an object for a PropertyGrid so that its properties holding other objects (classes
	/// without a converter of their own) expand, at every level.
	/// </summary>
	public class AutoExpandableTypeDescriptor : CustomTypeDescriptor
	{
		public object WrappedObject { get; private set; }

		public AutoExpandableTypeDescriptor(object o)
			: base(TypeDescriptor.GetProvider(o).GetTypeDescriptor(o))
		{
			WrappedObject = o;
		}

		/// <summary>
		/// The wrapper itself: its property descriptors read and write through it to the wrapped
		/// object (Mono's PropertyGrid stores the owner it gets here in place of the selected
		/// object).
		/// </summary>
		public override object GetPropertyOwner(PropertyDescriptor pd)
		{
			return this;
		}

		public override PropertyDescriptorCollection GetProperties()
		{
			return GetProperties(null);
		}

		public override PropertyDescriptorCollection GetProperties(Attribute[] attributes)
		{
			return new PropertyDescriptorCollection(base.GetProperties(attributes).Cast<PropertyDescriptor>()
				.Select(pd => (PropertyDescriptor)new ExpandingPropertyDescriptor(pd)).ToArray());
		}

		class ExpandingPropertyDescriptor : PropertyDescriptor
		{
			readonly PropertyDescriptor _pd;

			public ExpandingPropertyDescriptor(PropertyDescriptor pd) : base(pd)
			{
				_pd = pd;
			}

			static object Owner(object component)
			{
				var wrap = component as AutoExpandableTypeDescriptor;
				return wrap == null ? component : wrap.WrappedObject;
			}

			public override TypeConverter Converter
			{
				get
				{
					var c = _pd.Converter;
					bool plain = c.GetType() == typeof(TypeConverter) || c is ExpandableObjectConverter;
					return plain && PropertyType.IsClass && PropertyType != typeof(string) ? new ExpandingConverter() : c;
				}
			}

			public override Type ComponentType { get { return _pd.ComponentType; } }
			public override bool IsReadOnly { get { return _pd.IsReadOnly; } }
			public override Type PropertyType { get { return _pd.PropertyType; } }
			public override bool CanResetValue(object component) { return _pd.CanResetValue(Owner(component)); }
			public override object GetValue(object component) { return _pd.GetValue(Owner(component)); }
			public override void ResetValue(object component) { _pd.ResetValue(Owner(component)); }
			public override void SetValue(object component, object value) { _pd.SetValue(Owner(component), value); }
			public override bool ShouldSerializeValue(object component) { return _pd.ShouldSerializeValue(Owner(component)); }
		}

		class ExpandingConverter : ExpandableObjectConverter
		{
			public override PropertyDescriptorCollection GetProperties(ITypeDescriptorContext context, object value, Attribute[] attributes)
			{
				return new AutoExpandableTypeDescriptor(value).GetProperties(attributes);
			}
		}
	}
}
