/*
 * Describes one recovery step as an action type and a delay, which default to RecoverAction.None
 * and 1. The converter lets TypeDescriptor-based tools expand the object and rebuild it through
 * its two-argument constructor.
 */
using System;
using System.ComponentModel;

namespace WelsaLor.Utilities
{
  [TypeConverter(typeof(FailureActionConverter))]
  [Serializable]
  public class FailureAction
  {
    private RecoverAction type = RecoverAction.None;
    private int delay = 1;

    public FailureAction()
    {
    }

    public FailureAction(RecoverAction actionType, int actionDelay)
    {
      type = actionType;
      delay = actionDelay;
    }

    public RecoverAction Type
    {
      get { return type; }
      set { type = value; }
    }

    public int Delay
    {
      get { return delay; }
      set { delay = value; }
    }
  }

  /// <summary>
  /// Converts the FailureAction class to something that can be serialized.
  /// </summary>
  public class FailureActionConverter : ExpandableObjectConverter
  {
    public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
    {
      // Reporting InstanceDescriptor support lets design-time code serialization ask ConvertTo for
      // a constructor call instead of setting properties.
      if (destinationType == typeof(System.ComponentModel.Design.Serialization.InstanceDescriptor))
        return true;

      return base.CanConvertTo(context, destinationType);
    }

    public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
    {
      if ((value is FailureAction) && destinationType == typeof(System.ComponentModel.Design.Serialization.InstanceDescriptor))
      {
        FailureAction fa = (FailureAction)value;
        System.Reflection.ConstructorInfo ci =
          typeof(FailureAction).GetConstructor(new Type[] { typeof(RecoverAction), typeof(int) });
        // The descriptor names the (RecoverAction, int) constructor with the current Type and
        // Delay as arguments. Passing true marks it complete, so no property settings are needed
        // after construction.
        return new System.ComponentModel.Design.Serialization.InstanceDescriptor(ci,
          new object[] { fa.Type, fa.Delay }, true);
      }

      return base.ConvertTo(context, culture, value, destinationType);
    }
  }
}
