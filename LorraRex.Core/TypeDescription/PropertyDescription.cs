/*
 * Identifies a property by a type and a property name, for use as a dictionary key. Equality and
 * the hash use those two parts only. It can be built from a PropertyDescriptor, a MemberInfo or a
 * property-selector expression.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using LorraRex.Core.Support;
using LorraRex.Core.Support.Extensions;
using System.ComponentModel;

namespace LorraRex.Core.TypeDescription
{
    public class PropertyDescription : IEquatable<PropertyDescription>
    {
        public Type MemberType { get; private set; }

        public string PropertyName { get; private set; }

        public static PropertyDescription FromExpression<TEntityFrom, TProperty>(Expression<Func<TEntityFrom, TProperty>> expression)
        {
            return new PropertyDescription(expression.ToPropertyInfo());
        }

        public PropertyDescription(PropertyDescriptor propertyDescriptor) : this(propertyDescriptor.ComponentType, propertyDescriptor.Name)
        {}
        
        /// <summary>
        /// Uses DeclaringType, so an inherited property is keyed by the base class that declares
        /// it, not by the type it was read through.
        /// </summary>
        public PropertyDescription(MemberInfo member) : this(member.DeclaringType, member.Name)
        {}

        public PropertyDescription(Type memberType, string propertyName)
        {
            MemberType = memberType;
            PropertyName = propertyName;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as PropertyDescription);
        } 

        public override int GetHashCode()
        {
            return HashAccumulator.AccumulateHash(MemberType.GetHashCode(), PropertyName);
        }

        #region IEquatable implementation

        public bool Equals(PropertyDescription other)
        {
            // Reference-equal instances match without further checks. A null other gives false,
            // and types compare by identity.
            return (Object)this == (Object)other ||
                (Object)other != null &&
                other.MemberType == MemberType &&
                other.PropertyName == PropertyName;
        }

        #endregion

        public static bool operator ==(PropertyDescription x, PropertyDescription y)
        {
            return OperatorOverloading.OperatorEquals(x, y);
        }

        public static bool operator !=(PropertyDescription x, PropertyDescription y)
        {
            return OperatorOverloading.OperatorNotEquals(x, y);
        }
    }
}
