/*
 * Chainable list of types for building a MEF TypeCatalog; nulls are skipped both in the
 * constructor sequence and in Add, while duplicates are kept in insertion order.
 */
using System;
using System.Collections.Generic;

namespace LorraRex.Core.Factory
{
	public class TypeCollection : IEnumerable<Type>
	{
		private List<Type> types = new List<Type>();
		public TypeCollection(IEnumerable<Type> types)
		{
			this.types = new List<Type>();
			if (types != null)
				this.types.AddRange(types);
		}

		public TypeCollection() : this(null) { }

		public TypeCollection Add(Type type)
		{
			if (type != null)
				types.Add(type);
			return this;
		}

		/// <summary>
		/// Generic shorthand, so new TypeCollection().Add&lt;A&gt;().Add&lt;B&gt;() holds two
		/// types.
		/// </summary>
		public TypeCollection Add<T>()
		{
			return Add(typeof(T));
		}

		#region IEnumerable<Type> Members

		public IEnumerator<Type> GetEnumerator()
		{
			return types.GetEnumerator();
		}

		#endregion

		#region IEnumerable Members

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		#endregion
	}
}
