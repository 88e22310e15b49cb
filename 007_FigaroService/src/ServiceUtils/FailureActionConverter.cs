/*
 * Lets design-time serialization express a FailureAction as a call to its constructor, which takes
 * a RecoverAction and an int.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.ComponentModel.Design.Serialization;

namespace ServiceUtils
{
  public class FailureActionConverter : ExpandableObjectConverter
  {
    public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
    {
      if (destinationType == typeof(InstanceDescriptor))
        return true;
      return base.CanConvertTo(context, destinationType);
    }

    public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
    {
      // Builds the descriptor from the value's Type and Delay, and the final true says these two
      // arguments fully describe the instance. Other values or targets go to the base converter.
      if (value is FailureAction && destinationType == typeof(InstanceDescriptor))
      {
        FailureAction failureAction = (FailureAction)value;
        ConstructorInfo constructor = typeof(FailureAction).GetConstructor(new[] { typeof(RecoverAction), typeof(int) });
        return new InstanceDescriptor(constructor, new object[] { failureAction.Type, failureAction.Delay }, true);
      }
      return base.ConvertTo(context, culture, value, destinationType);
    }
  }
}
