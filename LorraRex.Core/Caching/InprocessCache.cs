/*
 * Memoizing cache that computes each key's value through a caller-given factory and serves later
 * lookups from a dictionary. The constructor picks a ConcurrentDictionary or a plain Dictionary by
 * the threadSafe flag, applies the optional key comparer to either, and binds the matching
 * GetOrAdd as a delegate so the indexer needs no branch. The static non-generic Get helper only
 * forwards its arguments to the constructor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using LorraRex.Core.Support.Extensions;

namespace LorraRex.Core.Caching
{
    /// <summary>
    /// Create inprocess caches to be shared throughout the context in which you create them.
    /// </summary>
    public class InprocessCache
    {
        public static InprocessCache<TKey, TValue> Get<TKey, TValue>(Func<TKey, TValue> valueFactory, IEqualityComparer<TKey> comparer = null, bool threadSafe = false)
        {
            return new InprocessCache<TKey, TValue>(valueFactory, comparer, threadSafe);
        }
    }
    
    public class InprocessCache<TKey, TValue> : ICache<TKey, TValue>
    {
        #region Construction
        public InprocessCache(Func<TKey, TValue> valueFactory, IEqualityComparer<TKey> comparer = null, bool threadSafe = false)
        {
            if (threadSafe)
            {
                var cacheStore = comparer != null
                    ? new ConcurrentDictionary<TKey, TValue>(comparer)
                    : new ConcurrentDictionary<TKey, TValue>();
                // Under contention ConcurrentDictionary.GetOrAdd can run the factory more than
                // once for one key, but only one result is stored and every caller gets that
                // stored value.
                GetOrAdd = key => cacheStore.GetOrAdd(key, valueFactory);
                cache = cacheStore;
            }
            else
            {
                var cacheStore = comparer != null
                    ? new Dictionary<TKey, TValue>(comparer)
                    : new Dictionary<TKey, TValue>();
                // Dictionary has no GetOrAdd of its own, so this binds to an extension from
                // LorraRex.Core.Support.Extensions; with threadSafe false the cache must not be
                // used from several threads at once.
                GetOrAdd = key => cacheStore.GetOrAdd(key, valueFactory);
                cache = cacheStore;
            }
        }
        #endregion
        
        private IDictionary<TKey, TValue> cache;

        private Func<TKey, TValue> GetOrAdd;

        public TValue this[TKey key]
        {
            get { return GetOrAdd(key); }
        }
    }
}
