/*
 * Builds equality comparers that treat two T values as equal when one selected member is equal
 * under that member type's default comparer. Hashes come from the same member, so equal values
 * hash alike. For infers the type arguments from the selector.
 */
using System;
using System.Collections.Generic;

namespace LorraRex.Core.Support
{
    public class SingleMemberEqualityComparer
    {
        public static IEqualityComparer<T> For<T, Value>(Func<T, Value> memberSelector)
        {
            return new SingleMemberEqualityComparer<T, Value>()
            {
                MemberSelector = memberSelector
            };
        }
    }
    public class SingleMemberEqualityComparer<T, Value> : EqualityComparer<T>
    {
        public Func<T, Value> MemberSelector { get; set; }

        public override bool Equals(T x, T y)
        {
            // MemberSelector must be set before use; it is called on x and y as given, including
            // null ones.
            return EqualityComparer<Value>.Default.Equals(MemberSelector(x), MemberSelector(y));
        }

        public override int GetHashCode(T obj)
        {
            // The same default comparer as Equals, so a null member value hashes too.
            return EqualityComparer<Value>.Default.GetHashCode(MemberSelector(obj));
        }
    }
}
