/*
 * Orders sequences lexicographically, comparing elements pairwise and returning the first non-zero
 * result. A null sequence sorts before any non-null one, and two nulls are equal. When one
 * sequence is a prefix of the other, the shorter sorts first.
 */
using System.Collections.Generic;

namespace LorraRex.Core.Support
{
    public class SequenceComparer<T> : IComparer<IEnumerable<T>>
    {
        IComparer<T> comparer;
        public SequenceComparer() : this(Comparer<T>.Default)
        {

        }
        public SequenceComparer(IComparer<T> comparer)
        {
            this.comparer = comparer;
        }
        public int Compare(IEnumerable<T> x, IEnumerable<T> y)
        {
            bool xIsNull = (x == null);
            bool yIsNull = (y == null);

            if (xIsNull != yIsNull)
                return (xIsNull) ? -1 : 1;
            if (xIsNull)
                return 0;

            // The enumerators are disposed on every return.
            using (var reader1 = x.GetEnumerator())
            using (var reader2 = y.GetEnumerator())
            {
                bool moreInSequence1 = reader1.MoveNext();
                bool moreInSequence2 = reader2.MoveNext();
                // Both enumerators advance in step, so neither is read more than one element past
                // the shorter sequence.
                while (moreInSequence1 && moreInSequence2)
                {
                    int comparison = comparer.Compare(reader1.Current, reader2.Current);
                    if (comparison != 0)
                        return comparison;
                    moreInSequence1 = reader1.MoveNext();
                    moreInSequence2 = reader2.MoveNext();
                }

                // Example: {1,2} against {1,2,3}. The loop ends with only the second sequence
                // having more, giving -1.
                if (moreInSequence1 != moreInSequence2)
                    return (moreInSequence2) ? -1 : 1;
                return 0;
            }
        }
    }
}
