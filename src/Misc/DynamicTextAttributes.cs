/*
 * Two marker attributes that apply only to properties and are inherited by overrides. The first
 * has no data and cannot repeat; the second can repeat and carries an optional Name and Format.
 */
using System;

namespace Versus.Misc
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class DynamicTextIgnoreAttribute : Attribute
    {
        public DynamicTextIgnoreAttribute()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true, Inherited = true)]
    public class DynamicTextAttribute : Attribute
    {
        public string? Name { get; set; }
        public string? Format { get; set; }

        public DynamicTextAttribute()
        {
        }
    }
}
