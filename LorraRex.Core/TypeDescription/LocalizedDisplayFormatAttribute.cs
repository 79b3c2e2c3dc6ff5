/*
 * A DisplayFormatAttribute whose NullDisplayText is assigned as the name of a static property on
 * ResourceType and stored as that property's value, read in the setter. The property hides the
 * base one rather than overriding it, so only assignments made through this type resolve the name.
 */
using System;
using System.Reflection;
using System.ComponentModel.DataAnnotations;

namespace LorraRex.Core.TypeDescription
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
    public class LocalizedDisplayFormatAttribute : DisplayFormatAttribute
    {
        public LocalizedDisplayFormatAttribute(Type resourceType)
        {
            ResourceType = resourceType;
        }

        public Type ResourceType { get; private set; }

        public new string NullDisplayText 
        {
            get
            {
                return base.NullDisplayText;
            }

            set
            {
                base.NullDisplayText = (string)ResourceType.GetProperty(value, resourcePropertyBindingFlags)
                    .GetValue(null, resourcePropertyBindingFlags, null, null, null);
            }
        }

        static BindingFlags resourcePropertyBindingFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    }
}
