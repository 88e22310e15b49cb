/*
 * An attribute for enum fields that carries a name string and optional alias strings; it stores
 * these values only.
 */
namespace WelsaLor.Meta
{
    using System;

    [AttributeUsage(AttributeTargets.Field)]
    public class EnumValueAttribute : Attribute
    {
        public string Name { get; set; }
        public string[] Aliases { get; set; }

        public EnumValueAttribute()
        {
        }

        public EnumValueAttribute(string name, params string[] aliases)
        {
            Name = name;
            Aliases = aliases;
        }
    }
}
