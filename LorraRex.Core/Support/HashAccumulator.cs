/*
 * Combines the hash codes of a series of objects into one order-dependent value. It starts from
 * zero and folds each object in through AccumulateHash.
 */
using System.Collections;
using System.Collections.Generic;

namespace LorraRex.Core.Support
{
    public class HashAccumulator
    {
        public static int AccumulateHash(int currentHash, object obj)
        {
            // Overflow wraps instead of throwing; a null obj throws NullReferenceException.
            return unchecked(currentHash * -29 + obj.GetHashCode());
        }
        private int current = 0;

        public HashAccumulator Add(object obj)
        {
            current = AccumulateHash(current, obj);
            return this;
        }

        public HashAccumulator AddCollection(IEnumerable collection)
        {
            foreach (object obj in collection)
                current = AccumulateHash(current, obj);
            return this;
        }

        public int Result { get { return current; } }
    }
}
