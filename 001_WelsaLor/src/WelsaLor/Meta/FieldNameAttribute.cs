/*
 * An attribute for properties that carries a wire name, optional serialize and deserialize method
 * names, and a NestedStructure flag; it holds data only.
 */
namespace WelsaLor.Meta
{
    using System;

    [AttributeUsage(AttributeTargets.Property)]
    public class FieldNameAttribute : Attribute
    {
        public string WireName { get; set; }
        public string SerializeMethod { get; set; }
        public string DeserializeMethod { get; set; }

        public FieldNameAttribute()
        {
        }

        public FieldNameAttribute(string wireName)
        {
            WireName = wireName;
        }

        public bool NestedStructure { get; set; }
    }
}
