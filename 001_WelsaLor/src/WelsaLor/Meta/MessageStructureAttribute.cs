/*
 * An attribute for classes that carries a FunctionCode string; it stores the value and does
 * nothing else.
 */
namespace WelsaLor.Meta
{
    using System;

    [AttributeUsage(AttributeTargets.Class)]
    public class MessageStructureAttribute : Attribute
    {
        public string FunctionCode { get; set; }

        public MessageStructureAttribute()
        {
        }

        public MessageStructureAttribute(string functionCode)
        {
            FunctionCode = functionCode;
        }
    }
}
