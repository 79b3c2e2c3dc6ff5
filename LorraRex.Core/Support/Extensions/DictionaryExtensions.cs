using System;
using System.Collections.Generic;

namespace LorraRex.Core.Support.Extensions
{
	public static class DictionaryExtensions
	{
		/// <summary>
		/// The value stored under <paramref name="key"/>, else the factory's value, added first.
		/// </summary>
		public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TKey, TValue> valueFactory)
		{
			TValue value;
			if (!dictionary.TryGetValue(key, out value))
			{
				value = valueFactory(key);
				dictionary.Add(key, value);
			}
			return value;
		}
	}
}
